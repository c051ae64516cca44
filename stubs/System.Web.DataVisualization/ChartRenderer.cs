// Stand-in (see Chart.cs): draws a chart with System.Drawing for Chart.SaveImage.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;

namespace System.Web.UI.DataVisualization.Charting
{
    /// <summary>
    /// Draws a Chart onto a new white bitmap for Chart.SaveImage. Each title, then the first
    /// legend, takes its strip off the remaining room, and whatever room is left is split evenly in
    /// height among the chart areas. Every series goes to the first area. If any series there is a
    /// pie, only that pie is drawn. Otherwise DrawArea builds scales for x, y and the secondary y
    /// from the data and the axis settings, reserves margins for labels and titles, and draws the
    /// grids, the clipped series, then the axes, ticks and labels. A Scale is filled in two passes:
    /// MakeScale sets its range and interval, and DrawArea sets the pixel ends From and To before
    /// any Map call. A series with no colour gets one from the fixed palette, picked by its index.
    /// </summary>
    internal static class ChartRenderer
    {
        private const float Pad = 8;
        private const float Tick = 4;
        private static readonly Color[] PaletteColors =
        {
            Color.SteelBlue, Color.Orange, Color.MediumSeaGreen, Color.IndianRed,
            Color.MediumPurple, Color.Goldenrod, Color.CadetBlue, Color.Salmon
        };

        /// <summary>
        /// An axis' range and where it lies on the image. For a logarithmic axis Min, Max and the
        /// interval are powers of ten (decades).
        /// </summary>
        private class Scale
        {
            public double Min, Max, Interval, Offset;
            public bool Log;
            public float From, To;

            public float Map(double value)
            {
                if (Log)
                {
                    value = value > 0 ? Math.Log10(value) : Min;
                }
                return (float)(From + (value - Min) / (Max - Min) * (To - From));
            }

            /// <summary>Pixel of the value 0, or of the axis end nearest to it.</summary>
            public float Base
            {
                get { return Log ? From : Map(Math.Max(Min, Math.Min(Max, 0))); }
            }

            /// <summary>Label positions (axis values) from the interval, offset and range.</summary>
            public IEnumerable<double> Ticks()
            {
                double first = Offset + Math.Ceiling((Min - Offset) / Interval - 1e-9) * Interval;
                for (int i = 0; i < 200 && first + i * Interval <= Max + 1e-9 * Interval; i++)
                {
                    double value = Math.Round(first + i * Interval, 10);
                    yield return Log ? Math.Pow(10, value) : value;
                }
            }
        }

        public static Bitmap Draw(Chart chart)
        {
            int width = Math.Max(1, (int)chart.Width.Value);
            int height = Math.Max(1, (int)chart.Height.Value);
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            using (var labelFont = new Font(FontFamily.GenericSansSerif, 8f))
            {
                g.Clear(Color.White);
                g.SmoothingMode = chart.AntiAliasing == AntiAliasingStyles.All ? SmoothingMode.AntiAlias : SmoothingMode.None;
                g.TextRenderingHint = chart.TextAntiAliasingQuality == TextAntiAliasingQuality.High ? TextRenderingHint.AntiAlias : TextRenderingHint.SystemDefault;

                var room = new RectangleF(Pad, Pad, width - 2 * Pad, height - 2 * Pad);
                foreach (var title in chart.Titles)
                {
                    room = DrawTitle(g, title, labelFont, room);
                }
                if (chart.Legends.Count > 0)
                {
                    // Only the first legend in Legends is drawn here. The framework's control can
                    // show several legends.
                    room = DrawLegend(g, chart, chart.Legends[0], labelFont, room);
                }

                // Areas share the room from top to bottom; the series are all drawn in the first.
                for (int i = 0; i < chart.ChartAreas.Count; i++)
                {
                    float areaHeight = room.Height / chart.ChartAreas.Count;
                    var rect = new RectangleF(room.X, room.Y + i * areaHeight, room.Width, areaHeight);
                    var series = i == 0 ? chart.Series.ToList() : new List<Series>();
                    var pie = series.FirstOrDefault(s => s.ChartType == SeriesChartType.Pie);
                    if (pie != null)
                    {
                        DrawPie(g, pie, labelFont, rect);
                    }
                    else
                    {
                        DrawArea(g, chart, chart.ChartAreas[i], series, labelFont, rect);
                    }
                }

                if (chart.BorderWidth > 0)
                {
                    using (var pen = new Pen(Color.Black, chart.BorderWidth))
                    {
                        g.DrawRectangle(pen, 0, 0, width - 1, height - 1);
                    }
                }
            }
            return bitmap;
        }

