/*
 * Runs the whole amplicon analysis through the launcher's AnalyzeRun on a temporary copy of the
 * test run folder, then checks what it produced. CopyRunFolder mirrors the data folder into a
 * randomly named temp folder, so a test can delete files without touching the originals. Analyze
 * passes the genome folder in the config and names the log and error files, which land in the run
 * folder. One test checks the single variant call, the read counts and the reports. The other
 * removes a manifest and expects -1 and the worker's message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Launch = Ralnedex.AnalysisLauncher.AnalysisLauncher;

namespace SecondaryAnalysis.Tests.Workflow
{
    /// <summary>
    /// Runs the amplicon workflow the way AnalysisLauncher.exe does, on a copy of tests/data/AmpliconRun:
    /// a tile of base calls for the sample Tumour on probe pools A and B over two amplicons of the
    /// genome tests/data/Genomes/Tiny, 40% of its AmpA reads carrying chr1:50 A>G.
    /// </summary>
    public class AmpliconWorkflowTests
    {
        /// <summary>
        /// Both folders are resolved from the test binaries' base directory, one and two levels up.
        /// </summary>
        private static readonly string Data = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "data"));
        private static readonly string LauncherFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "out"));

        private static string CopyRunFolder()
        {
            var run = Path.Combine(Path.GetTempPath(), "AmpliconRun-" + Path.GetRandomFileName());
            foreach (var file in Directory.GetFiles(Path.Combine(Data, "AmpliconRun"), "*", SearchOption.AllDirectories))
            {
                // Cutting the source root off leaves the relative path with its leading separator,
                // so appending it to run rebuilds the tree.
                var copy = run + file.Substring(Path.Combine(Data, "AmpliconRun").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return run;
        }

        private static int Analyze(string run)
        {
            var config = new Dictionary<string, string> { { "GenomePath", Path.Combine(Data, "Genomes") } };
            // The tests treat 0 as success and -1 as a failed run.
            return Launch.AnalyzeRun(run, null, LauncherFolder, "amplicon-ds", -1, -1, config, "AnalysisLog.txt", "AnalysisError.txt");
        }

        [Fact]
        public void LauncherRunsTheAmpliconWorkflowFromBaseCallsToAnnotatedCallsAndReports()
        {
            var run = CopyRunFolder();
            // On failure the assertion message shows the run's error file.
            Assert.True(Analyze(run) == 0, File.ReadAllText(Path.Combine(run, "AnalysisError.txt")));

            var alignment = Path.Combine(run, "Data", "Intensities", "BaseCalls", "Alignment");
            var calls = File.ReadLines(Path.Combine(alignment, "Tumour.vcf")).Where(l => !l.StartsWith("#")).Select(l => l.Split('\t')).ToList();
            // Exactly one non-header record must remain.
            var snv = Assert.Single(calls);
            Assert.Equal(new[] { "chr1", "50", "rs1000050", "A", "G" }, snv.Take(5));
            Assert.Equal("PASS", snv[6]);
            Assert.Contains("TI=NM_000001;GI=TINY1", snv[7]);
            // FORMAT keys are paired with sample values by position, so GT maps to 0/1.
            var sample = snv[8].Split(':').Zip(snv[9].Split(':'), (key, value) => new { key, value }).ToDictionary(f => f.key, f => f.value);
            Assert.Equal("0/1", sample["GT"]);
            // 0.38 to 0.42 brackets the 40% of AmpA reads carrying the variant; the invariant
            // culture keeps the decimal point independent of locale.
            Assert.InRange(double.Parse(sample["VF"], System.Globalization.CultureInfo.InvariantCulture), 0.38, 0.42);

            // 7978 is the sum of the two following counts, 3992 and 3986.
            Assert.Contains("Total PF reads,7978,3992,3986", File.ReadAllLines(Path.Combine(alignment, "Tumour.summary.csv")));
            foreach (var output in new[] { "Tumour_S1.bam", "Tumour_S2.bam", "Tumour.genome.vcf", "Tumour.coverage.csv", "Tumour.report.html", "aggregate.summary.csv", "Summary.htm", "CompletedJobInfo.xml" })
                Assert.True(File.Exists(Path.Combine(alignment, output)), output);
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(alignment, "Tumour.report.pdf")));
            Assert.Contains("SomaticVariantCaller (Variant Caller)</td><td>1.0.0.0<", File.ReadAllText(Path.Combine(alignment, "Tumour.report.html")));
            Assert.True(File.Exists(Path.Combine(run, "InterOp", "IndexMetricsOut.bin")));
        }

        [Fact]
        public void ARunWhoseSampleSheetNamesAMissingManifestStopsWithTheWorkersError()
        {
            var run = CopyRunFolder();
            // The sample sheet still names this pool B manifest.
            File.Delete(Path.Combine(run, "TinyPoolB.txt"));

            Assert.Equal(-1, Analyze(run));
            Assert.Contains(string.Format("Manifest file {0} not found", Path.Combine(run, "TinyPoolB.txt")),
                File.ReadAllText(Path.Combine(run, "AnalysisError.txt")));
        }
    }
}
