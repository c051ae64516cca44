/*
 * Loads and saves GrayscaleImage pixels as 16-bit values in several file formats. Each loader
 * decodes its format row by row into a new ushort array of width × height and hands it to
 * image.SetData. Each saver walks the rows of an ImageStruct and writes them through the format's
 * library. TIFF is read and written with LibTiff, PNG with Pngcs, and JPEG through System.Drawing
 * bitmaps. JPEG is the only lossy path: saving rescales the values to 8 bits, and loading leaves
 * them in 0-255.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using Hjg.Pngcs;
using Ralnedex.Common;

namespace Ralnedex.Image
{
    /// <summary>
    /// Loads and saves grayscale images: TIFF (.tif, .gel) and PNG keep all 16 bits, JPEG keeps 8.
    /// </summary>
    public static class IO
    {
        /// <summary>
        /// This enum's only member is BackupCurrentFileFirst, so SaveAsTiffFile can either take the
        /// backup or skip it.
        /// </summary>
        public enum OverwriteHandling
        {
            /// <summary>
            /// An existing file is first copied to the same name plus ".bak".
            /// </summary>
            BackupCurrentFileFirst
        }

        /// <summary>
        /// Gives a JPEG quality of 100 - 10 = 90 through SaveAsJpegFile.
        /// </summary>
        private const int DefaultJpegCompression = 10;

        public static void LoadImageDimensions(string path, out int height, out int width)
        {
            // Reads the size tags of the first page only; other pages of a multi-page TIFF are not
            // looked at.
            using (Tiff tiff = OpenTiff(path, "r"))
            {
                width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            }
        }

        public static void LoadFromTiffFile(GrayscaleImage image, string path)
        {
            LoadFromTiffFile(image, path, 0);
        }

        /// <summary>
        /// Loads the page imageIndex (from 0) of a multi-page TIFF.
        /// </summary>
        public static void LoadFromTiffFile(GrayscaleImage image, string path, int imageIndex)
        {
            LoadTiff(image, path, imageIndex, 0, 0, -1, -1);
        }

        /// <summary>
        /// Loads the width x height region whose top-left pixel is (left, top).
        /// </summary>
        public static void LoadFromTiffFile(GrayscaleImage image, string path, int top, int left, int width, int height)
        {
            LoadTiff(image, path, 0, top, left, width, height);
        }

        /// <summary>
        /// 8- or 16-bit samples; of several samples per pixel the first is taken. A width of -1
        /// loads the whole page.
        /// </summary>
        private static void LoadTiff(GrayscaleImage image, string path, int imageIndex, int top, int left, int width, int height)
        {
            using (Tiff tiff = OpenTiff(path, "r"))
            {
                // SetDirectory returns false for a page index past the last page, and this turns
                // that into an IOException.
                if (!tiff.SetDirectory((short)imageIndex))
                    throw new IOException(string.Format("{0} has no image {1}", path, imageIndex));
                // A negative width stands for the whole page, so the region becomes the page's own
                // size.
                if (width < 0)
                {
                    width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                    height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                }
                // Bytes per sample comes from integer division, so 16 bits gives 2 and 8 bits
                // gives 1.
                int bytes = tiff.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt() / 8;
                int samples = tiff.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
                var line = new byte[tiff.ScanlineSize()];
                var data = new ushort[width * height];
                for (int y = 0; y < height; y++)
                {
                    if (!tiff.ReadScanline(line, top + y))
                        throw new IOException(string.Format("Cannot read row {0} of {1}", top + y, path));
                    for (int x = 0; x < width; x++)
                    {
                        // Byte offset of the first sample of a pixel. For example, 16-bit RGB has
                        // samples 3 and bytes 2, so pixel 10 starts at byte 60.
                        int i = (left + x) * samples * bytes;
                        // An 8-bit sample is widened to ushort without scaling, so it stays in the
                        // range 0-255.
                        data[y * width + x] = bytes == 2 ? BitConverter.ToUInt16(line, i) : line[i];
                    }
                }
                image.SetData(data, width, height);
            }
        }

        /// <summary>
        /// Writes one uncompressed 16-bit grayscale page.
        /// </summary>
        public static void SaveAsTiffFile(GrayscaleImage image, string path, OverwriteHandling overwriteHandling)
        {
            // File.Copy is called with overwrite set to true, so an existing .bak is replaced by
            // the current file.
            if (overwriteHandling == OverwriteHandling.BackupCurrentFileFirst && File.Exists(path))
                File.Copy(path, path + ".bak", true);
            ImageStruct s = image.ImageStruct;
            using (Tiff tiff = OpenTiff(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, s.Width);
                tiff.SetField(TiffTag.IMAGELENGTH, s.Height);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                // Passing 0 lets LibTiff choose the strip height. The tags must all be set before
                // the first WriteScanline.
                tiff.SetField(TiffTag.ROWSPERSTRIP, tiff.DefaultStripSize(0));
                var line = new byte[s.Width * sizeof(ushort)];
                for (int y = 0; y < s.Height; y++)
                {
                    // BlockCopy offsets count bytes, not elements. With 2 bytes per pixel, row y
                    // starts at byte y × Width × 2, which equals y × line.Length.
                    System.Buffer.BlockCopy(s.Data, y * line.Length, line, 0, line.Length);
                    tiff.WriteScanline(line, y);
                }
            }
        }

        private static Tiff OpenTiff(string path, string mode)
        {
            // Tiff.Open reports failure by returning null rather than throwing, so the check below
            // is what turns a failure into an exception.
            Tiff tiff = Tiff.Open(path, mode);
            if (tiff == null)
                throw new IOException("Cannot open TIFF file " + path);
            return tiff;
        }

        /// <summary>
        /// Reads 8- or 16-bit PNG; of several channels the first is taken.
        /// </summary>
        public static void LoadFromPngFile(string path, GrayscaleImage image)
        {
            PngReader png = FileHelper.CreatePngReader(path);
            try
            {
                ImageInfo info = png.ImgInfo;
                var data = new ushort[info.Cols * info.Rows];
                for (int y = 0; y < info.Rows; y++)
                {
                    // The scanline holds the channels of each pixel interleaved, so index x ×
                    // Channels is the first channel of pixel x.
                    int[] row = png.ReadRowInt(y).Scanline;
                    for (int x = 0; x < info.Cols; x++)
                        data[y * info.Cols + x] = (ushort)row[x * info.Channels];
                }
                image.SetData(data, info.Cols, info.Rows);
            }
            finally
            {
                // Closes the reader in a finally block, so it is closed even when reading a row
                // throws.
                png.End();
            }
        }

        /// <summary>
        /// Writes a 16-bit grayscale PNG. Without allowOverwrite an existing file makes it throw.
        /// </summary>
        public static void SaveAsPngFile(string path, ImageStruct image, bool allowOverwrite)
        {
            PngWriter png = FileHelper.CreatePngWriter(path, new ImageInfo(image.Width, image.Height, 16, false, true, false), allowOverwrite);
            var row = new int[image.Width];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                    row[x] = image.Data[y * image.Width + x];
                png.WriteRowInt(row, y);
            }
            png.End();
        }

        /// <summary>
        /// Reads a JPEG's gray levels (0-255) into the image.
        /// </summary>
        public static void LoadCompressedImage(string path, GrayscaleImage image)
        {
            using (var bitmap = new Bitmap(path))
            {
                int w = bitmap.Width, h = bitmap.Height;
                // LockBits with Format24bppRgb converts any decoded JPEG format to three bytes per
                // pixel, stored in blue, green, red order.
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var line = new byte[w * 3];
                var data = new ushort[w * h];
                for (int y = 0; y < h; y++)
                {
                    // Each row starts at Scan0 plus y × Stride, because GDI+ pads rows to a
                    // multiple of four bytes. For example, width 10 gives 30 bytes of pixels in a
                    // stride of 32.
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, line, 0, line.Length);
                    for (int x = 0; x < w; x++)
                        data[y * w + x] = line[x * 3];
                }
                bitmap.UnlockBits(bits);
                image.SetData(data, w, h);
            }
        }

        public static void SaveAsJpegFile(string path, ImageStruct image)
        {
            SaveAsJpegFile(path, image, DefaultJpegCompression);
        }

        /// <summary>
        /// Writes an 8-bit gray JPEG, scaled so that the image's largest value is white. The
        /// compression runs from 0 (best quality) to 100; the JPEG quality is 100 minus it.
        /// </summary>
        public static void SaveAsJpegFile(string path, ImageStruct image, int compression)
        {
            // Max is floored at 1, so an all-zero image does not divide by zero and saves as all
            // black.
            int max = Math.Max(1, image.Data.Max(v => (int)v));
            using (var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb))
            {
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                var line = new byte[image.Width * 3];
                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++)
                        line[3 * x] = line[3 * x + 1] = line[3 * x + 2] = (byte)(255 * image.Data[y * image.Width + x] / max);
                    Marshal.Copy(line, 0, bits.Scan0 + y * bits.Stride, line.Length);
                }
                bitmap.UnlockBits(bits);
                // First throws if no installed encoder has the image/jpeg MIME type.
                ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
                var parameters = new EncoderParameters(1);
                // Quality is the opposite of compression. For example, the default compression of
                // 10 gives quality 90.
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)(100 - compression));
                bitmap.Save(path, jpeg, parameters);
            }
        }
    }
}
