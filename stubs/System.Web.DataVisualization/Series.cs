// Stand-in (see Chart.cs): series and their data points.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace System.Web.UI.DataVisualization.Charting
{
    public enum MarkerStyle { None, Circle }

    public enum ChartDashStyle { Solid, Dash }

    public class Series
    {
        public Series()
        {
            ChartType = SeriesChartType.Column;
            MarkerSize = 5;
            BorderWidth = 1;
            Points = new DataPointCollection();
        }

        public string Name { get; set; }
        public SeriesChartType ChartType { get; set; }
        /// <summary>Empty (the default) takes the chart palette's colour for the series' place.</summary>
        public Color Color { get; set; }
        /// <summary>Diameter in pixels of a point's marker.</summary>
        public int MarkerSize { get; set; }
        /// <summary>Circle draws round markers, None square ones.</summary>
        public MarkerStyle MarkerStyle { get; set; }
        /// <summary>Line width in pixels of a line series.</summary>
        public int BorderWidth { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; }
        public AxisType YAxisType { get; set; }
        /// <summary>"Name=Value, Name=Value": PieLabelStyle (Outside, Inside, Disabled), PieLineColor,
        /// MinimumRelativePieSize (percent), BubbleMaxSize and BubbleMinSize (percent of the plot).</summary>
        public string CustomProperties { get; set; }
        public Font Font { get; set; }
        public DataPointCollection Points { get; private set; }

        internal string GetCustomProperty(string name, string defaultValue)
        {
            foreach (var pair in (CustomProperties ?? "").Split(','))
            {
                var parts = pair.Split('=');
                if (parts.Length == 2 && parts[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return parts[1].Trim();
                }
            }
            return defaultValue;
        }
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; }
        public string Label { get; set; }
    }

    public class DataPointCollection : List<DataPoint>
    {
        /// <summary>
        /// Adds a point at x (a value that is no number puts it at its place, 1, 2, ...), with one
        /// y value or, for a bubble, the y value and the bubble size.
        /// </summary>
        public int AddXY(object xValue, params object[] yValue)
        {
            Add(new DataPoint { XValue = ToDouble(xValue, Count + 1), YValues = yValue.Select(y => ToDouble(y, 0)).ToArray() });
            return Count - 1;
        }

        /// <summary>Adds a point at the next place on the x axis: 1, 2, 3, ...</summary>
        public int AddY(params object[] yValue)
        {
            return AddXY(Count + 1, yValue);
        }

        /// <summary>Replaces the points with one per x value, taking the y values in the same order.</summary>
        public void DataBindXY(IEnumerable xValue, params IEnumerable[] yValues)
        {
            Clear();
            var ys = yValues.Select(y => y.Cast<object>().ToList()).ToList();
            int i = 0;
            foreach (var x in xValue)
            {
                AddXY(x, ys.Select(y => i < y.Count ? y[i] : null).ToArray());
                i++;
            }
        }

        private static double ToDouble(object value, double otherwise)
        {
            if (value is IConvertible && !(value is string))
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            double parsed;
            return value is string && Double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : otherwise;
        }
    }
}
