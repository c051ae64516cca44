/*
 * Checks two output paths: that a plot with two point sets draws each set visibly in its own
 * colour, and that DataAccessFile writes CSV columns named either from the file name or from an
 * explicit list. The plot check draws to a bitmap and counts strongly red and strongly green
 * pixels.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Isis.Shared;
using Ralnedex.SecondaryAnalysis;
using Xunit;

namespace SecondaryAnalysis.Tests.Plotting
{
    public class PlotTests
    {
        [Fact]
        public void PlotDrawsEachPointSetInItsColour()
        {
            var plot = new SimplePlot(504, 360) { Title = "Coverage for S1", XLabel = "Cycle", YLabel = "% Error", ShowGridLines = false };
            var red = new GraphPointSet(plot, Color.Red) { DotWidth = 5, LinkDots = true };
            for (int i = 0; i < 10; i++) red.AddPoint(new PointF(i, i), i);
            var green = new GraphPointSet(plot, Color.Green) { DotWidth = 5, DrawBars = true };
            green.AddPoint(new PointF(4.5f, 2), 0);
            // Scaling runs after both sets have their points, so it can take every point into
            // account.
            plot.AutoScaleAxes();

            int redPixels = 0, greenPixels = 0;
            // The plot is drawn and its pixels read while SimplePlot.PlotLock is held.
            lock (SimplePlot.PlotLock)
            {
                using (Bitmap bitmap = plot.DrawToBitmap())
                {
                    Assert.Equal(new Size(504, 360), bitmap.Size);
                    for (int x = 0; x < bitmap.Width; x++)
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        Color c = bitmap.GetPixel(x, y);
                        // A pixel counts as red only when R beats both G and B by more than 80;
                        // green needs a margin of 50. White, black and grey pixels have close
                        // channels, so they never count.
                        if (c.R > c.G + 80 && c.R > c.B + 80) redPixels++;
                        if (c.G > c.R + 50 && c.G > c.B + 50) greenPixels++;
                    }
                }
            }
            Assert.True(redPixels > 100, "red line");
            Assert.True(greenPixels > 20, "green bar");
        }

        [Fact]
        public void DataAccessFileWritesNamedColumns()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "s_G1.1.chr1.ByPosition.daf");
            // Each inner array is one column: position {0,1}, coverage {2.5,3}, mismatch {0,1} and
            // a one-value MeanQScore. Row two therefore ends in an empty cell. The header comes
            // from the ".ByPosition.daf" name, and the random folder in the path did not exist
            // before the save.
            new DataAccessFile(path, DataAccessFileType.Csv).SaveData(new[] { new[] { 0f, 1f }, new[] { 2.5f, 3f }, new[] { 0f, 1f }, new[] { 30f } });
            Assert.Equal(new[] { "Position,Coverage,Mismatch,MeanQScore", "0,2.5,0,30", "1,3,1," }, File.ReadAllLines(path));

            // A second save to the same path with explicit column names replaces the earlier
            // content rather than adding to it.
            new DataAccessFile(path, new List<string> { "Cycle", "Errors" }).SaveData(new[] { new[] { 1f }, new[] { 0.25f } });
            Assert.Equal(new[] { "Cycle,Errors", "1,0.25" }, File.ReadAllLines(path));
            // Removes the random folder that the save created.
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }
}
