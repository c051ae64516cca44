using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Ralnedex.Image
{
    /// <summary>
    /// A class that manages creation of thumbnails during intensity analysis, used
    /// to verify selection of good foci parameters for a flowcell.
    /// </summary>
    public class Thumbnails
    {
        /// <summary>
        /// Creates a low-resolution thumbnail that is useful for finding the best focus.
        /// </summary>
        /// <param name="data">Image data.</param>
        /// <param name="w">Width of image.</param>
        /// <param name="h">Height of image.</param>
        /// <param name="thumbnailSize">Size of thumbnail.</param>
        /// <param name="filename">Filename to save thumbnail as.</param>
        /// <param name="mean">Average pixel value in thumbnail.</param>
        /// <param name="dev">Average variance of pixels in thumbnail.</param>
        public static void SaveJPGThumbnailForImage(UInt16[] data, int w, int h, int thumbnailSize, string filename, out float mean, out float dev)
        {
            // The label is built from the parent folder name and file name; a path with no
            // directory makes Directory null.
            var file = new FileInfo(filename);
            var name = file.Directory.Name + " " + file.Name;

            // The bitmap is disposed after saving, so nothing from it reaches the caller except
            // mean and dev.
            using (var bitmap = CreateThumbnailForImage(data, w, h, thumbnailSize, name, out mean, out dev))
            {
                bitmap.Save(filename, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }

        /// <summary>
        ///   A histogram class that allows for Percentile measurements beyond
        ///   what the plot should look like if the data was plotted.  So, the
        ///   greatest value that can be discerned from the percentile is not
        ///   the greatest value in the data, but the seventy-fifth percentile,
        ///   for example.  Also retains information on the data's max and min
        ///   that percentiles cannot be better than.
        /// </summary>
        private class Histogram
        {
            private readonly int _height;
            private readonly int _numBins;
            private readonly int _width;
            private int[] _bins;
            private float _maxv;
            private float _minv;

            /// <summary>
            ///   Create a histogram using Raw Data.
            /// </summary>
            /// <param name="data"> The data to use in the Histogram.  The maximum value. </param>
            /// <param name="numBins"> The number of bins to break the data into.  e.g. 200. </param>
            /// <param name="fractionToRemoveAsOutliers"> The largest portion of the data that may be considered outliers and
            ///   ignored. </param>
            public unsafe Histogram(UInt16[] data, int numBins, float fractionToRemoveAsOutliers)
            {
                // Data is treated as a single column, so width times height equals the value
                // count.
                _width = 1;
                _height = data.Length;
                _numBins = numBins;

                if (data.Length > 0)
                {
                    // Pinning is needed because CalculateHistogram reads through a raw pointer.
                    fixed (UInt16* tempDat = data)
                    {
                        CalculateHistogram(tempDat, fractionToRemoveAsOutliers);
                    }
                }
            }

            /// <summary>
            ///   Build this Histogram from a set of data.
            /// </summary>
            /// <param name="data"> The data to use in the Histogram.  The maximum value. </param>
            /// <param name="fractionToRemoveAsOutliers"> The largest portion of the data that may be considered outliers and
            ///   ignored. </param>
            private unsafe void CalculateHistogram(UInt16* data, float fractionToRemoveAsOutliers)
            {
                _bins = new int[_numBins];

                // With 10 or fewer values these sentinels are left in place, and max - min
                // overflows.
                var max = int.MinValue;
                var min = int.MaxValue;

                var numValues = _width*_height;

                if (numValues == 0 || data == null)
                {
                    return;
                }

                var sorted = new UInt16[numValues];

                for (var i = 0; i < numValues; i++)
                {
                    sorted[i] = data[i];
                }

                // sort our copy
                Array.Sort(sorted);

                if (numValues > 10)
                {
                    // Trims half the outlier fraction from each end. Example: 1000 values at 0.02
                    // take min from index 10 and max from index 989, plus 1.
                    min = sorted[(int)(numValues * (fractionToRemoveAsOutliers / 2f))];
                    // Adding 1 makes the range exclusive at the top, so the largest kept value
                    // does not land exactly on the last bin edge.
                    max = sorted[(int)(numValues * (1f - (fractionToRemoveAsOutliers / 2f))) - 1] + 1;  
                }

                var range = max - min;
                if (range == 0)
                {
                    // A constant image would otherwise divide by zero.
                    range = 1;
                }

                for (var i = 0; i < numValues; i++)
                {
                    var target = (float)(data[i] - min);
                    target /= range;
                    target *= (_numBins - 1);
                    // Adding 0.5 before truncation rounds to the nearest bin.
                    target += 0.5f;

                    var npos = (int)target;

                    if (npos < 0)
                    {
                        npos = 0;
                    }
                    // Values outside the trimmed range are clamped into the edge bins rather than
                    // dropped.
                    if (npos > _numBins - 1)
                    {
                        npos = _numBins - 1;
                    }

                    _bins[npos]++;
                }

                _maxv = max;
                _minv = min;
            }

            /// <summary>
            ///   Calculate a value for the requested percentile.
            /// </summary>
            /// <param name="percent"> Percentile of histogram data to return, e.g. 10 means 10th percentile. </param>
            /// <returns> Value that corresponds to requested percentile. </returns>
            public float Percentile(float percent)
            {
                // if we are asked percentile before data is set up the bins
                if (_bins == null)
                {
                    return 0;
                }

                var retInt = 0;

                // Low percentiles are counted from the bottom and high ones from the top, so each
                // reaches its target with fewer bins summed.
                if (percent <= 50)
                {
                    // Example: 2000 values at 10% give a target of 200.
                    var target = (int)Math.Round((float)(_width * _height) * percent / 100);
                    var acc = 0;

                    for (var i = 0; i < _bins.Length; i++)
                    {
                        acc += _bins[i];
                        if (acc >= target)
                        {
                            retInt = i;
                            break;
                        }
                    }
                }
                else
                {
                    var target = (int)Math.Round((float)(_width * _height) * (100f - percent) / 100f);
                    var acc = 0;

                    for (var i = _bins.Length - 1; i >= 0; i--)
                    {
                        acc += _bins[i];
                        if (acc >= target)
                        {
                            retInt = i;
                            break;
                        }
                    }
                }

                // Maps the bin index back to a value; dividing by _numBins rather than _numBins -
                // 1 puts the top bin slightly below _maxv.
                return _minv + ((float)retInt / _numBins) * (_maxv - _minv);
            }
        }

        /// <summary>
        /// Creates a thumbnail bitmap from an image.
        /// </summary>
        /// <param name="data">Image data.</param>
        /// <param name="w">Width of image.</param>
        /// <param name="h">Height of image.</param>
        /// <param name="thumbnailSize">Size of thumbnail.</param>
        /// <param name="name">Name of image file.</param>
        /// <param name="meanv">The mean pixel value.</param>
        /// <param name="devv">The deviation from the mean of the pixels that make up the thumbnail.</param>
        /// <returns></returns>
        internal static Bitmap CreateThumbnailForImage(UInt16[] data, int w, int h, int thumbnailSize, string name, out float meanv, out float devv)
        {
            // Calculate zoom factor to achieve one region per tile in one column
            var zoom = ((float)3 * thumbnailSize) / h;
            // The overview is scaled to the height of three tiles; its width is the x offset of
            // the tile grid.
            var left = (int)(zoom * w);

            var bitmap = new Bitmap(left + 3 * thumbnailSize, 3 * thumbnailSize);

            int min;
            int max;

            CalculateAutoContrastMinMax(data, w, h, out min, out max);

            // Integer division happens before conversion to float. Example: min 100 and max 301
            // give a mean of 200 and a dev of 101.
            meanv = (max + min) / 2;
            devv = (int)(max - meanv);

            // There should be a middle tile (~center) plus two at the top/bottom of the imageW
            var dy = new[] { 100, (h / 2) - (thumbnailSize / 2), h - 100 - thumbnailSize };

            // There should be a middle tile (~center) plus two to the left/right of the imageW
            var dx = new[] { 100, w / 2 - (thumbnailSize / 2), w - 100 - thumbnailSize };

            using (var g = Graphics.FromImage(bitmap))
            {
                // The overview is drawn first, so the tile outlines drawn afterwards appear on top
                // of it.
                using (var region = GetSubRegionBitmap(data, w, h, new Rectangle(0, 0, w, h), zoom, min, max))
                {
                    g.DrawImage(region, 0, 0);
                }

                for (var x = 0; x < 3; ++x)
                {
                    for (var y = 0; y < 3; ++y)
                    {
                        var rectFOV = new Rectangle(dx[x], dy[y], thumbnailSize, thumbnailSize);
                        // Outlines on the overview mark where each detail tile was taken from,
                        // scaled by the same zoom.
                        g.DrawRectangle(Pens.Yellow, rectFOV.Left*zoom, rectFOV.Top*zoom, rectFOV.Width*zoom,
                                        rectFOV.Height*zoom);

                        // Zoom 1 copies the tile pixel for pixel.
                        using (var s = GetSubRegionBitmap(data, w, h, rectFOV, 1, min, max))
                        {
                            g.DrawImage(s, left + (thumbnailSize * x), thumbnailSize * y);
                        }
                    }
                }

                for (var x = 0; x < 3; ++x)
                {
                    for (var y = 0; y < 3; ++y)
                    {
                        g.DrawRectangle(Pens.Yellow, left + (thumbnailSize * x), thumbnailSize * y, thumbnailSize, thumbnailSize);
                    }
                }

                // label the image name, 
                var unparsedName = name.Split('_');
                // Requires a name such as "<dir> X123_<row>_<col>_<letter>..."; other shapes make
                // Parse or the split indexing throw.
                var tilenum = int.Parse(name.Split('.')[0].Substring(1)).ToString("000");
                var tilerow = unparsedName[1];
                var tilecol = unparsedName[2];
                var letter = unparsedName[3].Substring(0, 1);

                using (var fnt = new Font(FontFamily.GenericSansSerif, 7))
                {
                    g.DrawString(tilenum + " " + tilerow + "_" + tilecol + "_" + letter.ToUpper() + "   " + min + " " + max, fnt, Brushes.Yellow,
                                 new PointF(5, 4));
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Takes a portion of a larger image and converts it to a bitmap.
        /// </summary>
        /// <param name="imageData">The image data.</param>
        /// <param name="imageWidth">The image width.</param>
        /// <param name="imageHeight">The image height.</param>
        /// <param name="r">Rectangle of interest.</param>
        /// <param name="zoom">Zoom factor to apply.</param>
        /// <param name="contrastMin">Threshold for minimum value to be converted to a zero in the output bitmap.</param>
        /// <param name="contrastMax">Threshold for maximum value to be converted to 255 in the output bitmap.</param>
        private static unsafe Bitmap GetSubRegionBitmap(ushort[] imageData, int imageWidth, int imageHeight, Rectangle r, float zoom, int contrastMin, int contrastMax)
        {
            var width = (int)(r.Width * zoom);
            var height = (int)(r.Height * zoom);

            // A non-positive zoom falls back to a ratio of 1:1 output size, after width and height
            // have already been computed from the original zoom.
            if (zoom <= 0)
            {
                var xRatio = (float)r.Width / imageWidth;
                var yRatio = (float)r.Height / imageHeight;

                zoom = Math.Min(xRatio, yRatio);
                width = r.Width;
                height = r.Height;
            }

            var subImage = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var bitmapData = subImage.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, subImage.PixelFormat);

            try
            {
                var stride = bitmapData.Stride;
                var outputWidth = subImage.Width;
                var outputHeight = subImage.Height;
                var imagePtr = imageData;
                var bitmapPtr = (Byte*)(void*)bitmapData.Scan0;

                // Rows of a GDI+ bitmap are padded to the stride, so the padding must be skipped
                // after each row.
                var padding = stride - (outputWidth * 3);
                var maxCount = imageWidth * imageHeight;

                // for each row
                for (var yIndex = 0; yIndex < outputHeight; yIndex++)
                {
                    // skip zoomed pixels that are above the image boundaries
                    var yPos = r.Top + (int)(yIndex / zoom);
                    // Computed before the bounds check; it is only used when yPos is in range.
                    var yImageIndex = yPos * imageWidth;

                    if (yPos < 0 || yPos >= imageHeight)
                    {
                        for (var xIndex = 0; xIndex < outputWidth; xIndex++)
                        {
                            // Use the desktop colour for area beyond image boundaries.
                            *bitmapPtr++ = SystemColors.Desktop.B;
                            *bitmapPtr++ = SystemColors.Desktop.G;
                            *bitmapPtr++ = SystemColors.Desktop.R;
                        }

                        // skip the stride padding
                        bitmapPtr += padding;
                        continue;
                    }

                    // go across the row
                    for (var xIndex = 0; xIndex < outputWidth; xIndex++)
                    {
                        // ignore zoomed pixels on the left of image boundaries
                        var xPos = r.Left + (int)(xIndex / zoom);
                        if (xPos >= imageWidth || xPos < 0)
                        {
                            // Use the desktop colour for area beyond image boundaries.
                            *bitmapPtr++ = SystemColors.Desktop.B;
                            *bitmapPtr++ = SystemColors.Desktop.G;
                            *bitmapPtr++ = SystemColors.Desktop.R;
                            continue;
                        }

                        var pixelValue = 0;

                        var index = yImageIndex + xPos;

                        if (index < maxCount)
                        {
                            pixelValue = imagePtr[index];

                            if (pixelValue < contrastMin)
                            {
                                pixelValue = 0;
                            }
                            else if (pixelValue >= contrastMax)
                            {
                                pixelValue = 255;
                            }
                            else
                            {
                                // Adding double.Epsilon keeps the denominator nonzero, though the
                                // preceding branches already rule out contrastMax equal to
                                // contrastMin.
                                var to = 255 * (pixelValue - contrastMin) / (contrastMax - contrastMin + double.Epsilon);

                                if (to < 0d)
                                {
                                    pixelValue = 0;
                                }
                                else if (to > 255d)
                                {
                                    pixelValue = 255;
                                }
                                else
                                {
                                    pixelValue = (byte)to;
                                }
                            }
                        }
                        
                        *bitmapPtr++ = (byte)pixelValue;
                        *bitmapPtr++ = (byte)pixelValue;
                        *bitmapPtr++ = (byte)pixelValue;
                    }

                    bitmapPtr += padding;
                }
            }
            finally
            {
                // Always unlocks, even if a write throws, so the bitmap stays usable.
                subImage.UnlockBits(bitmapData);
            }

            return subImage;
        }

        /// <summary>
        /// Copy a row of data vertically from a source image data array.
        /// </summary>
        /// <param name="fulldata">The source image data.</param>
        /// <param name="w">The width of the source image.</param>
        /// <param name="h">The height of the source image.</param>
        /// <param name="data">(output) The destination image data, consisting of a single row from the source.</param>
        /// <param name="columns">The number of pixels-wide to take from the source image data, centered at the image vertical center.</param>
        private static void CopyVerticalRow(UInt16[] fulldata, int w, int h, UInt16[] data, int columns)
        {
            // Only the width is checked; data must hold at least columns * h values.
            if (columns > w)
            {
                throw new ArgumentOutOfRangeException("SimpleImageControl.CopyVerticalRow.columns",
                                                      "Columns cannot exceed width of image");
            }

            var centerColumn = (w / 2) - (columns / 2);
            var out_idx = 0;

            // for each column
            for (var columnIter = 0; columnIter < columns; columnIter++)
            {
                var in_idx = centerColumn + columnIter;

                // for each row
                for (var rowIter = 0; rowIter < h; rowIter++)
                {
                    // Output is column by column: each column contributes h values going down the
                    // image.
                    data[out_idx] = fulldata[in_idx];

                    out_idx++;
                    in_idx += w;
                }
            }
        }

        private static void CalculateAutoContrastMinMax(UInt16[] fulldata, int w, int h, out int min, out int max)
        {
            min = max = 0;
            const int COLUMNS = 10;
            // Samples a 10-pixel-wide vertical strip at the image center instead of the whole
            // image, which keeps the sort small.
            var prepared = new UInt16[h * COLUMNS];

            CopyVerticalRow(fulldata, w, h, prepared, COLUMNS);

            // No outlier trimming; the 10th and 99.5th percentiles set the display range.
            var histogram = new Histogram(prepared, 200, 0.0f);
            min = (int)(histogram.Percentile(10.0f));
            max = (int)(histogram.Percentile(99.5f));
        }
    }
}