        private static Color SeriesColor(Chart chart, Series series)
        {
            return series.Color.IsEmpty ? PaletteColors[chart.Series.IndexOf(series) % PaletteColors.Length] : series.Color;
        }

        private static RectangleF DrawTitle(Graphics g, Title title, Font defaultFont, RectangleF room)
        {
            var font = title.Font ?? defaultFont;
            float height = g.MeasureString(title.Text ?? "", font, (int)room.Width).Height;
            float y = title.Docking == Docking.Bottom ? room.Bottom - height : room.Top;
            using (var brush = new SolidBrush(title.ForeColor))
            using (var format = new StringFormat { Alignment = StringAlignment.Center })
            {
                g.DrawString(title.Text ?? "", font, brush, new RectangleF(room.Left, y, room.Width, height), format);
            }
            return new RectangleF(room.X, title.Docking == Docking.Bottom ? room.Y : room.Y + height + Pad, room.Width, room.Height - height - Pad);
        }

        private static float Align(StringAlignment alignment, float start, float length, float size)
        {
            return alignment == StringAlignment.Center ? start + (length - size) / 2 : alignment == StringAlignment.Far ? start + length - size : start;
        }

        /// <summary>
        /// One entry per series (per point of a pie, named by the first line of its label), a
        /// colour box and the name; on the right in a column, at the bottom in a row.
        /// </summary>
        private static RectangleF DrawLegend(Graphics g, Chart chart, Legend legend, Font font, RectangleF room)
        {
            var entries = new List<Tuple<string, Color>>();
            foreach (var series in chart.Series)
            {
                if (series.ChartType == SeriesChartType.Pie)
                {
                    entries.AddRange(series.Points.Select((p, i) => Tuple.Create((p.Label ?? p.YValues[0].ToString(CultureInfo.CurrentCulture)).Split('\n')[0], PaletteColors[i % PaletteColors.Length])));
                }
                else
                {
                    entries.Add(Tuple.Create(series.Name ?? "", SeriesColor(chart, series)));
                }
            }
            if (entries.Count == 0)
            {
                return room;
            }

            float box = font.Height;
            var widths = entries.Select(e => box + Tick + g.MeasureString(e.Item1, font).Width).ToList();
            bool bottom = legend.Docking == Docking.Bottom;
            float x = bottom ? Align(legend.Alignment, room.Left, room.Width, widths.Sum() + Pad * (entries.Count - 1)) : room.Right - widths.Max();
            float y = bottom ? room.Bottom - box : Align(legend.Alignment, room.Top, room.Height, box * entries.Count);
            using (var textBrush = new SolidBrush(Color.Black))
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    using (var brush = new SolidBrush(entries[i].Item2))
                    {
                        g.FillRectangle(brush, x, y + 1, box - 2, box - 2);
                    }
                    g.DrawString(entries[i].Item1, font, textBrush, x + box + Tick, y);
                    if (bottom)
                    {
                        x += widths[i] + Pad;
                    }
                    else
                    {
                        y += box;
                    }
                }
            }
            return bottom ? new RectangleF(room.X, room.Y, room.Width, room.Height - box - Pad) : new RectangleF(room.X, room.Y, room.Width - widths.Max() - Pad, room.Height);
        }

        private static Scale MakeScale(Axis axis, IList<double> values, bool fromZero)
        {
            var scale = new Scale { Log = axis.IsLogarithmic };
            if (scale.Log)
            {
                var positive = values.Where(v => v > 0).ToList();
                scale.Min = axis.Minimum > 0 ? Math.Log10(axis.Minimum) : positive.Count > 0 ? Math.Floor(Math.Log10(positive.Min())) : 0;
                scale.Max = axis.Maximum > 0 ? Math.Log10(axis.Maximum) : positive.Count > 0 ? Math.Ceiling(Math.Log10(positive.Max())) : 1;
                if (scale.Max <= scale.Min)
                {
                    scale.Max = scale.Min + 1;
                }
                scale.Interval = 1;
                return scale;
            }

            double min = !Double.IsNaN(axis.Minimum) ? axis.Minimum : values.Count > 0 ? values.Min() : 0;
            double max = !Double.IsNaN(axis.Maximum) ? axis.Maximum : values.Count > 0 ? values.Max() : 1;
            if (fromZero && Double.IsNaN(axis.Minimum))
            {
                min = Math.Min(min, 0);
            }
            if (max <= min)
            {
                max = min + 1;
            }
            double raw = (max - min) / 5;
            double power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double step = raw / power <= 1 ? power : raw / power <= 2 ? 2 * power : raw / power <= 5 ? 5 * power : 10 * power;
            scale.Interval = axis.Interval > 0 ? axis.Interval : step;
            scale.Offset = axis.IntervalOffset;
            scale.Min = Double.IsNaN(axis.Minimum) ? Math.Floor(min / scale.Interval) * scale.Interval : min;
            scale.Max = Double.IsNaN(axis.Maximum) ? Math.Ceiling(max / scale.Interval) * scale.Interval : max;
            return scale;
        }

        private static string FormatValue(string format, double value)
        {
            if (String.IsNullOrEmpty(format))
            {
                return value.ToString(CultureInfo.CurrentCulture);
            }
            return format.Contains("{") ? String.Format(CultureInfo.CurrentCulture, format, value) : value.ToString(format, CultureInfo.CurrentCulture);
        }

        /// <summary>An axis' labels: its custom labels, each in the middle of its range, else its ticks.</summary>
        private static List<Tuple<double, string>> Labels(Axis axis, Scale scale)
        {
            if (axis.CustomLabels.Count > 0)
            {
                return axis.CustomLabels.Select(l => Tuple.Create((l.FromPosition + l.ToPosition) / 2, l.Text ?? "")).ToList();
            }
            while (true)
            {
                var labels = scale.Ticks().Select(v => Tuple.Create(v, FormatValue(axis.LabelStyle.Format, v))).ToList();
                // A chosen interval finer than the format shows (0.5 as "{0:N0}") is doubled.
                if (axis.Interval > 0 || scale.Log || labels.Select(l => l.Item2).Distinct().Count() == labels.Count)
                {
                    return labels;
                }
                scale.Interval *= 2;
            }
        }

        private static void DrawArea(Graphics g, Chart chart, ChartArea area, List<Series> series, Font font, RectangleF rect)
        {
            var primary = series.Where(s => s.YAxisType == AxisType.Primary).ToList();
            var secondary = series.Where(s => s.YAxisType == AxisType.Secondary).ToList();
            var xs = MakeScale(area.AxisX, series.SelectMany(s => s.Points.Select(p => p.XValue)).ToList(), false);
            var ys = MakeScale(area.AxisY, YValues(primary), true);
            var y2s = MakeScale(area.AxisY2, YValues(secondary), true);
            bool showY2 = area.AxisY2.Enabled == AxisEnabled.True || secondary.Count > 0;

            var xLabels = Labels(area.AxisX, xs);
            var yLabels = Labels(area.AxisY, ys);
            var y2Labels = showY2 ? Labels(area.AxisY2, y2s) : new List<Tuple<double, string>>();
            Func<Axis, float> titleHeight = axis => String.IsNullOrEmpty(axis.Title) ? 0 : g.MeasureString(axis.Title, axis.TitleFont ?? font).Height;
            Func<List<Tuple<double, string>>, float> labelWidth = labels => labels.Count == 0 ? 0 : labels.Max(l => g.MeasureString(l.Item2, font).Width);

            float left = titleHeight(area.AxisY) + labelWidth(yLabels) + Tick + Pad;
            float right = showY2 ? titleHeight(area.AxisY2) + labelWidth(y2Labels) + Tick + Pad : Pad + labelWidth(xLabels) / 2;
            float bottom = titleHeight(area.AxisX) + font.Height + Tick + Pad;
            var plot = RectangleF.FromLTRB(rect.Left + left, rect.Top + font.Height / 2, rect.Right - right, rect.Bottom - bottom);
            if (plot.Width < 1 || plot.Height < 1)
            {
                return;
            }
            xs.From = plot.Left;
            xs.To = plot.Right;
            ys.From = y2s.From = plot.Bottom;
            ys.To = y2s.To = plot.Top;

            DrawGrid(g, area.AxisX, xs, xLabels, v => new[] { new PointF(v, plot.Top), new PointF(v, plot.Bottom) });
            DrawGrid(g, area.AxisY, ys, yLabels, v => new[] { new PointF(plot.Left, v), new PointF(plot.Right, v) });
            if (showY2)
            {
                DrawGrid(g, area.AxisY2, y2s, y2Labels, v => new[] { new PointF(plot.Left, v), new PointF(plot.Right, v) });
            }

            var clip = g.Clip;
            g.SetClip(RectangleF.Inflate(plot, 1, 1));
            DrawSeries(g, chart, series, xs, ys, y2s, plot);
            g.Clip = clip;

            using (var pen = new Pen(Color.Black))
            using (var brush = new SolidBrush(Color.Black))
            using (var centred = new StringFormat { Alignment = StringAlignment.Center })
            using (var rightAligned = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            using (var leftAligned = new StringFormat { LineAlignment = StringAlignment.Center })
            {
                g.DrawLine(pen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
                g.DrawLine(pen, plot.Left, plot.Top, plot.Left, plot.Bottom);
                foreach (var label in xLabels)
                {
                    float x = xs.Map(label.Item1);
                    if (area.AxisX.MajorTickMark.Enabled)
                    {
                        g.DrawLine(pen, x, plot.Bottom, x, plot.Bottom + Tick);
                    }
                    g.DrawString(label.Item2, font, brush, x, plot.Bottom + Tick, centred);
                }
                foreach (var label in yLabels)
                {
                    float y = ys.Map(label.Item1);
                    if (area.AxisY.MajorTickMark.Enabled)
                    {
                        g.DrawLine(pen, plot.Left - Tick, y, plot.Left, y);
                    }
                    g.DrawString(label.Item2, font, brush, plot.Left - Tick, y, rightAligned);
                }
                if (showY2)
                {
                    g.DrawLine(pen, plot.Right, plot.Top, plot.Right, plot.Bottom);
                    foreach (var label in y2Labels)
                    {
                        float y = y2s.Map(label.Item1);
                        if (area.AxisY2.MajorTickMark.Enabled)
                        {
                            g.DrawLine(pen, plot.Right, y, plot.Right + Tick, y);
                        }
                        g.DrawString(label.Item2, font, brush, plot.Right + Tick, y, leftAligned);
                    }
                }

                if (!String.IsNullOrEmpty(area.AxisX.Title))
                {
                    g.DrawString(area.AxisX.Title, area.AxisX.TitleFont ?? font, brush, (plot.Left + plot.Right) / 2, plot.Bottom + Tick + font.Height + Tick, centred);
                }
                DrawVerticalTitle(g, area.AxisY, font, brush, rect.Left, (plot.Top + plot.Bottom) / 2, -90);
                if (showY2)
                {
                    DrawVerticalTitle(g, area.AxisY2, font, brush, rect.Right, (plot.Top + plot.Bottom) / 2, 90);
                }
            }
        }

        private static List<double> YValues(List<Series> series)
        {
            var values = series.SelectMany(s => s.Points.Select(p => p.YValues.Length > 0 ? p.YValues[0] : 0)).ToList();
            // Stacked columns reach as high as the sums of their points at each x.
            values.AddRange(series.Where(s => s.ChartType == SeriesChartType.StackedColumn).SelectMany(s => s.Points)
                .GroupBy(p => p.XValue).Select(p => p.Sum(q => q.YValues[0])));
            return values;
        }

        private static void DrawVerticalTitle(Graphics g, Axis axis, Font font, Brush brush, float x, float y, float angle)
        {
            if (String.IsNullOrEmpty(axis.Title))
            {
                return;
            }
            var titleFont = axis.TitleFont ?? font;
            var state = g.Save();
            // Turned a quarter left the text reads upwards and lies right of x; turned right it
            // reads downwards and lies left of x.
            g.TranslateTransform(x, y);
            g.RotateTransform(angle);
            using (var format = new StringFormat { Alignment = StringAlignment.Center })
            {
                g.DrawString(axis.Title, titleFont, brush, 0, 0, format);
            }
            g.Restore(state);
        }

        /// <summary>Grid lines at the ticks (when enabled) and at the ends of custom labels that ask for them.</summary>
        private static void DrawGrid(Graphics g, Axis axis, Scale scale, List<Tuple<double, string>> labels, Func<float, PointF[]> line)
        {
            var positions = new List<double>();
            if (axis.MajorGrid.Enabled)
            {
                positions.AddRange(scale.Ticks());
            }
            positions.AddRange(axis.CustomLabels.Where(l => l.GridTicks == GridTickTypes.All).SelectMany(l => new[] { l.FromPosition, l.ToPosition }));
            using (var pen = new Pen(axis.MajorGrid.LineColor))
            {
                foreach (var position in positions)
                {
                    var points = line(scale.Map(position));
                    g.DrawLine(pen, points[0], points[1]);
                }
            }
        }

        private static void DrawSeries(Graphics g, Chart chart, List<Series> series, Scale xs, Scale ys, Scale y2s, RectangleF plot)
        {
            var columns = series.Where(s => s.ChartType == SeriesChartType.Column).ToList();
            // A column takes 80% of the smallest step between the x values of the columns.
            var columnXs = series.Where(s => s.ChartType == SeriesChartType.Column || s.ChartType == SeriesChartType.StackedColumn)
                .SelectMany(s => s.Points.Select(p => p.XValue)).Distinct().OrderBy(x => x).ToList();
            double step = columnXs.Count > 1 ? columnXs.Zip(columnXs.Skip(1), (a, b) => b - a).Min() : 1;
            float slot = Math.Abs(xs.Map(xs.Min + step) - xs.Map(xs.Min)) * 0.8f;
            var stackTops = new Dictionary<double, double>();

            foreach (var s in series)
            {
                var scale = s.YAxisType == AxisType.Secondary ? y2s : ys;
                var points = s.Points.Where(p => p.YValues.Length > 0).ToList();
                var pixels = points.Select(p => new PointF(xs.Map(p.XValue), scale.Map(p.YValues[0]))).ToArray();
                using (var brush = new SolidBrush(SeriesColor(chart, s)))
                using (var pen = new Pen(SeriesColor(chart, s), s.BorderWidth))
                {
                    pen.DashStyle = s.BorderDashStyle == ChartDashStyle.Dash ? DashStyle.Dash : DashStyle.Solid;
                    switch (s.ChartType)
                    {
                        case SeriesChartType.Column:
                            float width = slot / columns.Count;
                            float x0 = -slot / 2 + columns.IndexOf(s) * width;
                            foreach (var p in pixels)
                            {
                                g.FillRectangle(brush, p.X + x0, Math.Min(p.Y, scale.Base), width, Math.Abs(scale.Base - p.Y));
                            }
                            break;
                        case SeriesChartType.StackedColumn:
                            foreach (var p in points)
                            {
                                double below;
                                stackTops.TryGetValue(p.XValue, out below);
                                stackTops[p.XValue] = below + p.YValues[0];
                                float top = scale.Map(below + p.YValues[0]);
                                float bottom = below == 0 ? scale.Base : scale.Map(below);
                                g.FillRectangle(brush, xs.Map(p.XValue) - slot / 2, Math.Min(top, bottom), slot, Math.Abs(bottom - top));
                            }
                            break;
                        case SeriesChartType.Area:
                            if (pixels.Length > 0)
                            {
                                var outline = new List<PointF> { new PointF(pixels[0].X, scale.Base) };
                                outline.AddRange(pixels);
                                outline.Add(new PointF(pixels[pixels.Length - 1].X, scale.Base));
                                g.FillPolygon(brush, outline.ToArray());
                            }
                            break;
                        case SeriesChartType.Line:
                        case SeriesChartType.FastLine:
                            if (pixels.Length > 1)
                            {
                                g.DrawLines(pen, pixels);
                            }
                            break;
                        case SeriesChartType.Point:
                        case SeriesChartType.FastPoint:
                            foreach (var p in pixels)
                            {
                                DrawMarker(g, brush, s.MarkerStyle, p, s.MarkerSize);
                            }
                            break;
                        case SeriesChartType.Bubble:
                            double largest = points.Max(p => p.YValues.Length > 1 ? p.YValues[1] : 1);
                            float full = Math.Min(plot.Width, plot.Height) / 100;
                            float maxSize = full * float.Parse(s.GetCustomProperty("BubbleMaxSize", "15"), CultureInfo.InvariantCulture);
                            float minSize = full * float.Parse(s.GetCustomProperty("BubbleMinSize", "3"), CultureInfo.InvariantCulture);
                            for (int i = 0; i < points.Count; i++)
                            {
                                double size = points[i].YValues.Length > 1 ? points[i].YValues[1] : 1;
                                DrawMarker(g, brush, MarkerStyle.Circle, pixels[i], largest > 0 ? minSize + (float)(size / largest) * (maxSize - minSize) : minSize);
                            }
                            break;
                    }
                }
            }
        }

        private static void DrawMarker(Graphics g, Brush brush, MarkerStyle style, PointF centre, float size)
        {
            if (style == MarkerStyle.Circle)
            {
                g.FillEllipse(brush, centre.X - size / 2, centre.Y - size / 2, size, size);
            }
            else
            {
                g.FillRectangle(brush, centre.X - size / 2, centre.Y - size / 2, size, size);
            }
        }

        /// <summary>
        /// Slices clockwise from the top, coloured from the palette, with each point's label
        /// outside (joined by a line), inside or not at all, as PieLabelStyle says.
        /// </summary>
        private static void DrawPie(Graphics g, Series series, Font defaultFont, RectangleF rect)
        {
            var font = series.Font ?? defaultFont;
            string labelStyle = series.GetCustomProperty("PieLabelStyle", "Inside");
            float relative = float.Parse(series.GetCustomProperty("MinimumRelativePieSize", "30"), CultureInfo.InvariantCulture) / 100;
            var lineColor = Color.FromName(series.GetCustomProperty("PieLineColor", "Black"));
            float full = Math.Min(rect.Width, rect.Height);
            float diameter = labelStyle == "Outside" ? Math.Max(full - 4 * font.Height, full * relative) : full;
            var pie = new RectangleF(rect.Left + (rect.Width - diameter) / 2, rect.Top + (rect.Height - diameter) / 2, diameter, diameter);
            var centre = new PointF(pie.Left + diameter / 2, pie.Top + diameter / 2);
            double total = series.Points.Sum(p => Math.Max(0, p.YValues[0]));
            if (total <= 0)
            {
                return;
            }

            float start = -90;
            using (var textBrush = new SolidBrush(Color.Black))
            using (var linePen = new Pen(lineColor))
            {
                for (int i = 0; i < series.Points.Count; i++)
                {
                    var point = series.Points[i];
                    float sweep = (float)(360 * Math.Max(0, point.YValues[0]) / total);
                    using (var brush = new SolidBrush(PaletteColors[i % PaletteColors.Length]))
                    {
                        g.FillPie(brush, pie.X, pie.Y, pie.Width, pie.Height, start, sweep);
                    }
                    double middle = (start + sweep / 2) * Math.PI / 180;
                    Func<float, PointF> at = r => new PointF(centre.X + r * (float)Math.Cos(middle), centre.Y + r * (float)Math.Sin(middle));
                    if (!String.IsNullOrEmpty(point.Label) && labelStyle != "Disabled")
                    {
                        var size = g.MeasureString(point.Label, font);
                        var anchor = labelStyle == "Outside" ? at(diameter / 2 + 2 * Tick) : at(diameter * 0.3f);
                        if (labelStyle == "Outside")
                        {
                            g.DrawLine(linePen, at(diameter / 2), anchor);
                            anchor.X += Math.Cos(middle) < 0 ? -size.Width / 2 - Tick : size.Width / 2 + Tick;
                        }
                        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        {
                            g.DrawString(point.Label, font, textBrush, anchor, format);
                        }
                    }
                    start += sweep;
                }
            }
        }
    }
}
