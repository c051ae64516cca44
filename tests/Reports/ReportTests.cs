/*
 * Builds reports with WorkflowReportGenerator in a fresh temp folder, has Generate write the PDF
 * and HTML, and then checks that output. The PDF is checked by running poppler's pdftotext and
 * pdftoppm as child processes. Each test holds SimplePlot.PlotLock around Generate and deletes its
 * folder once every assertion has passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.Reports
{
    public class ReportTests
    {
        /// <summary>
        /// A random file name makes each folder unique, so tests never read one another's files.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "report-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Runs a poppler tool and returns what it prints.</summary>
        private static string Run(string program, string arguments)
        {
            // Standard output is redirected so it can be read back. It is read to the end before
            // WaitForExit so the child cannot block on a full pipe.
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The assertion message names the command, so a failing tool call shows exactly
                // what was run.
                Assert.True(process.ExitCode == 0, program + " " + arguments);
                return output;
            }
        }

        [Fact]
        public void ReportOfSampleStatisticsRendersItsTablesAndChart()
        {
            string folder = NewFolder();
            // The sheet has two samples, S1 named Tumour and S2 named Normal, with newline-only
            // line endings.
            File.WriteAllText(Path.Combine(folder, "SampleSheet.csv"), "[Header]\nWorkflow,Amplicon - DS\n[Data]\nSample_ID,Sample_Name\nS1,Tumour\nS2,Normal\n");
            var sheet = SampleSheet.LoadSampleSheetWithRename(Path.Combine(folder, "SampleSheet.csv"), true);
            var errors = new List<string>();
            // Every error the generator reports goes into errors through this callback, and the
            // test expects that list to stay empty.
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

            // Generate adds ".pdf" and ".html" to the base path it was given, which is how both
            // files are found here.
            string pdf = Path.Combine(folder, "Tumour_S1.report.pdf");
            // "-layout" keeps table columns lined up so the row patterns can match cells separated
            // by spaces. "-" sends the text to standard output.
            string text = Run("pdftotext", "-layout \"" + pdf + "\" -");
            Assert.Contains("Amplicon Sequencing Report", text);
            Assert.Contains("Workflow: AmpliconDS", text);
            Assert.Matches(@"Tumour\s+1,234,567\s+93\.4%", text);
            Assert.Matches(@"Normal\s+987,654\s+91\.2%", text);
            // Every page is drawn at 50 dpi as a page-numbered PNG, and the report must come out
            // as exactly two pages.
            Run("pdftoppm", "-png -r 50 \"" + pdf + "\" \"" + Path.Combine(folder, "page") + "\"");
            Assert.Equal(2, Directory.GetFiles(folder, "page*.png").Length);

            string html = File.ReadAllText(Path.Combine(folder, "Tumour_S1.report.html"));
            Assert.Contains("<td>Tumour</td><td>1,234,567</td><td>93.4%</td>", html);
            Assert.Contains("alt=\"Mean Coverage by Sample\"", html);
            Assert.Empty(errors);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AnalysisDetailsWithoutAWorkflowStillListTheSoftware()
        {
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "SampleSheet.csv"), "[Header]\nWorkflow,Amplicon - DS\n[Data]\nSample_ID,Sample_Name\nS1,Tumour\n");
            var errors = new List<string>();
            var report = new WorkflowReportGenerator(new AnalysisInfo(folder, folder), SampleSheet.LoadSampleSheetWithRename(Path.Combine(folder, "SampleSheet.csv"), true), Console.WriteLine, errors.Add, true);
            // The section is given no workflow (null and 0), yet it must still print the Software
            // and Version header.
            report.AddAnalysisDetailsSection(new WorkflowSummaryMetrics(), null, 0);
            lock (SimplePlot.PlotLock)
            {
                report.Generate(Path.Combine(folder, "report"));
            }

            Assert.Matches(@"Software\s+Version", Run("pdftotext", "-layout \"" + Path.Combine(folder, "report.pdf") + "\" -"));
            Assert.Empty(errors);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TableLongerThanAPageGoesOnUnderItsHeaderOnTheNextPages()
        {
            string folder = NewFolder();
            // The parameterless constructor is used, with no sample sheet and no callbacks.
            var report = new WorkflowReportGenerator();
            report.AddTitle("Amplicon Sequencing Report");
            report.AddSectionTitle("Coverage by Amplicon");
            // There are 90 rows, and row i holds "Amplicon_i" and 10·i, so Amplicon_7 shows 70.
            report.AddTable(new[] { "Amplicon", "Mean Coverage" }, Enumerable.Range(1, 90).Select(i => new[] { "Amplicon_" + i, (10 * i).ToString() }).ToList());
            lock (SimplePlot.PlotLock)
            {
                report.Generate(Path.Combine(folder, "report"));
            }

            // pdftotext ends each page with a form feed. Skip(1) drops the first page's text, and
            // the Where drops the empty piece after the last form feed. At least three pages must
            // remain, each repeating the column header.
            var pages = Run("pdftotext", "-layout \"" + Path.Combine(folder, "report.pdf") + "\" -").Split('\f').Skip(1).Where(p => p.Trim().Length > 0).ToList();
            Assert.True(pages.Count >= 3, pages.Count + " pages");
            Assert.All(pages, p => Assert.Matches(@"Amplicon\s+Mean Coverage", p));
            var rows = pages.SelectMany(p => Regex.Matches(p, @"Amplicon_(\d+)\s+(\d+)").Cast<Match>()).ToList();
            // The rows found on those pages must read 1 to 90 in order, so none is missing,
            // repeated or left on the skipped first page.
            Assert.Equal(Enumerable.Range(1, 90), rows.Select(m => int.Parse(m.Groups[1].Value)));
            // Each row's second number must be ten times its first, so a row split across two
            // pages would show up here.
            Assert.All(rows, m => Assert.Equal(10 * int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)));
            Directory.Delete(folder, true);
        }
    }
}
