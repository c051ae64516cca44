// Stand-in for the framework's web chart control (System.Web.DataVisualization, namespace
// System.Web.UI.DataVisualization.Charting), which Mono does not ship. It holds only the members
// that 026's ReportCharts, PdfReport and WorkflowReportGenerator (and 002's report generator) set
// or call. SaveImage draws the chart with System.Drawing (ChartRenderer.cs): titles, legend, axes
// with their grids, labels and titles, and column, stacked column, area, line, point, bubble and
// pie series.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.UI.WebControls;

namespace System.Web.UI.DataVisualization.Charting
{
    public enum SeriesChartType { Column, StackedColumn, Area, Line, FastLine, Point, FastPoint, Bubble, Pie }

    public enum Docking { Top, Right, Bottom }

    public enum ChartImageFormat { Png, Jpeg }

    public enum AntiAliasingStyles { None, All }

    public enum TextAntiAliasingQuality { Normal, High }

    public enum ChartColorPalette { None, BrightPastel }

    public class Chart
    {
        public Chart()
        {
            Width = 300;
            Height = 300;
            Titles = new List<Title>();
            ChartAreas = new List<ChartArea>();
            Series = new SeriesCollection();
            Legends = new LegendCollection();
        }

        public AntiAliasingStyles AntiAliasing { get; set; }
        public TextAntiAliasingQuality TextAntiAliasingQuality { get; set; }
        public Unit Width { get; set; }
        public Unit Height { get; set; }
        /// <summary>Width in pixels of a black frame around the image; 0 draws none.</summary>
        public int BorderWidth { get; set; }
        public ChartColorPalette Palette { get; set; }
        public List<Title> Titles { get; private set; }
        public List<ChartArea> ChartAreas { get; private set; }
        public SeriesCollection Series { get; private set; }
        public LegendCollection Legends { get; private set; }

        public void SaveImage(string imageFileName, ChartImageFormat format)
        {
            using (var stream = File.Create(imageFileName))
            {
                SaveImage(stream, format);
            }
        }

        /// <summary>
        /// Writes the image at the stream's position and leaves the stream there, after the image.
        /// </summary>
        public void SaveImage(Stream imageStream, ChartImageFormat format)
        {
            using (var bitmap = ChartRenderer.Draw(this))
            {
                bitmap.Save(imageStream, format == ChartImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
            }
        }
    }

    public class Title
    {
        public Title(string text, Docking docking, Font font, Color color)
        {
            Text = text;
            Docking = docking;
            Font = font;
            ForeColor = color;
        }

        public string Text { get; set; }
        public Docking Docking { get; set; }
        public Font Font { get; set; }
        public Color ForeColor { get; set; }
    }

    public class Legend
    {
        public Legend()
        {
            Docking = Docking.Right;
            Alignment = StringAlignment.Near;
        }

        public string Name { get; set; }
        public Docking Docking { get; set; }
        /// <summary>Where the legend sits along its side: Near (top or left), Center or Far.</summary>
        public StringAlignment Alignment { get; set; }
    }

    public class LegendCollection : List<Legend>
    {
        public Legend Add(string name)
        {
            var legend = new Legend { Name = name };
            Add(legend);
            return legend;
        }
    }

    public class SeriesCollection : List<Series>
    {
        public Series this[string name]
        {
            get
            {
                var series = Find(s => s.Name == name);
                if (series == null)
                {
                    throw new ArgumentException(String.Format("A series named '{0}' could not be found.", name));
                }
                return series;
            }
        }
    }
}
