// Stand-in (see Chart.cs): the chart area and its axes, as far as the report code sets them.
using System.Collections.Generic;
using System.Drawing;

namespace System.Web.UI.DataVisualization.Charting
{
    public enum AxisType { Primary, Secondary }

    /// <summary>Auto shows the secondary y axis only when a series is plotted on it.</summary>
    public enum AxisEnabled { Auto, True }

    public enum GridTickTypes { None, All }

    public class ChartArea
    {
        public ChartArea()
        {
            AxisX = new Axis();
            AxisY = new Axis();
            AxisY2 = new Axis();
            Area3DStyle = new ChartArea3DStyle();
        }

        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
        public Axis AxisY2 { get; private set; }
        /// <summary>Held only: the charts are drawn flat.</summary>
        public ChartArea3DStyle Area3DStyle { get; private set; }
    }

    public class ChartArea3DStyle
    {
        public bool Enable3D { get; set; }
        public int Inclination { get; set; }
    }

    public class Axis
    {
        public Axis()
        {
            Minimum = Double.NaN;
            Maximum = Double.NaN;
            LabelStyle = new LabelStyle();
            MajorGrid = new Grid { Enabled = true, LineColor = Color.Black };
            MajorTickMark = new TickMark { Enabled = true };
            MinorTickMark = new TickMark();
            CustomLabels = new CustomLabelsCollection();
        }

        /// <summary>NaN (the default) takes the bound from the data.</summary>
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        /// <summary>Distance between labels and grid lines; 0 chooses one from the range.</summary>
        public double Interval { get; set; }
        /// <summary>Shift of the labels and grid lines from the multiples of Interval.</summary>
        public double IntervalOffset { get; set; }
        public string Title { get; set; }
        public Font TitleFont { get; set; }
        public LabelStyle LabelStyle { get; private set; }
        public bool IsLogarithmic { get; set; }
        public Grid MajorGrid { get; private set; }
        public TickMark MajorTickMark { get; private set; }
        /// <summary>Held only: no minor tick marks are drawn.</summary>
        public TickMark MinorTickMark { get; private set; }
        /// <summary>When it holds labels they replace the numbers along the axis.</summary>
        public CustomLabelsCollection CustomLabels { get; private set; }
        public AxisEnabled Enabled { get; set; }
    }

    public class LabelStyle
    {
        /// <summary>A composite format ("{0:N0}x") or a plain numeric one ("P0").</summary>
        public string Format { get; set; }
    }

    public class Grid
    {
        public bool Enabled { get; set; }
        public Color LineColor { get; set; }
    }

    public class TickMark
    {
        public bool Enabled { get; set; }
    }

    public class CustomLabel
    {
        public double FromPosition { get; set; }
        public double ToPosition { get; set; }
        public string Text { get; set; }
        /// <summary>All draws a grid line at both ends of the label's range.</summary>
        public GridTickTypes GridTicks { get; set; }
    }

    public class CustomLabelsCollection : List<CustomLabel>
    {
        public CustomLabel Add(double fromPosition, double toPosition, string text)
        {
            var label = new CustomLabel { FromPosition = fromPosition, ToPosition = toPosition, Text = text };
            Add(label);
            return label;
        }
    }
}
