namespace Ralnedex.SecondaryAnalysis
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.UI.DataVisualization.Charting;
    using System.Globalization;
    using System.Drawing;
    using System.Web.UI.WebControls;

    /// <summary>
    /// Report chart functions.
    /// </summary>
    public class ReportCharts
    {
        /// <summary>Font size of the axis labels.</summary>
        public int ChartFontSizeAxis = 12;
        /// <summary>Font size of the chart titles.</summary>
        public int ChartFontSizeTitle = 14;
        /// <summary>Font type of the chart text.</summary>
        public string ChartFontType = "Bitstream Vera Sans";
        /// <summary>Width of the chart in pixels.</summary>
        public int ChartWidth = 800;
        /// <summary>Height of the chart in pixels.</summary>
        public int ChartHeight = 340;

        /// <summary>
        /// Draws a histogram based on the input arrays
        /// </summary>
        /// <param name="title">chart title</param>
        /// <param name="xlabel">x axis label</param>
        /// <param name="ylabel">y axis label</param>
        /// <param name="x">data for the x axis</param>
        /// <param name="y">data for the y axis</param>
        /// <param name="yAxisLogScale">y axis is log if true else it is linear</param>
        /// <param name="xAxisMax">xAxis max, use <= 0 for autoscaling, if min = 0, max = data.count+0.99, else max = xAxisMax</param>
        public Chart CreateHistogram(string title, string xlabel, string ylabel, int[] x, int[] y, bool yAxisLogScale, int xAxisMax)
        {
            // Thin wrapper around CreateChart with column bars and thousand-separated y ticks.
            return CreateChart<int, int>(SeriesChartType.Column, title, xlabel, ylabel, x, y, yAxisLogScale, xAxisMax, "{0:N0}");
        }

        /// <summary>
        /// Draws a scatter plot using the coordinates given.
        /// </summary>
        /// <param name="title">chart title</param>
        /// <param name="xlabel">x axis label</param>
        /// <param name="ylabel">y axis label</param>
        /// <param name="x">data for the x axis</param>
        /// <param name="y">data for the y axis</param>
        /// <param name="yAxisLogScale">y axis is log if true else it is linear</param>
        /// <param name="xAxisMax">xAxis max, use <= 0 for autoscaling, if min = 0, max = data.count+0.99, else max = xAxisMax</param>
        public Chart CreateScatterPlot(string title, string xlabel, string ylabel, int[] x, int[] y, bool yAxisLogScale, int xAxisMax)
        {
            return CreateChart<int, int>(SeriesChartType.Point, title, xlabel, ylabel, x, y, yAxisLogScale, xAxisMax, "{0:N0}");
        }

        /// <summary>
        /// Draws an area plot using the coordinates given.
        /// </summary>
        /// <param name="title">chart title</param>
        /// <param name="xlabel">x axis label</param>
        /// <param name="ylabel">y axis label</param>
        /// <param name="x">data for the x axis</param>
        /// <param name="y">data for the y axis</param>
        /// <param name="yAxisLogScale">y axis is log if true else it is linear</param>
        /// <param name="xAxisMax">xAxis max, use <= 0 for autoscaling, if min = 0, max = data.count+0.99, else max = xAxisMax</param>
        public Chart CreateAreaPlot(string title, string xlabel, string ylabel, int[] x, int[] y, bool yAxisLogScale, int xAxisMax)
        {
            return CreateChart<int, int>(SeriesChartType.Area, title, xlabel, ylabel, x, y, yAxisLogScale, xAxisMax, "{0:N0}");
        }

        /// <summary>
        /// Wraps the single y series in a list so the multi-series path is used.
        /// </summary>
        public Chart CreateChart<T1, T2>(SeriesChartType chartType, string title, string xlabel, string ylabel, IEnumerable<T1> x, IEnumerable<T2> y, 
            bool yAxisLogScale, int xAxisMax, string yTickFormat = "{0:N0}", int xAxisMin = 0)
        {
            IEnumerable<IEnumerable<T2>> yList = new List<IEnumerable<T2>>() { y };
            return CreateChartMultipleSeries<T1, T2>(chartType, title, xlabel, ylabel, x, yList, yAxisLogScale, xAxisMax, yTickFormat, xAxisMin);
        }

        /// <summary>
        /// Draws xy scatter plot using the given coordinates. All data series are multiplexed onto the same overall X,Y axes.
        /// </summary>
        /// <param name="title">chart title</param>
        /// <param name="xlabel">x axis label</param>
        /// <param name="ylabel">y axis label</param>
        /// <param name="xList">List of data for the x axis, 1-1 mapping to yList</param>
        /// <param name="yList">List of data for the y axis, 1-1 mapping to xList</param>
        /// <param name="yAxisLogScale">y axis is log if true else it is linear</param>
        /// <param name="xAxisMax">xAxis max, use <= 0 for autoscaling, if min = 0, max = data.count+0.99, else max = xAxisMax</param>
        public Chart CreateChartMultipleSeriesXY(SeriesChartType chartType, string title, string xlabel, string ylabel, List<long[]> xList, List<long[]> yList, 
            bool yAxisLogScale, int xAxisMax, string yTickFormat = "{0:N0}", int xAxisMin = 0)
        {
            // Each distinct x value across all series becomes one key; the sorted keys form the
            // shared x axis in ascending order.
            SortedDictionary<long, long[]> xToYValuesSortedByXValue = new SortedDictionary<long, long[]>();
            for (int x = 0; x < xList.Count; x++)
            {
                for (int j = 0; j < xList[x].Length; j++)
                {
                    if (!xToYValuesSortedByXValue.ContainsKey(xList[x][j]))
                    {
                        // The array holds one y slot per series, so a series with no point at this
                        // x keeps 0 there.
                        xToYValuesSortedByXValue.Add(xList[x][j], new long[xList.Count]);
                    }
                    // If one series repeats an x value, the later y value overwrites the earlier
                    // one.
                    xToYValuesSortedByXValue[xList[x][j]][x] = yList[x][j];
                }
            }

            List<long> xFinal = xToYValuesSortedByXValue.Keys.ToList();
            List<List<long>> yListFinal = new List<List<long>>();
            // Each series is rebuilt over the merged x axis, so every output series has the same
            // length as xFinal.
            for (int series = 0; series < xList.Count; series++)
            {
                List<long> temp = new List<long>();
                foreach (long[] yValues in xToYValuesSortedByXValue.Values)
                {
                    temp.Add(yValues[series]);
                }
                yListFinal.Add(temp);
            }

            // The shared x list is passed as a single x series and reused for every y series.
            return CreateChartMultipleSeries<long, long>(chartType, title, xlabel, ylabel, xFinal, yListFinal, yAxisLogScale, xAxisMax, yTickFormat, xAxisMin);
        }

        /// <summary>
        /// Draws multiple sets of coordinates onto one chart with ascending x corresponding to the value of iterables. 
        /// The x axis will be autoscaled to the x data count if no explicit xAxisMax is specified.
        /// </summary>
        /// <param name="title">chart title</param>
        /// <param name="xlabel">x axis label</param>
        /// <param name="ylabel">y axis label</param>
        /// <param name="yList">List of equally sized lists of data for the y axis</param>
        /// <param name="yAxisLogScale">y axis is log if true else it is linear</param>
        /// <param name="xAxisMax">xAxis max, use <= 0 for autoscaling, if min = 0, max = data.count+0.99, else max = xAxisMax</param>
        public Chart CreateChartMultipleSeries<T1, T2>(SeriesChartType chartType, string title, string xlabel, string ylabel, IEnumerable<T1> x, IEnumerable<IEnumerable<T2>> yList,
            bool yAxisLogScale, int xAxisMax, string yTickFormat = "{0:N0}", int xAxisMin = 0, IEnumerable<string> seriesNames = null, 
            bool legend = false, bool xAxisLogScale = false, int markerSize = 8)
        {
            // Converts the integer axis limits to double and forwards the call.
            return CreateChartMultipleSeries<T1, T2>(chartType, title, xlabel, ylabel, x, yList, yAxisLogScale,
                                                     (double)xAxisMax, yTickFormat, (double)xAxisMin, seriesNames, legend, xAxisLogScale, markerSize);
        }

        public Chart CreateChartMultipleSeries<T1, T2>(SeriesChartType chartType, string title, string xlabel, string ylabel, IEnumerable<T1> x, IEnumerable<IEnumerable<T2>> yList,
            bool yAxisLogScale, double xAxisMax, string yTickFormat = "{0:N0}", double xAxisMin = 0, IEnumerable<string> seriesNames = null, 
            bool legend = false, bool xAxisLogScale = false, int markerSize = 8)
        {
            // Wraps the single x series in a list so it is shared by every y series; x ticks use
            // the default format.
            return CreateChartMultipleSeries<T1, T2>(chartType, title, xlabel, ylabel, new List<IEnumerable<T1>>() { x }, yList, yAxisLogScale,
                xAxisMax, yTickFormat, "{0:N0}", xAxisMin, seriesNames, legend, xAxisLogScale, markerSize);
        }

        /// <summary>
        /// Draws multiple sets of coordinates onto one chart with a custom x tick type.
        /// </summary>
        /// <param name="title">chart title</param>
        /// <param name="xlabel">x axis label</param>
        /// <param name="ylabel">y axis label</param>
        /// <param name="xList">List of equally sized lists of data for the x axis, the index of each xList should correspond to the index of it's corresponding yList, unless xList only contains one IEnumerable it will be used for all yLists
        /// so only one X axis. </param> 
        /// <param name="yList">List of equally sized lists of data for the y axis</param>
        /// <param name="yAxisLogScale">y axis is log if true else it is linear</param>
        /// <param name="xAxisMax">xAxis max, use <= 0 for autoscaling, if min = 0, max = data.count+0.99, else max = xAxisMax</param>
        /// <param name="yTickFormat">formatting for the ticks on the y axis</param>
        /// <param name="xTickFormat">formatting for the ticks on the x axis</param>
        /// <param name="xAxisMin">Manually set the start of the xaxis, used for autoscaling issues.</param>
        /// <param name="seriesNames">The string list representing the series names. This order should srictly correspond the order of the input yList.</param>
        /// <param name="legend">Legend of chart generated</param>
        /// <param name="xAxisLogScale">Make the x axis log transformed.</param>
        public Chart CreateChartMultipleSeries<T1, T2>(SeriesChartType chartType, string title, string xlabel, string ylabel, IEnumerable<IEnumerable<T1>> xList, IEnumerable<IEnumerable<T2>> yList,
            bool yAxisLogScale, double xAxisMax, string yTickFormat = "{0:N0}", string xTickFormat = "{0:N0}", double xAxisMin = 0, IEnumerable<string> seriesNames = null, bool legend = false, 
            bool xAxisLogScale = false, int markerSize = 8)
        {
            // A single x series is shared by all y series; otherwise there must be one x series
            // for each y series.
            if (xList.Count() != 1 && xList.Count() != yList.Count())
            {
                throw new Exception(String.Format("Error: CreateChartMultipleSeries xList count must be 1 or equal to yList count {0}, {1}", xList.Count(), yList.Count()));
            }

            for (int i = 0; i < yList.Count(); i++)
            {
                IEnumerable<T2> yListValue = yList.ElementAt(i);
                IEnumerable<T1> xListValue = xList.Count() == 1 ? xList.First() : xList.ElementAt(i);
                // Each x/y pair must have equal length and at least one point; an empty series
                // throws.
                if (xListValue.Count() != yListValue.Count() || xListValue.Count() == 0)
                {
                    throw new Exception(String.Format("Error: CreateChartMultipleSeries passed bad data series lengths {0}, {1}", xListValue.Count(), yListValue.Count()));
                }
            }
            // Series names are matched to y series by position, so the counts must be equal.
            if (seriesNames != null && seriesNames.Count() != yList.Count())
            {
                throw new Exception(String.Format("Error: CreateChartMultipleSeries passed bad data series and series names lengths {0}, {1}", yList.Count(), seriesNames.Count()));
            }

            Chart chart = new Chart()
            {
                AntiAliasing = AntiAliasingStyles.All,
                TextAntiAliasingQuality = TextAntiAliasingQuality.High,
                Width = ChartWidth,
                Height = ChartHeight,
                BorderWidth = 0,
                Palette = ChartColorPalette.BrightPastel
                
            };

            // chart title
            Title chartTitle = new Title(title, Docking.Top, new Font(ChartFontType, ChartFontSizeTitle, FontStyle.Bold), Color.FromArgb(26, 59, 105));
            
            chart.Titles.Add(chartTitle);

            // Create chart area
            ChartArea chartArea = new ChartArea();
            // A positive xAxisMax fixes the range to [xAxisMin, xAxisMax]; zero or negative
            // switches to the count-based range below and ignores xAxisMin.
            if (xAxisMax > 0)
            {
                // set the max x axis
                chartArea.AxisX.Minimum = xAxisMin;
                chartArea.AxisX.Maximum = xAxisMax;
            }
            else
            {
                // extends to [.5:count+.99] to support default behavior of width 1 histogram bars, center them on the y axis, and give a little extra room 
                chartArea.AxisX.Minimum = 0.5;
                // The autoscaled range uses the length of the first x series only, e.g. 10 points
                // give an axis from 0.5 to 10.99.
                chartArea.AxisX.Maximum = xList.First().Count() + 0.99;
            }

            chartArea.AxisX.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisY.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);

            // set x and y axis label
            chartArea.AxisX.Title = xlabel;
            chartArea.AxisY.Title = ylabel;
            chartArea.AxisX.LabelStyle.Format = xTickFormat;
            chartArea.AxisY.LabelStyle.Format = yTickFormat;
            chartArea.AxisX.IsLogarithmic = xAxisLogScale;
            chartArea.AxisY.IsLogarithmic = yAxisLogScale;

            // set the axis and grid line coloring
            chartArea.AxisX.MajorGrid.LineColor = Color.LightGray;
            chartArea.AxisY.MajorGrid.LineColor = Color.LightGray;

            chart.ChartAreas.Add(chartArea);

            // disable grid lines if autoscaling 
            chartArea.AxisX.MajorGrid.Enabled = xAxisMax > 0;

            // set point with, color, and type
            for (int i = 0; i < yList.Count(); i++)
            {
                // series to adds
                Series series = new Series();
                // set all series names
                string seriesName = seriesNames == null ? "series" + i.ToString(CultureInfo.InvariantCulture) : seriesNames.ElementAt(i);
                // Names are also used as indexer keys below, so duplicate names in seriesNames
                // would collide.
                series.Name = seriesName;
                series.ChartType = chartType;
                
                // Marker size and circle style are only applied to point charts.
                if(chartType.Equals(SeriesChartType.Point))
                {
                    series.MarkerSize = markerSize;
                    series.MarkerStyle = MarkerStyle.Circle;
                }

                // set default stuff
                if (yList.Count() == 1)
                {
                    // A single series gets a fixed semi-transparent blue; with several series the
                    // BrightPastel palette picks the colours.
                    series.Color = Color.FromArgb(150, 0, 114, 178);
                }

                // add the series, now you can use the serie`s indexer
                chart.Series.Add(series);

                IEnumerable<T1> xListValue = xList.Count() == 1 ? xList.First() : xList.ElementAt(i);
                // add data points to the serie
                // x-axis: [0.99]-[maximum value of the x vars], 
                chart.Series[seriesName].Points.DataBindXY(xListValue, new IEnumerable[] { yList.ElementAt(i) });
            }

            if (legend)
            {
                // The legend only appears on request; default series names are series0, series1
                // and so on.
                chart.Legends.Add("Legend");
                chart.Legends[0].Docking= Docking.Right;
                chart.Legends[0].Alignment = StringAlignment.Center;
            }

            return chart;
        }

        /// <summary>
        /// Draws a pair of coverage graphs that summarize the depth and coverage result tables.
        /// </summary>
        /// <param name="title">chart title</param>
        /// <param name="xlabel">x axis label</param>
        /// <param name="y1Label">primary y axis label</param>
        /// <param name="y2Label">secondary y axis label</param>
        /// <param name="x">data for the x axis</param>
        /// <param name="y1">data for the primary y axis</param>
        /// <param name="y2">data for the secondary y axis</param>
        public Chart CreateCoverageSummaryChart(string title, string xlabel, string y1Label, string y2Label, int[] x, double[] y1, double[] y2)
        {
            // Defaults
            Chart chart = new Chart()
            {
                AntiAliasing = AntiAliasingStyles.All,
                TextAntiAliasingQuality = TextAntiAliasingQuality.High,
                Width = ChartWidth,
                Height = ChartHeight,
                BorderWidth = 0,
                Palette = ChartColorPalette.BrightPastel
            };

            // Chart title
            Title chartTitle = new Title(title, Docking.Top, new Font(ChartFontType, ChartFontSizeTitle, FontStyle.Bold), Color.FromArgb(26, 59, 105));
            chart.Titles.Add(chartTitle);

            // Create chart area
            ChartArea chartArea = new ChartArea()
            {
                AxisX = { Minimum = 0.5, Maximum = x.Length + 0.99 },
                AxisY2 = { Maximum = 100 }
            };
            chartArea.AxisX.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisY.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisY2.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);

            chartArea.AxisX.Title = xlabel;
            chartArea.AxisY.Title = y1Label;
            chartArea.AxisY2.Title = y2Label;
            chartArea.AxisY.LabelStyle.Format = "{0:F0}x";
            chartArea.AxisY2.LabelStyle.Format = "{0:F0}%";

            chartArea.AxisX.MajorGrid.Enabled = false;
            chartArea.AxisY.MajorGrid.Enabled = false;
            chartArea.AxisY2.MajorGrid.Enabled = false;

            chartArea.AxisX.MajorGrid.LineColor = Color.LightGray;
            chartArea.AxisY.MajorGrid.LineColor = Color.LightGray;
            chartArea.AxisY2.MajorGrid.Enabled = false;
            chartArea.AxisY2.Enabled = AxisEnabled.True;

            chart.ChartAreas.Add(chartArea);

            // series to adds
            Series series1 = new Series();
            // Series names come from the axis labels, so y1Label and y2Label must differ.
            series1.Name = y1Label;
            series1.ChartType = SeriesChartType.Column;
            series1.Color = Color.FromArgb(150, 0, 114, 178);

            Series series2 = new Series();
            series2.Name = y2Label;
            series2.ChartType = SeriesChartType.Line;
            series2.BorderWidth = 3;
            series2.Color = Color.FromArgb(150, 230, 159, 0);

            // add the series, now you can use the serie`s indexer
            chart.Series.Add(series1);
            chart.Series.Add(series2);
            // Column depth uses the left axis and the percentage line uses the right axis.
            chart.Series[0].YAxisType = AxisType.Primary;
            chart.Series[1].YAxisType = AxisType.Secondary;

            // add data points to the serie
            // x-axis: [1]-[n]
            // y-axis: [avg x]
            chart.Series[0].Points.DataBindXY(x, new IEnumerable[] { y1 });
            chart.Series[1].Points.DataBindXY(x, new IEnumerable[] { y2 });

            // create legend
            chart.Legends.Add("Legend");
            chart.Legends[0].Docking = Docking.Bottom;
            chart.Legends[0].Alignment = StringAlignment.Center;

            return chart;
        }

        /// <summary>
        /// Draws an enrichment summary chart. The first two series are stacked columns on the aligned bases axis,
        /// the third is a line on the secondary axis.
        /// </summary>
        /// <param name="title">chart title</param>
        /// <param name="xlabel">x axis label</param>
        /// <param name="y1Label">first stacked series name</param>
        /// <param name="y2Label">second stacked series name</param>
        /// <param name="y3Label">secondary y axis label</param>
        /// <param name="x">data for the x axis</param>
        /// <param name="y1">data for the first stacked series</param>
        /// <param name="y2">data for the second stacked series</param>
        /// <param name="y3">data for the secondary y axis</param>
        public Chart CreateEnrichmentSummaryChart(string title, string xlabel, string y1Label, string y2Label, string y3Label, int[] x, long[] y1, long[] y2, double[] y3)
        {
            // Defaults
            Chart chart = new Chart()
            {
                AntiAliasing = AntiAliasingStyles.All,
                TextAntiAliasingQuality = TextAntiAliasingQuality.High,
                Width = ChartWidth,
                Height = ChartHeight,
                BorderWidth = 0,
                Palette = ChartColorPalette.BrightPastel
            };

            // Chart title
            Title chartTitle = new Title(title, Docking.Top, new Font(ChartFontType, ChartFontSizeTitle, FontStyle.Bold), Color.FromArgb(26, 59, 105));
            chart.Titles.Add(chartTitle);

            // Create chart area
            ChartArea chartArea = new ChartArea()
            {
                AxisX = { Minimum = 0.5, Maximum = x.Length + 0.99, TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular) },
                AxisY = { TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular) },
                AxisY2 = { TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular) }
            };
            
            chartArea.AxisX.Title = xlabel;
            chartArea.AxisY.Title = "Aligned Bases";
            chartArea.AxisY2.Title = y3Label;
            chartArea.AxisY.LabelStyle.Format = "{0:N0}";
            chartArea.AxisY2.LabelStyle.Format = "{0:F0}%";

            chartArea.AxisX.MajorGrid.Enabled = false;
            chartArea.AxisY.MajorGrid.Enabled = false;
            chartArea.AxisY2.MajorGrid.Enabled = false;

            chartArea.AxisX.MajorGrid.LineColor = Color.LightGray;
            chartArea.AxisY.MajorGrid.LineColor = Color.LightGray;
            chartArea.AxisY2.MajorGrid.Enabled = false;
            chartArea.AxisY2.Enabled = AxisEnabled.True;

            chart.ChartAreas.Add(chartArea);

            // series to adds
            Series series1 = new Series();
            // The three labels are used as series keys, so they must all differ.
            string series1Name = y1Label;
            series1.Name = series1Name;
            series1.ChartType = SeriesChartType.StackedColumn;
            series1.Color = Color.FromArgb(150, 0, 114, 178);

            Series series2 = new Series();
            string series2Name = y2Label;
            series2.Name = series2Name;
            series2.ChartType = SeriesChartType.StackedColumn;
            series2.Color = Color.FromArgb(150, 230, 159, 0);

            Series series3 = new Series();
            string series3Name = y3Label;
            series3.Name = series3Name;
            series3.ChartType = SeriesChartType.Line;
            series3.BorderWidth = 3;
            series3.Color = Color.FromArgb(150, 0, 0, 0);

            // add the series, now you can use the serie`s indexer
            chart.Series.Add(series1);
            chart.Series.Add(series2);
            chart.Series.Add(series3);
            chart.Series[0].YAxisType = AxisType.Primary;
            // The two stacked series share the primary axis; only the line goes to the secondary
            // axis.
            chart.Series[series3Name].YAxisType = AxisType.Secondary;

            // add data points to the serie
            // x-axis: [1]-[n]
            // y-axis: [avg x]
            chart.Series[series1Name].Points.DataBindXY(x, new IEnumerable[] { y1 });
            chart.Series[series2Name].Points.DataBindXY(x, new IEnumerable[] { y2 });
            chart.Series[series3Name].Points.DataBindXY(x, new IEnumerable[] { y3 });

            // create legend
            chart.Legends.Add("Legend");
            chart.Legends[0].Docking = Docking.Bottom;
            chart.Legends[0].Alignment = StringAlignment.Center;

            return chart;
        }

        /// <summary>
        /// Draws a coverage graph bases on sorted results and sizes data.
        /// </summary>
        /// <param name="coverageData">coverage and size data</param>
        public Chart CreateCoverageGraph(List<List<string>> coverageData, string title, string xlabel, string ylabel, bool yAxisLogScale)
        {
            // Null or empty input returns null instead of a chart, so callers must check the
            // result.
            if (coverageData == null || coverageData.Count == 0) return null;

            Chart chart = new Chart()
            {
                AntiAliasing = AntiAliasingStyles.All,
                TextAntiAliasingQuality = TextAntiAliasingQuality.High,
                Width = ChartWidth,
                Height = ChartHeight,
                BorderWidth = 0,
                Palette = ChartColorPalette.BrightPastel
            };

            // chart title
            Title chartTitle = new Title(title, Docking.Top, new Font(ChartFontType, ChartFontSizeTitle, FontStyle.Bold), Color.FromArgb(26, 59, 105));
            chart.Titles.Add(chartTitle);

            // create chart area
            ChartArea chartArea = new ChartArea()
            {
                AxisX = { Minimum = 1, Maximum = coverageData.Count }
            };
            chartArea.AxisY.MinorTickMark.Enabled = false;
            chartArea.AxisX.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisY.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisX.Title = xlabel;
            chartArea.AxisY.Title = ylabel;
            chartArea.AxisY.IsLogarithmic = yAxisLogScale;
            chartArea.AxisX.MajorGrid.Enabled = true;
            chartArea.AxisY.MajorGrid.Enabled = false;
            chartArea.AxisX.MajorGrid.LineColor = Color.Gray;

            // add the chromosome labels
            long start = 0;
            string currentChrom = "";
            // Rows are expected to be grouped by the text in column 0; each change of that value
            // closes one custom label range on the x axis.
            if (!String.IsNullOrEmpty(coverageData[0][0]))
            {
                currentChrom = coverageData[0][0];
            }
            for(int i = 0; i < coverageData.Count; i++)
            {
                if (!currentChrom.Equals(coverageData[i][0]))
                {
                    // The range runs from the start of the group to the index of the first row of
                    // the next group, and GridTickTypes.All draws a grid line at each boundary.
                    chartArea.AxisX.CustomLabels.Add(start, i, currentChrom).GridTicks = GridTickTypes.All;
                    start = i + 1;
                    currentChrom = coverageData[i][0];
                }
            }
            // The last group is never closed inside the loop, so it is labelled here up to the
            // final index.
            chartArea.AxisX.CustomLabels.Add(start, coverageData.Count - 1, coverageData[coverageData.Count - 1][0]).GridTicks = GridTickTypes.All;

            chart.ChartAreas.Add(chartArea);

            // series to adds
            Series series = new Series();
            series.Name = "Coverage";
            series.ChartType = SeriesChartType.FastPoint;
            series.MarkerSize = 2;
            series.MarkerStyle = MarkerStyle.Circle;
            series.Color = Color.FromArgb(60, 0, 114, 178);

            // add the series, now you can use the serie`s indexer
            chart.Series.Add(series);

            // create new trend series
            Series series2 = new Series();
            series2.Name = "series2";
            series2.ChartType = SeriesChartType.FastLine;
            series2.Color = Color.FromArgb(180, 230, 159, 0);
            chart.Series.Add(series2);

            // add data points to the serie
            // x-axis: [1]-[n]
            // y-axis: [avg x]
            int i2 = 0;
            double sum = 0;
            int trendPoints = 0;
            // Trend points average blocks of about Count/200 rows, so the trend line has at most
            // about 200 points; e.g. 1000 rows give splits 5, 450 rows give splits 2, and fewer
            // than 200 rows give 1.
            int splits = coverageData.Count / 200;
            if(splits < 1) { splits = 1; }
            foreach (List<string> i in coverageData)
            {
                // Column 4 is parsed as the depth, and 0.1 is added so zero depth can still be
                // drawn on a log y axis.
                chart.Series["Coverage"].Points.AddY(Double.Parse(i[4]) + 0.1);
                // The row that triggers a flush is not added to the sum, so each block spans
                // splits+1 rows while the average still divides by splits.
                if(trendPoints >= splits)
                {
                    // The point is plotted half a block back from the current index so it sits
                    // near the middle of the rows it averages; integer division makes splits / 2
                    // zero when splits is 1.
                    chart.Series["series2"].Points.AddXY(i2 - splits / 2, (sum / splits));
                    sum = 0;
                    trendPoints = 0;
                }
                else
                {
                    sum = sum + Double.Parse(i[4]) + 0.1;
                    trendPoints++;
                }
                i2++;
            }
            // A trailing partial block is only plotted if it holds more than half a block of rows,
            // and it is still divided by the full splits, which pulls that last value lower.
            if(trendPoints > splits / 2)
            {
                chart.Series["series2"].Points.AddXY(i2 - splits / 2, (sum / splits));
            }
            return chart;
        }

        /// <summary>
        /// Draws an amplicon coverage graph bases on sorted results and sizes data.
        /// </summary>
        /// <param name="coverageData">coverage and size data</param>
        public Chart CreateAmpliconCoverageGraph(List<List<string>> coverageData, string title, string xlabel, string ylabel, bool yAxisLogScale)
        {
            if (coverageData == null || coverageData.Count == 0) return null;

            Chart chart = new Chart()
            {
                AntiAliasing = AntiAliasingStyles.All,
                TextAntiAliasingQuality = TextAntiAliasingQuality.High,
                Width = ChartWidth,
                Height = ChartHeight,
                BorderWidth = 0,
                Palette = ChartColorPalette.BrightPastel
            };

            // chart title
            Title chartTitle = new Title(title, Docking.Top, new Font(ChartFontType, ChartFontSizeTitle, FontStyle.Bold), Color.FromArgb(26, 59, 105));
            chart.Titles.Add(chartTitle);

            // create chart area
            ChartArea chartArea = new ChartArea()
            {
                AxisX = { Minimum = 1, Maximum = coverageData.Count }
            };
            chartArea.AxisY.MinorTickMark.Enabled = false;
            chartArea.AxisX.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisY.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisX.Title = xlabel;
            chartArea.AxisY.Title = ylabel;
            chartArea.AxisY.IsLogarithmic = yAxisLogScale;
            chartArea.AxisX.MajorGrid.Enabled = true;
            chartArea.AxisY.MajorGrid.Enabled = false;
            chartArea.AxisX.MajorGrid.LineColor = Color.LightGray;
            // The x grid step grows with the row count: more than 100 rows give 50, 51 to 100 give
            // 20, otherwise 10.
            chartArea.AxisX.Interval = coverageData.Count > 100 ? 50 : coverageData.Count > 50 ? 20 : 10;
            // The offset of -1 together with the axis starting at 1 is meant to put grid lines on
            // multiples of the interval.
            chartArea.AxisX.IntervalOffset = -1;

            chart.ChartAreas.Add(chartArea);

            // series to adds
            Series series = new Series();
            series.Name = "Coverage";
            series.ChartType = SeriesChartType.FastPoint;
            series.MarkerSize = 3;
            series.MarkerStyle = MarkerStyle.Circle;
            series.Color = Color.FromArgb(180, 0, 114, 178);
            chart.Series.Add(series);

            Series series1 = new Series();
            series1.Name = "CoverageLow";
            series1.ChartType = SeriesChartType.FastPoint;
            series1.MarkerSize = 3;
            series1.MarkerStyle = MarkerStyle.Circle;
            series1.Color = Color.FromArgb(200, 213, 94, 0);
            chart.Series.Add(series1);

            // create new trend series
            Series series2 = new Series();
            series2.Name = "series3";
            series2.ChartType = SeriesChartType.FastLine;
            series2.Color = Color.FromArgb(210, 230, 159, 0);
            chart.Series.Add(series2);
            
            // create new trend series
            Series series3 = new Series();
            series3.Name = "series4";
            series3.ChartType = SeriesChartType.Line;
            series3.BorderWidth = 1;
            series3.BorderDashStyle = ChartDashStyle.Dash;
            series3.Color = Color.FromArgb(80, 213, 94, 0);
            chart.Series.Add(series3);
            
            // add data points to the serie
            // x-axis: [1]-[n]
            // y-axis: [avg x]
            int i2 = 1;
            double sum = 0;
            int trendPoints = 0;
            int splits = coverageData.Count / 200;
            if (splits < 1) { splits = 1; }

            double depthMean = 0;
            foreach (List<string> i in coverageData)
            {
                // Column 1 is parsed as the depth in this graph.
                depthMean += Double.Parse(i[1]);
            }
            depthMean = depthMean / coverageData.Count;
            // The mean is kept at least 0.1 so the cutoff line stays above zero on a log axis.
            if(depthMean < 0.1)
            {
                depthMean = 0.1;
            }
            // Rows at or below 20% of the mean depth go to the CoverageLow series; e.g. mean 50
            // gives cutoff 10.
            double depthCutoff = depthMean * 0.2;
            // The cutoff is drawn as a horizontal dashed line spanning the whole x range.
            chart.Series["series4"].Points.AddXY(1, depthCutoff);
            chart.Series["series4"].Points.AddXY(coverageData.Count, depthCutoff);

            double depth = 0;
            foreach (List<string> i in coverageData)
            {
                depth = Double.Parse(i[1]);
                // Depth below 0.1 is raised to 0.1 for plotting only; the low-or-normal split uses
                // the raw value.
                chart.Series[depth > depthCutoff ? "Coverage" : "CoverageLow"].Points.AddXY(i2, depth < 0.1 ? 0.1 : depth);

                if (trendPoints >= splits)
                {
                    // The extra -0.5 shifts the trend point between rows; the averaged value is
                    // also kept at least 0.1.
                    chart.Series["series3"].Points.AddXY(i2 - splits / 2 - 0.5, (sum / splits) < 0.1 ? 0.1 : sum / splits);
                    sum = 0;
                    trendPoints = 0;
                }
                else
                {
                    sum = sum + depth;
                    trendPoints++;
                }
                i2++;
            }
            // A partial last block is only drawn if it holds more than half a block, and it is
            // divided by the full splits.
            if (trendPoints > splits / 2)
            {
                chart.Series["series3"].Points.AddXY(i2 - splits / 2 - 0.5, (sum / splits) < 0.1 ? 0.1 : sum / splits);
            }

            return chart;
        }

        /// <summary>
        /// Creates a chart with a bar chart for the classifications.
        /// </summary>
        /// <param name="classificationData"></param>
        /// <returns></returns>
        public Chart CreateClassificationGraph(List<Tuple<string, double>> classificationData, string title, string xlabel, string ylabel, bool yAxisLogScale)
        {
            if (classificationData == null || classificationData.Count == 0)
            {
                return null;
            }

            // These min and max values are computed but the y axis below is fixed to 0..1.
            double max = double.MinValue;
            double min = double.MaxValue;
            foreach (Tuple<string, double> i in classificationData)
            {
                if (i.Item2 > max)
                {
                    max = i.Item2;
                }
                if (i.Item2 < min)
                {
                    min = i.Item2;
                }
            }

            Chart chart = new Chart
            {
                AntiAliasing = AntiAliasingStyles.All,
                TextAntiAliasingQuality = TextAntiAliasingQuality.High,
                Width = ChartWidth,
                Height = ChartHeight,
                BorderWidth = 0,
                Palette = ChartColorPalette.BrightPastel
            };

            // chart title
            Title chartTitle = new Title(title, Docking.Top, new Font(ChartFontType, ChartFontSizeTitle, FontStyle.Bold), Color.FromArgb(26, 59, 105));
            chart.Titles.Add(chartTitle);

            // create chart area
            ChartArea chartArea = new ChartArea();
            chartArea.AxisX.LabelStyle.Format = "{0}";
            chartArea.AxisX.Interval = 1;
            chartArea.AxisX.Minimum = 0.5;
            // With the range [0.5, Count+0.5], each column i+1 sits in the middle of its own label
            // range.
            chartArea.AxisX.Maximum = (double)classificationData.Count + 0.50;
            chartArea.AxisY.Minimum = (double)0.0;
            // The y axis is fixed at 0 to 1 and shown as percentages, so values are expected as
            // fractions.
            chartArea.AxisY.Maximum = (double)1;
            chartArea.AxisY.MinorTickMark.Enabled = false;
            chartArea.AxisX.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisY.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisX.Title = xlabel;
            chartArea.AxisY.Title = ylabel;
            chartArea.AxisY.IsLogarithmic = yAxisLogScale;
            chartArea.AxisX.MajorGrid.Enabled = false;
            chartArea.AxisY.MajorGrid.Enabled = true;
            chartArea.AxisY.MajorGrid.LineColor = Color.LightGray;
            chartArea.AxisY.LabelStyle.Format = "P0";

            for (int i = 0; i < classificationData.Count; i++)
            {
                // Each label covers one unit centred on the column position of item i, which is
                // i+1.
                chartArea.AxisX.CustomLabels.Add(i + 0.5, i + 1.5, classificationData[i].Item1).GridTicks = GridTickTypes.All;
            }
            chart.ChartAreas.Add(chartArea);

            // series to adds
            Series series = new Series();
            series.Name = "Classifications";
            series.ChartType = SeriesChartType.Column;
            series.Color = Color.FromArgb(100, 70, 130, 180);

            // add the series, now you can use the serie`s indexer
            chart.Series.Add(series);

            // add data points to the serie
            for (int i = 0; i < classificationData.Count; i++)
            {
                // AddY numbers points 1, 2, 3 and so on, matching the label ranges above.
                chart.Series["Classifications"].Points.AddY(classificationData[i].Item2);
            }
            return chart;
        }

        /// <summary>
        /// Creates a pie chart for the classifications.
        /// </summary>
        /// <param name="pieData"></param>
        /// <param name="title"></param>
        /// <param name="format"></param>
        /// <param name="pieLabelStyle"> Pie label style </param>
        /// <param name="legend"> Legend of chart generated </param>
        /// <returns></returns>
        public Chart CreatePieChart(List<Tuple<string, double>> pieData, string title, string format = "{0}\n{1:P2}", string pieLabelStyle = "Outside", bool legend = false)
        {
            if (pieData == null || pieData.Count == 0)
            {
                return null;
            }

            // Defaults
            Chart chart = new Chart()
            {
                AntiAliasing = AntiAliasingStyles.All,
                TextAntiAliasingQuality = TextAntiAliasingQuality.High,
                Width = ChartWidth,
                Height = ChartHeight,
                BorderWidth = 0,
                Palette = ChartColorPalette.BrightPastel
            };

            // chart title
            Title title1 = new Title(title, Docking.Top, new Font(ChartFontType, ChartFontSizeTitle, FontStyle.Bold), Color.FromArgb(26, 59, 105));
            chart.Titles.Add(title1);

            // create chart area
            ChartArea chartArea = new ChartArea();
            chartArea.AxisY.LabelStyle.Format = "P0";
            chartArea.Area3DStyle.Enable3D = false;
            chartArea.Area3DStyle.Inclination = 10;
            chart.ChartAreas.Add(chartArea);

            // series to adds
            Series series = new Series();
            series.Name = "Classifications";
            series.ChartType = SeriesChartType.Pie;
            // pieLabelStyle is inserted into the custom properties string as given.
            series.CustomProperties = String.Format("PieLabelStyle={0}, PieLineColor=Black, MinimumRelativePieSize=50", pieLabelStyle);
            series.Font = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);

            // add the series, now you can use the serie`s indexer
            chart.Series.Add(series);

            // add data points to the serie
            for (int i = 0; i < pieData.Count; i++)
            {
                chart.Series["Classifications"].Points.AddY(pieData[i].Item2);
                // The format receives the name as {0} and the value as {1}; the default {1:P2}
                // expects values as fractions, e.g. 0.25 shows as 25.00%.
                chart.Series["Classifications"].Points[i].Label = String.Format(format, pieData[i].Item1, pieData[i].Item2);
            }

            // create legend
            if (legend)
            {
                chart.Legends.Add("Legend");
                chart.Legends[0].Docking = Docking.Right;
                chart.Legends[0].Alignment = StringAlignment.Center;
            }
            return chart;
        }

        /// <summary>
        /// Creates a chart with a bubble chart for the classifications.
        /// </summary>
        /// <param name="classificationData"></param>
        /// <param name="title"></param>
        /// <param name="xlabel"></param>
        /// <param name="ylabel"></param>
        /// <returns></returns>
        public Chart CreateBubbleChart(string[] sampleIDs, List<Tuple<string, double[]>> classificationData, string title, string xlabel, string ylabel)
        {
            if (classificationData == null || classificationData.Count == 0)
            {
                return null;
            }

            // Defaults
            Chart chart = new Chart()
            {
                AntiAliasing = AntiAliasingStyles.All,
                TextAntiAliasingQuality = TextAntiAliasingQuality.High,
                Width = ChartWidth,
                Height = ChartHeight,
                BorderWidth = 0,
                Palette = ChartColorPalette.BrightPastel
            };

            // chart title
            Title chartTitle = new Title(title, Docking.Top, new Font(ChartFontType, ChartFontSizeTitle, FontStyle.Bold), Color.FromArgb(26, 59, 105));
            chart.Titles.Add(chartTitle);

            // create chart area
            ChartArea chartArea = new ChartArea();
            chartArea.AxisX.LabelStyle.Format = "{0}";
            chartArea.AxisX.Interval = 1;
            // The x range is widened by one unit below the first sample index so the first column
            // of bubbles is not clipped.
            chartArea.AxisX.Minimum = (double)-1.0;
            chartArea.AxisX.Maximum = (double)sampleIDs.Length;
            // The y range from -0.5 to Count leaves room for bubbles on rows 0 to Count-1.
            chartArea.AxisY.Minimum = (double)-0.5;
            chartArea.AxisY.Maximum = (double)classificationData.Count;
            chartArea.AxisY.MinorTickMark.Enabled = false;
            chartArea.AxisY.MajorTickMark.Enabled = false;
            chartArea.AxisX.MajorTickMark.Enabled = false;
            chartArea.AxisX.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisY.TitleFont = new Font(ChartFontType, ChartFontSizeAxis, FontStyle.Regular);
            chartArea.AxisX.Title = xlabel;
            chartArea.AxisY.IsLogarithmic = false;
            chartArea.AxisX.MajorGrid.Enabled = false;
            chartArea.AxisY.MajorGrid.Enabled = false;
            chartArea.AxisY.MajorGrid.LineColor = Color.LightGray;

            for (int i = 0; i < classificationData.Count; i++)
            {
                // Each classification label is centred on its row index i.
                chartArea.AxisY.CustomLabels.Add(i - 0.5, i + 0.5, classificationData[i].Item1);
            }

            for (int j = 0; j < sampleIDs.Length; j++)
            {
                // Each sample label is centred on its column index j.
                chartArea.AxisX.CustomLabels.Add(j - 0.5, j + 0.5, sampleIDs[j]);
            }

            // add chart area
            chart.ChartAreas.Add(chartArea);

            // series to adds
            Series series = new Series();
            series.Name = "Classifications";
            series.MarkerStyle = MarkerStyle.Circle;
            series.ChartType = SeriesChartType.Bubble;
            // Bubble sizes are scaled between these limits relative to the largest value in the
            // series.
            series.CustomProperties = "BubbleMaxSize=8, BubbleMinSize=1";
            series.Color = Color.FromArgb(100, 70, 130, 180);

            // add the series, now you can use the serie`s indexer
            chart.Series.Add(series);

            // add data points to the serie
            for (int i = 0; i < classificationData.Count; i++)
            {
                for (int j = 0; j < sampleIDs.Length; j++)
                {
                    // Each bubble sits at sample j and classification i, with its size taken from
                    // Item2[j], so every Item2 array must hold at least sampleIDs.Length values.
                    chart.Series["Classifications"].Points.AddXY(j, new object[] { i, classificationData[i].Item2[j] });
                }
            }
            return chart;
        }
    }
}
