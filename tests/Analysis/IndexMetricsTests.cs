/*
 * The test writes a minimal run folder with a sample sheet, RunInfo.xml and demultiplex files for
 * two tiles. A worker subclass then logs demultiplexing counts into the InterOp folder, and the
 * test reads the index metrics back with the InterOp reader. RunJob and Sheet are set on the
 * worker before the logging call.
 */
using System.IO;
using System.Linq;
using InterOp.IO.Read;
using InterOp.IO.Read.Source;
using Isis.Shared;
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.Analysis
{
    public class IndexMetricsTests
    {
        /// <summary>
        /// Gives the test the worker's step that logs demultiplexing counts to the run's InterOp files.
        /// </summary>
        private class DemuxStatsWorker : AnalysisWorker
        {
            public void LogDemuxStats(string runFolder, params string[] tileKeys)
            {
                // The tile keys are added to TileKeys before logging, together with the
                // RunInfo.xml loaded from the run folder.
                TileKeys.UnionWith(tileKeys);
                LogDemuxStatsToInterops(0, runFolder, RunInfo.Load(Path.Combine(runFolder, "RunInfo.xml")));
            }
        }

        [Fact]
        public void DemultiplexedClusterCountsPerSampleGoToIndexMetricsAndReadBack()
        {
            var run = Path.Combine(Path.GetTempPath(), "interop-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(run, "InterOp"));
            Directory.CreateDirectory(Path.Combine(run, "Data", "Intensities", "BaseCalls", "L001"));
            // Both samples share index2 TTGGCC. In the demultiplex files they appear as sample
            // numbers 1 and 2 in sheet row order, as the per-sample totals below confirm.
            File.WriteAllText(Path.Combine(run, "SampleSheet.csv"),
                "[Header]\nWorkflow,Amplicon - DS\n[Data]\nSample_ID,Sample_Name,Sample_Project,index,index2\n" +
                "S1-A,S1,ProjA,ACGTAC,TTGGCC\nS2-A,S2,ProjA,CATGCA,TTGGCC\n");
            var read = "<Read NumCycles=\"151\" IsIndexedRead=\"N\"/>";
            var index = "<Read NumCycles=\"6\" IsIndexedRead=\"Y\"/>";
            // Reads of 151, 6, 6 and 151 cycles; every metric is expected on read 3.
            File.WriteAllText(Path.Combine(run, "RunInfo.xml"),
                "<RunInfo><Run Id=\"R1\"><Flowcell>FC1</Flowcell><Reads>" + read + index + index + read + "</Reads><FlowcellLayout LaneCount=\"1\"/></Run></RunInfo>");
            // Sample numbers of each cluster (0 = undetermined) on two tiles.
            FileHelper.SaveDemultiplexFile(new ushort[] { 1, 1, 2, 0, 1 }, IsisFilePaths.DemuxFilePath(run, 1, 1101, 1));
            // Tile 1101 has three clusters for sample 1, one for sample 2 and one undetermined;
            // tile 1102 has two for sample 2 and one for sample 1. That gives S1-A 4 and S2-A 3,
            // and the undetermined cluster counts for neither.
            FileHelper.SaveDemultiplexFile(new ushort[] { 2, 2, 1 }, IsisFilePaths.DemuxFilePath(run, 1, 1102, 1));

            var worker = new DemuxStatsWorker
            {
                RunJob = new AnalysisJobInfo(run, "1.0", null),
                Sheet = SampleSheet.LoadSampleSheetWithRename(Path.Combine(run, "SampleSheet.csv"), true)
            };
            worker.LogDemuxStats(run, "0 1 1101", "0 1 1102");

            var metrics = InterOpStreamReader.LoadRunData(new FileSystemSource(run)).IndexMetricData.AllMetrics;
            Assert.All(metrics, m => Assert.Equal(3, m.Read));
            // Index names join index and index2 with a hyphen.
            Assert.Equal(new[] { "ACGTAC-TTGGCC", "CATGCA-TTGGCC" }, metrics.Select(m => m.Index.IndexName).Distinct().OrderBy(n => n));
            var clusters = metrics.GroupBy(m => m.Index.SampleId).ToDictionary(g => g.Key, g => g.Sum(m => m.Index.Count));
            Assert.Equal(4L, clusters["S1-A"]);
            Assert.Equal(3L, clusters["S2-A"]);
            Assert.Equal("ProjA", metrics[0].Index.Project);
        }
    }
}
