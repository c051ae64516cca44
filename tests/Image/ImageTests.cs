/*
 * Tests GrayscaleImage saving and loading, Manipulation's flip and threshold, and FloatPoint's
 * readers for plain and compressed location files. Each test uses its own temporary folder, made
 * when the class is constructed and deleted by Dispose; xUnit builds a new instance for every
 * test. One test sets the static GlobalLoadSettings and puts it back to null in finally, so loads
 * made elsewhere read whole images.
 */
using System;
using System.IO;
using Ralnedex.Common;
using Ralnedex.Image;
using Xunit;

namespace SecondaryAnalysis.Tests.Image
{
    public class ImageTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "img" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Pixel i gets i * 997 mod 65536; already at i = 1 the value 997 is above 255, and i = 66
        /// gives 65802 − 65536 = 266. A format that kept only 8 bits would therefore fail the
        /// comparison.
        /// </summary>
        private static GrayscaleImage Make(int w, int h)
        {
            var image = new GrayscaleImage((uint)w, (uint)h);
            var data = new ushort[w * h];
            for (int i = 0; i < data.Length; i++)
                data[i] = (ushort)(i * 997 % 65536);
            image.SetData(data, w, h);
            return image;
        }

        [Fact]
        public void SavedImagesLoadBackWithAllSixteenBits()
        {
            var image = Make(7, 5);
            foreach (var format in new[] { ImageFormat.Tiff, ImageFormat.Png })
            {
                string path = Path.Combine(_dir, "s_1_1_a." + (format == ImageFormat.Tiff ? "tif" : "png"));
                image.SaveImage(path, format);
                // The second save goes over the file from the first; the .bak it leaves is
                // asserted below, for the TIFF only.
                image.SaveImage(path, format);
                var loaded = new GrayscaleImage();
                loaded.LoadImage(path);
                Assert.Equal(new[] { 7, 5 }, new[] { loaded.Width, loaded.Height });
                Assert.Equal(image.Data, loaded.Data);
            }
            Assert.True(File.Exists(Path.Combine(_dir, "s_1_1_a.tif.bak")));

            // With load settings, a TIFF loads only its channel's region.
            GrayscaleImage.GlobalLoadSettings = new GrayscaleImage.ProcessOnLoadSettings { SubWidth = 3, SubHeight = 2 };
            try
            {
                GrayscaleImage.GlobalLoadSettings.AddChannelSetting(2, 1, 0, 'a');
                var region = new GrayscaleImage();
                region.LoadImage(Path.Combine(_dir, "s_1_1_a.tif"));
                // In this region, region[i, j] equals image[i + 1, j + 2], so the 3×2 window holds
                // 6 values.
                Assert.Equal(new[] { image[1, 2], image[3, 3] }, new[] { region[0, 0], region[2, 1] });
                Assert.Equal(6, region.DataLength);
            }
            finally
            {
                // The settings are static, so they are cleared even when an assertion fails;
                // otherwise later loads would read regions.
                GrayscaleImage.GlobalLoadSettings = null;
            }
        }

        [Fact]
        public void FlipMirrorsEachRowAndThresholdSplitsAtTheThreshold()
        {
            var image = new GrayscaleImage(3, 2);
            image.SetData(new ushort[] { 1, 2, 3, 4, 5, 6 }, 3, 2);
            Manipulation.FlipImage(image);
            // Each 3-pixel row is reversed in place.
            Assert.Equal(new ushort[] { 3, 2, 1, 6, 5, 4 }, image.Data);
            Manipulation.ThresholdImage(image, 4, 0, 100);
            // Values below 4 become 0 and values of 4 or more become 100, so the threshold value
            // itself goes to the high side.
            Assert.Equal(new ushort[] { 0, 0, 0, 100, 100, 100 }, image.Data);
        }

        [Fact]
        public void LocationFilesReadBackAsPixelPositions()
        {
            string locs = Path.Combine(_dir, "s_1_1101.locs");
            using (var writer = new BinaryWriter(File.Create(locs)))
            {
                // This is the same .locs layout as RunFolderBuilder's: Int32 1, float 1.0, a uint
                // count of 2, then the x,y pairs, which come back unchanged.
                writer.Write(1);
                writer.Write(1.0f);
                writer.Write(2u);
                foreach (var v in new[] { 12.5f, 100.25f, 2047.9f, 0.1f })
                    writer.Write(v);
            }
            var points = FloatPoint.LoadLocations(locs);
            Assert.Equal(new[] { 12.5f, 100.25f, 2047.9f, 0.1f }, new[] { points[0].X, points[0].Y, points[1].X, points[1].Y });

            // Compressed form: bin 0 holds one cluster, bin 1 none, bin 83 (row 1, column 1) one.
            string clocs = Path.Combine(_dir, "s_1_1101.clocs");
            using (var writer = new BinaryWriter(File.Create(clocs)))
            {
                // The header is one byte and a uint bin count of 84. Each bin is a count byte
                // followed by two bytes per cluster: bin 0 has one cluster at (30, 40), bin 1 is
                // the trailing 0, the 81 zero bytes are the empty bins 2–82, and bin 83 has one
                // cluster at (5, 250).
                writer.Write((byte)1);
                writer.Write(84u);
                writer.Write(new byte[] { 1, 30, 40, 0 });
                writer.Write(new byte[81]);
                writer.Write(new byte[] { 1, 5, 250 });
            }
            points = FloatPoint.LoadAndConvertCompressedLocs(clocs);
            Assert.Equal(2, points.Length);
            // The expected values fit x = column·25 + byte/10 and y = row·25 + byte/10 with 82
            // bins per row. Bin 0 gives (3, 4), and bin 83 (row 1, column 1) gives (25 + 0.5, 25 +
            // 25) = (25.5, 50).
            Assert.Equal(new[] { 3f, 4f, 25.5f, 50f }, new[] { points[0].X, points[0].Y, points[1].X, points[1].Y });
        }
    }
}
