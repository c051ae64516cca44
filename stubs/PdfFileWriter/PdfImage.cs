// Stand-in (see PdfDocument.cs): an image (JPEG, PNG, BMP or GIF) to draw on pages.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp.Drawing;

namespace PdfFileWriter
{
    public class PdfImage
    {
        private readonly double _width;
        private readonly double _height;

        /// <summary>The image in the stream, read from its start.</summary>
        public PdfImage(PdfDocument document, Stream stream)
        {
            var bytes = new MemoryStream();
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            stream.CopyTo(bytes);
            using (var image = System.Drawing.Image.FromStream(new MemoryStream(bytes.ToArray())))
            {
                _width = image.Width;
                _height = image.Height;
            }
            Image = XImage.FromStream(new MemoryStream(bytes.ToArray()));
        }

        public PdfImage(PdfDocument document, string imageFileName)
            : this(document, imageFileName, null)
        {
        }

        /// <summary>The image in the file, or the part of it inside cropRect (in pixels).</summary>
        public PdfImage(PdfDocument document, string imageFileName, Rectangle? cropRect)
            : this(document, Crop(imageFileName, cropRect))
        {
        }

        internal XImage Image { get; private set; }

        private static Stream Crop(string imageFileName, Rectangle? cropRect)
        {
            if (cropRect == null)
            {
                return new MemoryStream(File.ReadAllBytes(imageFileName));
            }
            var cropped = new MemoryStream();
            using (var image = new Bitmap(imageFileName))
            using (var part = image.Clone(cropRect.Value, image.PixelFormat))
            {
                part.Save(cropped, ImageFormat.Png);
            }
            return cropped;
        }

        /// <summary>The largest size of the image's shape that fits into width × height.</summary>
        public SizeD ImageSize(double width, double height)
        {
            double scale = System.Math.Min(width / _width, height / _height);
            return new SizeD(_width * scale, _height * scale);
        }
    }
}
