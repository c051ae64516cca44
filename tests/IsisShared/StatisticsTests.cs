/*
 * Tests the statistics types that worker processes report and the parent sums up. Per-chromosome
 * sample counts and per-amplicon arrays go through a protobuf round trip, as if from another
 * process, and are then aggregated; some of this runs inside Parallel loops, where only exact
 * totals pass. Amplicon run statistics are saved as XML after dummy records are removed.
 * ReadPairProperties are written to a file and read back, and unreadable files give null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Isis.Shared;
using ProtoBuf;
using Xunit;

namespace SecondaryAnalysis.Tests.IsisShared
{
    public class StatisticsTests
    {
        /// <summary>
        /// Returns a deserialized copy, so aggregation reads the object the way it would arrive
        /// from a separate process.
        /// </summary>
        private static T ThroughProcess<T>(T value)
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, value);
            stream.Position = 0;
            return Serializer.Deserialize<T>(stream);
        }

        /// <summary>What one BamStats process reports for one chromosome of sample 1.</summary>
        private static SampleStatistics Chromosome(string name, long alignedR1, long alignedR2, long perfectR1, long perfectR2)
        {
            var stats = new SampleStatistics(2) { SampleName = "S1", SampleNumber = 1, GenomeNumber = 1, Chromosome = name };
            stats.ClustersAlignedR1 = alignedR1;
            stats.ClustersAlignedR2 = alignedR2;
            stats.PerfectReads[0] = perfectR1;
            stats.PerfectReads[1] = perfectR2;
            return ThroughProcess(stats);
        }

        [Fact]
        public void PerChromosomeCountsAddUpIntoTheSample()
        {
            var sample = new SampleStatistics(2) { SampleName = "S1", SampleNumber = 1, Chromosome = "small.txt" };
            // 40 parts of (10, 8, 3, 2) sum to 400, 320, 120 and 80. The null appended after them
            // must be ignored by AggregateFromProcess.
            var parts = Enumerable.Range(1, 40).Select(i => Chromosome("chr" + i, 10, 8, 3, 2)).ToList();
            parts.Add(null);
            // Parts are added into one sample from several threads at once, so a lost update would
            // show up as a smaller total.
            Parallel.ForEach(parts, part => sample.AggregateFromProcess(part));
            Assert.Equal(400, sample.ClustersAlignedR1);
            Assert.Equal(320, sample.ClustersAlignedR2);
            Assert.Equal(new long[] { 120, 80 }, sample.PerfectReads);

            var cycles = new Dictionary<int, int> { { 1, 151 }, { 2, 151 } };
            var amplicon = new AmpliconStatistics(cycles) { Name = "P1", Manifest = "small.txt" };
            var fromProcess = new AmpliconStatistics(cycles) { Name = "P1" };
            fromProcess.ClustersPF[0] = 7;
            fromProcess.ErrorCount[1] = 4;
            amplicon.AggregateFromProcess(ThroughProcess(fromProcess));
            amplicon.AggregateFromProcess(ThroughProcess(fromProcess));
            // Aggregating the same part twice doubles each element: 7 × 2 = 14 and 4 × 2 = 8.
            Assert.Equal(new long[] { 14, 0 }, amplicon.ClustersPF);
            Assert.Equal(new long[] { 0, 8 }, amplicon.ErrorCount);

            // Coverage, GC and depth histograms of the parts are summed element by element.
            var coverage = new float[1000];
            var lengths = new int[3];
            var depth = new Dictionary<long, long> { { 30, 2 } };
            // 50 concurrent passes. Coverage adds 1 per pass, giving 50. The two-element array
            // adds into the first two of three slots, giving 50, 100 and 0. Depth key 30 starts at
            // 2 and reaches 2 + 50 = 52, and key 31 is created and reaches 2 × 50 = 100.
            Parallel.For(0, 50, i =>
            {
                SampleStatistics.AggregateCounts(coverage, Enumerable.Repeat(1f, 1000).ToArray());
                SampleStatistics.AggregateCounts(lengths, new[] { 1, 2 });
                SampleStatistics.AggregateCounts(depth, new Dictionary<long, long> { { 30, 1 }, { 31, 2 } });
            });
            Assert.All(coverage, c => Assert.Equal(50f, c));
            Assert.Equal(new[] { 50, 100, 0 }, lengths);
            Assert.Equal(52, depth[30]);
            Assert.Equal(100, depth[31]);
        }

        [Fact]
        public void AmpliconRunStatisticsAreSavedAsXml()
        {
            var stats = new StatisticsAmplicon(2);
            stats.Samples.Add(new SampleStatistics(2) { SampleNumber = 1, Chromosome = "chr1", SampleCoverage = new DescriptiveStats(new[] { 2f, 4f, 6f, 8f }, 2) });
            // A record without a chromosome is the kind CleanDummyChromosomeStatsRecords removes,
            // which leaves the two chr1 records.
            stats.Samples.Add(new SampleStatistics(2) { SampleNumber = 1 });
            stats.Samples.Add(new SampleStatistics(2) { SampleNumber = 2, Chromosome = "chr1" });
            var summary = new SummarizedSampleStatistics { SampleNumber = 1, Variants = new VariantConcordance { NumTransitions = 6, NumTransversions = 3 } };
            summary.Variants.SNPs.NumPassingVariants = 8;
            summary.Variants.SNPs.NumVariantsInDbSnp = 2;
            summary.Variants.Calculate();
            stats.OverallSamples.Add(summary);
            stats.AmpliconsBySample = new List<List<AmpliconStatistics>> { new List<AmpliconStatistics> { new AmpliconStatistics(new Dictionary<int, int> { { 1, 100 } }) { Name = "P1", VariantInfo = new VariantsForSequence() } } };

            // Before cleaning, sample 1 has both its records.
            Assert.Equal(2, stats.GetSampleStatistics(1).Count());
            stats.CleanDummyChromosomeStatsRecords();
            Assert.Equal(new[] { "chr1", "chr1" }, stats.Samples.Select(s => s.Chromosome));
            Assert.Equal(2.5f, stats.Samples[0].SampleCoverage.Mean);
            // Transitions over transversions: 6 / 3 = 2, available after Calculate.
            Assert.Equal(2f, summary.Variants.TransitionTransversionRatio);
            // 2 of 8 passing SNPs found in dbSNP gives 25 percent.
            Assert.Equal(25f, summary.Variants.SNPs.PercentVariantsInDbSnp);

            var serializer = new XmlSerializer(typeof(StatisticsAmplicon));
            var text = new StringWriter();
            serializer.Serialize(text, stats);
            var copy = (StatisticsAmplicon)serializer.Deserialize(new StringReader(text.ToString()));
            Assert.Equal("P1", copy.AmpliconsBySample[0][0].Name);
            // The expected ErrorRate length matches the 2 given to the StatisticsAmplicon
            // constructor.
            Assert.Equal(2, copy.RunStats.ErrorRate.Length);
            Assert.Equal("AmpliconRunStatistics.xml", StatisticsAmplicon.FileName);
        }

        [Fact]
        public void PairStatisticsRoundTripAndUnreadableFilesGiveNull()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var pairs = new ReadPairProperties { GenomeNumber = 1 };
            pairs.InsertSize.Median = 312;
            pairs.Orientation.Nominal = "Fp";
            pairs.Reads.Read1SingleAlignmentFound.Read2SingleAlignmentFound.UniquePairedAlignment = 900;
            string path = Path.Combine(folder, ReadPairProperties.SummaryPairedEndFile);
            pairs.Serialize(path);

            ReadPairProperties copy = ReadPairProperties.Deserialize(path);
            Assert.Equal(312, copy.InsertSize.Median);
            Assert.Equal("Fp", copy.Orientation.Nominal);
            Assert.Equal(900, copy.Reads.Read1SingleAlignmentFound.Read2SingleAlignmentFound.UniquePairedAlignment);

            File.WriteAllText(path, "not xml");
            // Malformed XML and a missing file both return null instead of throwing.
            Assert.Null(ReadPairProperties.Deserialize(path));
            Assert.Null(ReadPairProperties.Deserialize(Path.Combine(folder, "missing.xml")));
            Directory.Delete(folder, true);
        }
    }
}
