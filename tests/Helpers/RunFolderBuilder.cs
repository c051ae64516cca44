/*
 * Lays out a one-tile run folder on disk for tests. Write builds RunInfo.xml's read list from
 * readCycles and indexReads, then writes one .bcl per cycle across all reads, taking each
 * cluster's character for that cycle. It then writes the .filter and .locs files, whose cluster
 * counts also come from clusters.Count. Each cluster string needs at least readCycles.Sum()
 * characters, and passingFilter is written in the same order as clusters.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SecondaryAnalysis.Tests.Helpers
{
    /// <summary>
    /// Writes what an instrument leaves in a run folder for one tile (lane 1, tile 1101): RunInfo.xml,
    /// a .bcl per cycle, the .filter and the .locs. Each cluster is given as the bases of all its
    /// cycles in run order (reads and index reads one after the other), with quality 30.
    /// </summary>
    public static class RunFolderBuilder
    {
        /// <summary>
        /// indexReads must be at least as long as readCycles, and passingFilter should hold one
        /// flag per cluster, because the .filter header count is taken from clusters rather than
        /// from passingFilter.
        /// </summary>
        public static void Write(string runFolder, int[] readCycles, bool[] indexReads, IList<string> clusters, IList<bool> passingFilter)
        {
            var reads = new StringBuilder();
            for (var r = 0; r < readCycles.Length; r++)
                reads.AppendFormat("<Read Number=\"{0}\" NumCycles=\"{1}\" IsIndexedRead=\"{2}\"/>", r + 1, readCycles[r], indexReads[r] ? "Y" : "N");
            Directory.CreateDirectory(runFolder);
            File.WriteAllText(Path.Combine(runFolder, "RunInfo.xml"),
                "<?xml version=\"1.0\"?>\n<RunInfo Version=\"2\"><Run Id=\"141212_M00001_0007_000000000-A1B2C\" Number=\"7\"><Flowcell>000000000-A1B2C</Flowcell>" +
                "<Instrument>M00001</Instrument><Date>141212</Date><Reads>" + reads +
                "</Reads><FlowcellLayout LaneCount=\"1\" SurfaceCount=\"1\" SwathCount=\"1\" TileCount=\"1\"/></Run></RunInfo>\n");

            var lane = Path.Combine(runFolder, "Data", "Intensities", "BaseCalls", "L001");
            // Cycles are numbered from 1 across all reads in turn. With readCycles {151, 8, 151}
            // the folders run from C1.1 to C310.1, and cycle 152 takes each cluster's 152nd
            // character, the first index base.
            for (var cycle = 1; cycle <= readCycles.Sum(); cycle++)
            {
                var folder = Path.Combine(lane, "C" + cycle + ".1");
                Directory.CreateDirectory(folder);
                using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "s_1_1101.bcl"))))
                {
                    writer.Write((uint)clusters.Count);
                    foreach (var cluster in clusters)
                    {
                        var code = "ACGT".IndexOf(cluster[cycle - 1]);
                        // Shift binds tighter than |, so the base code (A=0, C=1, G=2, T=3) sits
                        // in the low two bits and 30 << 2 = 120 fills the upper six: T is written
                        // as 123. Any other character, such as N, is written as byte 0.
                        writer.Write(code < 0 ? (byte)0 : (byte)(code | 30 << 2));
                    }
                }
            }
            using (var writer = new BinaryWriter(File.Create(Path.Combine(lane, "s_1_1101.filter"))))
            {
                writer.Write(0u);
                writer.Write(3u);
                // The count comes from clusters, followed by one flag byte per entry of
                // passingFilter.
                writer.Write((uint)clusters.Count);
                foreach (var passed in passingFilter) writer.Write(passed ? (byte)1 : (byte)0);
            }
            var intensities = Path.Combine(runFolder, "Data", "Intensities", "L001");
            Directory.CreateDirectory(intensities);
            using (var writer = new BinaryWriter(File.Create(Path.Combine(intensities, "s_1_1101.locs"))))
            {
                writer.Write(1);
                writer.Write(1.0f);
                writer.Write((uint)clusters.Count);
                for (var i = 0; i < clusters.Count; i++)
                {
                    // Cluster i is placed at (100 + 10i, 200 + 10i), so the third cluster sits at
                    // (120, 220).
                    writer.Write(100f + 10 * i);
                    writer.Write(200f + 10 * i);
                }
            }
        }
    }
}
