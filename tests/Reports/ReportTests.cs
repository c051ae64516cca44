using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI.DataVisualization.Charting;
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.Reports
{
    public class ReportTests
    {
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "report-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs a poppler tool and returns what it prints.</summary>
        private static string Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + " " + arguments);
                return output;
            }
        }

        [Fact]
        public void ReportOfSampleStatisticsRendersItsTablesAndChart()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "SampleSheet.csv"), "[Header]\nWorkflow,Amplicon - DS\n[Data]\nSample_ID,Sample_Name\nS1,Tumour\nS2,Normal\n");
            var sheet = SampleSheet.LoadSampleSheetWithRename(Path.Combine(folder, "SampleSheet.csv"), true);
            var errors = new List<string>();
            var report = new WorkflowReportGenerator(new AnalysisInfo(folder, folder), sheet, Console.WriteLine, errors.Add, true);
            report.AddTitle("Amplicon Sequencing Report");
            report.AddSubTitle("Sample: Tumour");
            report.AddWorkflow("AmpliconDS");
            report.AddSectionTitle("Amplicon Summary");
            report.AddTable(new[] { "Sample", "Total PF Reads", "Percent Q30" },
                new List<string[]> { new[] { "Tumour", "1,234,567", "93.4%" }, new[] { "Normal", "987,654", "91.2%" } });
            report.AddAggregateSection("Coverage Summary", "Mean Coverage by Sample", "Mean Coverage", new[] { 1, 2 }, new[] { 512, 230 });
            // GDI+ draws the chart and reads the images and fonts: one drawing at a time (see SimplePlot).
            lock (SimplePlot.PlotLock)
            {
                report.Generate(Path.Combine(folder, "Tumour_S1.report"));
            }

            string pdf = Path.Combine(folder, "Tumour_S1.report.pdf");
            string text = Run("pdftotext", "-layout \"" + pdf + "\" -");
            Assert.Contains("Amplicon Sequencing Report", text);
            Assert.Contains("Workflow: AmpliconDS", text);
            Assert.Matches(@"Tumour\s+1,234,567\s+93\.4%", text);
            Assert.Matches(@"Normal\s+987,654\s+91\.2%", text);
            Run("pdftoppm", "-png -r 50 \"" + pdf + "\" \"" + Path.Combine(folder, "page") + "\"");
            Assert.Equal(2, Directory.GetFiles(folder, "page*.png").Length);
            // The chart lands on the page below the table: its columns are drawn in the series colour.
            lock (SimplePlot.PlotLock)
            using (var page = new Bitmap(Directory.GetFiles(folder, "page*2.png")[0]))
            {
                int blue = 0;
                for (int x = 0; x < page.Width; x++)
                for (int y = page.Height / 4; y < page.Height * 3 / 4; y++)
                {
                    Color c = page.GetPixel(x, y);
                    if (c.B > c.R + 80 && c.B > 150) blue++;
                }
                Assert.True(blue > 1000, "chart columns: " + blue);
            }

            string html = File.ReadAllText(Path.Combine(folder, "Tumour_S1.report.html"));
            Assert.Contains("<td>Tumour</td><td>1,234,567</td><td>93.4%</td>", html);
            Assert.Contains("alt=\"Mean Coverage by Sample\"", html);
            Assert.Empty(errors);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TableLongerThanAPageGoesOnUnderItsHeaderOnTheNextPages()
        {
            string folder = NewFolder();
            var report = new WorkflowReportGenerator();
            report.AddTitle("Amplicon Sequencing Report");
            report.AddSectionTitle("Coverage by Amplicon");
            report.AddTable(new[] { "Amplicon", "Mean Coverage" }, Enumerable.Range(1, 90).Select(i => new[] { "Amplicon_" + i, (10 * i).ToString() }).ToList());
            lock (SimplePlot.PlotLock)
            {
                report.Generate(Path.Combine(folder, "report"));
            }

            var pages = Run("pdftotext", "-layout \"" + Path.Combine(folder, "report.pdf") + "\" -").Split('\f').Skip(1).Where(p => p.Trim().Length > 0).ToList();
            Assert.True(pages.Count >= 3, pages.Count + " pages");
            Assert.All(pages, p => Assert.Matches(@"Amplicon\s+Mean Coverage", p));
            var rows = pages.SelectMany(p => Regex.Matches(p, @"Amplicon_(\d+)\s+(\d+)").Cast<Match>()).ToList();
            Assert.Equal(Enumerable.Range(1, 90), rows.Select(m => int.Parse(m.Groups[1].Value)));
            Assert.All(rows, m => Assert.Equal(10 * int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AmpliconCoverageChartDrawsEachAmpliconWhereItsCoverageIs()
        {
            // 30 amplicons around 400x; amplicons 11 and 12 fall under the low-coverage cutoff.
            var coverage = Enumerable.Range(1, 30).Select(i => new List<string> { "Amplicon" + i, (i == 11 || i == 12 ? 30 : 400 + 10 * (i % 7)).ToString() }).ToList();
            var chart = new ReportCharts().CreateAmpliconCoverageGraph(coverage, "Coverage by Amplicon Region", "Amplicon Regions", "Coverage", true);
            var stream = new MemoryStream();
            var normal = new List<Point>();
            var low = new List<Point>();
            lock (SimplePlot.PlotLock)
            {
                chart.SaveImage(stream, ChartImageFormat.Png);
                using (var bitmap = new Bitmap(stream))
                {
                    Assert.Equal(new Size(800, 340), bitmap.Size);
                    for (int x = 0; x < bitmap.Width; x++)
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        Color c = bitmap.GetPixel(x, y);
                        // The series colours over white: blue (180, 0, 114, 178) and red (200, 213, 94, 0).
                        if (Math.Abs(c.R - 75) < 25 && Math.Abs(c.G - 155) < 25 && Math.Abs(c.B - 201) < 25) normal.Add(new Point(x, y));
                        if (Math.Abs(c.R - 222) < 20 && Math.Abs(c.G - 129) < 20 && Math.Abs(c.B - 55) < 20) low.Add(new Point(x, y));
                    }
                }
            }
            Assert.NotEmpty(normal);
            Assert.NotEmpty(low);
            // The low points sit between amplicon 1 (left) and 30 (right), where 11 and 12 are, and below the others.
            int left = normal.Min(p => p.X), right = normal.Max(p => p.X);
            double lowAt = (low.Average(p => p.X) - left) / (right - left);
            Assert.InRange(lowAt, (11.5 - 1) / 29 - 0.01, (11.5 - 1) / 29 + 0.01);
            Assert.True(low.Min(p => p.Y) > normal.Max(p => p.Y) + 50, "low points lie below the others");
        }
    }
}
