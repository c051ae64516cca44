/*
 * Tests BamStats.exe and the reference loader of StatisticsAnalysis. The first test writes a BAM
 * of three clusters on chr1, each with mate 1 at 21 and mate 2 at 52, and serializes
 * BamStatsInputArguments with protobuf. It then runs the helper program and checks the counts it
 * serializes back. The other tests check that a short FASTA makes LoadReferenceBytes fail instead
 * of hanging, and what the program prints for incomplete or unknown arguments.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Isis.Shared;
using ProtoBuf;
using Ralnedex.SecondaryAnalysis;
using SecondaryAnalysis.Tests.Helpers;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.HelperPrograms
{
    public class BamStatsTests
    {
        /// <summary>
        /// Builds a mapped, properly paired read with mapping quality 40, read group S1, an
        /// all-match CIGAR and all qualities 30. position is 1-based and stored 0-based. The mate
        /// position is fixed at the other mate's 0-based start, 51 or 20.
        /// </summary>
        private static BamAlignment Read(int x, bool firstMate, int position, string bases, bool failedQC = false)
        {
            var tags = new TagUtils();
            tags.AddStringTag("RG", "S1");
            // x becomes the X field of the read name, so two reads with the same x form one
            // cluster.
            var read = new BamAlignment
            {
                Name = "M00001:7:FC1:1:1101:" + x + ":2000", RefID = 0, Position = position - 1, MapQuality = 40,
                CigarData = new CigarAlignment(bases.Length + "M"), Bases = bases, Qualities = new byte[bases.Length],
                MateRefID = 0, MatePosition = firstMate ? 51 : 20, TagData = tags.ToBytes()
            };
            // The quality array starts as zeros, and every entry is set to 30.
            for (var i = 0; i < bases.Length; i++) read.Qualities[i] = 30;
            read.SetIsPaired(true);
            read.SetIsProperPair(true);
            read.SetIsFirstMate(firstMate);
            read.SetIsSecondMate(!firstMate);
            read.SetIsFailedQC(failedQC);
            return read;
        }

        [Fact]
        public void BamStatsCountsClustersBasesAndErrorsOfAChromosome()
        {
            var folder = Path.Combine(Path.GetTempPath(), "bamstats-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "genome.fa"), ">chr1\n" + AlignAmpliconsTests.Chr1 + "\n");
            var chr1 = SequenceUtilities.GetGenomeMetadata(new[] { folder }, null, false, false, false)[0].Sequences[0];
            var bam = Path.Combine(folder, "S1_S1.bam");
            // These are the reference bases at 1-based positions 21 and 52, 49 each, so an
            // unaltered read matches the reference exactly.
            var mate1 = AlignAmpliconsTests.Chr1.Substring(20, 49);
            var mate2 = AlignAmpliconsTests.Chr1.Substring(51, 49);
            // Cluster 1001 changes mate 1's index 10 to T, which the test expects as the single
            // read 1 error. Cluster 1002 fails QC.
            var reads = new[]
            {
                Read(1000, true, 21, mate1), Read(1001, true, 21, mate1.Substring(0, 10) + "T" + mate1.Substring(11)), Read(1002, true, 21, mate1, true),
                Read(1000, false, 52, mate2), Read(1001, false, 52, mate2), Read(1002, false, 52, mate2, true)
            };
            using (var writer = new BamWriter())
            {
                writer.Open(bam, AmpliconWorkflow.CreateSamHeader(new List<GenomeMetadata.SequenceMetadata> { chr1 }, "S1", true, false),
                    new List<GenomeMetadata.SequenceMetadata> { chr1 });
                foreach (var read in reads)
                {
                    var record = read;
                    // WriteAlignment takes a ref, so each element is copied to a local first.
                    writer.WriteAlignment(ref record);
                }
            }
            // Read 1 and read 2 both have 49 cycles, which matches the 49-base reads.
            var cycles = new Dictionary<int, int> { { 1, 49 }, { 2, 49 } };
            var arguments = new BamCrawler.BamStatsInputArguments
            {
                BAMPath = bam, SampleName = "S1", SampleID = "S1", SampleNumber = 1, GenomeNumber = 1, Chromosome = chr1,
                ActualAlignedReadLength = cycles, CyclesForAlignedRead = cycles, ReportAlignReadNumbers = new List<int> { 1, 2 },
                TileKeys = new HashSet<string> { "0 1 1101" }, Aligner = SupportedAligners.CONTRAIL
            };
            var input = bam + ".CrawlerInput.chr1.dat";
            var output = bam + ".CrawlerOutput.chr1.dat";
            using (var stream = File.Create(input)) Serializer.Serialize(stream, arguments);

            string console;
            Assert.Equal(0, HelperProgram.Run("BamStats.exe", string.Format("-i \"{0}\" -o \"{1}\"", input, output), out console));

            BamCrawler.BamStatsOutputArguments stats;
            using (var stream = File.OpenRead(output)) stats = Serializer.Deserialize<BamCrawler.BamStatsOutputArguments>(stream);
            Assert.True(stats.ErrorMessages == null || stats.ErrorMessages.Count == 0, console);
            // Three clusters are raw. Two pass the filter because 1002 fails QC, and both passing
            // clusters are aligned.
            Assert.Equal(3, stats.SCS.ClustersRaw);
            Assert.Equal(2, stats.SCS.ClustersPf);
            Assert.Equal(2, stats.SCS.ClustersAlignedPf);
            // 98 bases of read 1 are two passing reads of 49 bases; the failed read's bases are
            // not counted.
            Assert.Equal(98, stats.SCS.TotalBasesR1);
            Assert.Equal(1, stats.SCS.TotalErrorsR1);
            Assert.Equal(0, stats.SCS.TotalErrorsR2);
            Assert.Equal(2, stats.TileStats["0 1 1101"].ClustersObserved);
        }

        [Fact]
        public void AReferenceShorterThanItsMetadataIsAnErrorNotAHang()
        {
            var fasta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".fa");
            File.WriteAllText(fasta, ">chr1\nACGT\n");
            var chr1 = new GenomeMetadata.SequenceMetadata { Name = "chr1", FastaPath = fasta, Length = 100 };
            var load = Task.Run(() => StatisticsAnalysis.LoadReferenceBytes(chr1));
            // The continuation finishes whether the load throws or not, so a hang shows up as a
            // false Wait after 10 seconds.
            Assert.True(load.ContinueWith(t => { }).Wait(10000), "LoadReferenceBytes never returns");
            // The metadata claims 100 bases but the file holds 4, so the load stops with an
            // end-of-file error.
            Assert.StartsWith("End of file", load.Exception.InnerException.Message);
        }

        [Fact]
        public void BamStatsWithoutItsFilesPrintsItsUsage()
        {
            string console;
            // A missing -o still exits with 0, after printing the usage.
            Assert.Equal(0, HelperProgram.Run("BamStats.exe", "-i only-input.dat", out console));
            Assert.Contains("-o OutputFile", console);
            // An unknown argument also exits with 0 and names the argument.
            Assert.Equal(0, HelperProgram.Run("BamStats.exe", "-x", out console));
            Assert.Contains("Error: Unknown argument '-x'", console);
        }
    }
}
