/*
 * Turns point sets into a chart image. A GraphPointSet adds itself to its plot when it is
 * constructed. SetUpAxes or AutoScaleAxes stores the axis ranges in four fields. DrawToBitmap then
 * lays out the frame, ticks and labels inside fixed margins, and last of all has each set draw its
 * points through ToPixel, which maps data values to pixels within the plot area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// An x/y chart drawn with GDI+: a title, two labelled axes with ticks, optional grid lines,
    /// and the point sets added to it. Set the axes (SetUpAxes or AutoScaleAxes) after adding the
    /// points, then draw. GDI+ is not safe to use from several threads at once, so callers draw
    /// under PlotLock.
    /// </summary>
    public class SimplePlot
    {
        /// <summary>
        /// Nothing in this class takes this lock itself, so it only protects drawing if every
        /// caller takes it.
        /// </summary>
        public static readonly object PlotLock = new object();

        public string Title;
        public string XLabel;
        public string YLabel;
        public bool ShowGridLines = true;
        public bool ShowXTickLabels = true;

        /// <summary>
        /// Filled by the GraphPointSet constructor. Sets are drawn in list order, so a later set is
        /// painted over an earlier one.
        /// </summary>
        internal readonly List<GraphPointSet> PointSets = new List<GraphPointSet>();
        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// The 0 to 1 defaults give both axes a non-zero span, so ToPixel never divides by zero,
        /// even when no axis setup has been done.
        /// </summary>
        private float _xMin, _xMax = 1, _yMin, _yMax = 1;

        /// <summary>
        /// Pixel space kept free for the title, the tick labels and the axis labels. For example, a
        /// 400x300 plot gets a 325x225 area with its top-left corner at (60,30).
        /// </summary>
        private const int LeftMargin = 60, RightMargin = 15, TopMargin = 30, BottomMargin = 45;
        /// <summary>
        /// The loops run from 0 to TickCount, which gives six ticks per axis, one at each fifth of
        /// the range.
        /// </summary>
        private const int TickCount = 5;

        public SimplePlot(int width, int height)
        {
            _width = width;
            _height = height;
        }

        public void SetUpAxes(float xMin, float xMax, float yMin, float yMax)
        {
            _xMin = xMin;
            // An empty or reversed range is widened to one unit. For example, SetUpAxes(3, 3, ...)
            // gives an x axis from 3 to 4, which keeps the ToPixel divisors positive.
            _xMax = xMax > xMin ? xMax : xMin + 1;
            _yMin = yMin;
            _yMax = yMax > yMin ? yMax : yMin + 1;
        }

        /// <summary>
        /// Fits the axes to all points; the y axis always includes zero. Points that are not
        /// numbers are left out.
        /// </summary>
        public void AutoScaleAxes()
        {
            var points = PointSets.SelectMany(set => set.Points.Values)
                .Where(p => !float.IsNaN(p.X) && !float.IsNaN(p.Y) && !float.IsInfinity(p.X) && !float.IsInfinity(p.Y)).ToList();
            if (points.Count == 0)
            {
                SetUpAxes(0, 1, 0, 1);
                return;
            }
            // With y values from 2 to 10, yMin becomes 0 and yMax becomes 10. The top is then
            // padded by 5% of the span, giving 10.5. The x axis gets no padding, so the outermost
            // points sit on the frame.
            float yMin = Math.Min(0, points.Min(p => p.Y));
            float yMax = Math.Max(0, points.Max(p => p.Y));
            SetUpAxes(points.Min(p => p.X), points.Max(p => p.X), yMin, yMax + (yMax - yMin) * 0.05f);
        }

        public Bitmap DrawToBitmap()
        {
            var bitmap = new Bitmap(_width, _height);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 8f))
            using (var titleFont = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold))
            {
                g.Clear(Color.White);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var area = new RectangleF(LeftMargin, TopMargin, _width - LeftMargin - RightMargin, _height - TopMargin - BottomMargin);
                var center = new StringFormat { Alignment = StringAlignment.Center };

                if (!string.IsNullOrEmpty(Title))
                    g.DrawString(Title, titleFont, Brushes.Black, new RectangleF(0, 5, _width, TopMargin), center);

                using (var gridPen = new Pen(Color.LightGray))
                {
                    // Each pass draws one horizontal and one vertical grid line, their tick marks
                    // and their labels. Pass i is i fifths of the way up the y axis and across the
                    // x axis.
                    for (int i = 0; i <= TickCount; i++)
                    {
                        float y = area.Bottom - i * area.Height / TickCount;
                        float x = area.Left + i * area.Width / TickCount;
                        if (ShowGridLines)
                        {
                            g.DrawLine(gridPen, area.Left, y, area.Right, y);
                            g.DrawLine(gridPen, x, area.Top, x, area.Bottom);
                        }
                        g.DrawLine(Pens.Black, area.Left - 4, y, area.Left, y);
                        g.DrawLine(Pens.Black, x, area.Bottom, x, area.Bottom + 4);
                        // Tick values are spaced evenly across the range. For y from 0 to 10.5
                        // they are 0, 2.1, 4.2, 6.3, 8.4 and 10.5.
                        string yText = FormatTick(_yMin + i * (_yMax - _yMin) / TickCount);
                        SizeF size = g.MeasureString(yText, font);
                        // The text's measured width is used to end it 6 pixels left of the axis,
                        // and its measured height to centre it on the tick.
                        g.DrawString(yText, font, Brushes.Black, area.Left - 6 - size.Width, y - size.Height / 2);
                        if (ShowXTickLabels)
                        {
                            string xText = FormatTick(_xMin + i * (_xMax - _xMin) / TickCount);
                            g.DrawString(xText, font, Brushes.Black, new RectangleF(x - 30, area.Bottom + 5, 60, 15), center);
                        }
                    }
                }
                g.DrawRectangle(Pens.Black, area.X, area.Y, area.Width, area.Height);

                if (!string.IsNullOrEmpty(XLabel))
                    g.DrawString(XLabel, font, Brushes.Black, new RectangleF(area.Left, _height - 20, area.Width, 18), center);
                if (!string.IsNullOrEmpty(YLabel))
                {
                    // Saving and restoring the graphics state keeps the rotation from affecting
                    // later drawing. The -90 degree turn about a point beside the area's middle
                    // makes the label read from bottom to top, centred on that point.
                    var state = g.Save();
                    g.TranslateTransform(12, area.Top + area.Height / 2);
                    g.RotateTransform(-90);
                    g.DrawString(YLabel, font, Brushes.Black, new RectangleF(-area.Height / 2, -8, area.Height, 16), center);
                    g.Restore(state);
                }

                // Clipping to the plot area keeps points outside the axis ranges from being drawn
                // into the margins and labels.
                g.SetClip(area);
                foreach (GraphPointSet set in PointSets)
                    set.Draw(g, area, p => ToPixel(area, p));
                g.ResetClip();
            }
            return bitmap;
        }

        private PointF ToPixel(RectangleF area, PointF point)
        {
            // The y axis is flipped because pixel y grows downward. For an x range of 0 to 10 with
            // the 325-pixel-wide area at left 60, x=5 maps to 60 + 0.5 × 325 = 222.5.
            return new PointF(area.Left + (point.X - _xMin) / (_xMax - _xMin) * area.Width,
                              area.Bottom - (point.Y - _yMin) / (_yMax - _yMin) * area.Height);
        }

        private static string FormatTick(float value)
        {
            // Values of magnitude 100 or more get no decimals, so 150.4 shows as "150". Smaller
            // values keep up to two decimals, so 2.10 shows as "2.1".
            return Math.Abs(value) >= 100 ? value.ToString("F0") : value.ToString("0.##");
        }
    }

    /// <summary>
    /// A series of points of one colour on a SimplePlot, drawn as dots, optionally joined by lines
    /// or drawn as bars from zero. Points are drawn in the order of their index.
    /// </summary>
    public class GraphPointSet
    {
        public int DotWidth = 3;
        public bool LinkDots;
        public bool DrawBars;

        /// <summary>
        /// Keyed by index, so points are drawn and linked in index order, not in the order they
        /// were added.
        /// </summary>
        internal readonly SortedDictionary<int, PointF> Points = new SortedDictionary<int, PointF>();
        private readonly Color _color;

        public GraphPointSet(SimplePlot plot, Color color)
        {
            _color = color;
            // A set is registered on its plot as soon as it is created. Nothing here removes it
            // again.
            plot.PointSets.Add(this);
        }

        /// <summary>
        /// A later point with the same index replaces the earlier one.
        /// </summary>
        public void AddPoint(PointF point, int index)
        {
            Points[index] = point;
        }

        internal void Draw(Graphics g, RectangleF area, Func<PointF, PointF> toPixel)
        {
            // Only NaN points are dropped. Linking joins neighbours in the remaining list, so the
            // two points on either side of a dropped one are joined directly.
            var pixels = Points.Values.Where(p => !float.IsNaN(p.X) && !float.IsNaN(p.Y)).Select(toPixel).ToList();
            using (var pen = new Pen(_color))
            using (var brush = new SolidBrush(_color))
            {
                // The bar baseline is the pixel row of y=0, clamped into the area. When the y
                // range does not include zero, bars start from the nearest edge of the area.
                float zero = Math.Min(area.Bottom, Math.Max(area.Top, toPixel(new PointF(0, 0)).Y));
                for (int i = 0; i < pixels.Count; i++)
                {
                    PointF p = pixels[i];
                    if (DrawBars)
                        g.DrawLine(pen, p.X, zero, p.X, p.Y);
                    if (LinkDots && i > 0)
                        g.DrawLine(pen, pixels[i - 1], p);
                    // Subtracting half the width centres each dot on its pixel position.
                    g.FillEllipse(brush, p.X - DotWidth / 2f, p.Y - DotWidth / 2f, DotWidth, DotWidth);
                }
            }
        }
    }
}
