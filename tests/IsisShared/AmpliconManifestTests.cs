/*
 * Loads small TruSeq amplicon manifests from in-memory text and checks several things: how probes
 * and targets link up, how intervals are merged, and the error messages for inconsistent rows. The
 * loaded manifest also goes through a protobuf round trip inside AlignAmpliconsArguments, and
 * references between its objects must survive that trip. A Nextera manifest is read with an
 * excluded group and an error callback. Load always passes the name "small.txt".
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Isis.Shared;
using System.Text;
using ProtoBuf;
using Ralnedex.SecondaryAnalysis;
using static global::SequencingFiles.GenomeMetadata;
using Xunit;

namespace SecondaryAnalysis.Tests.IsisShared
{
    public class AmpliconManifestTests
    {
        /// <summary>
        /// P2's ULSO is lower case; the loader upper-cases it, as the "GGATCC" Read2Tag below
        /// shows.
        /// </summary>
        private const string Probes = "[Probes]\nTarget ID\tChromosome\tULSO Sequence\tDLSO Sequence\n" +
                                      "P1\tchr1\tACGTAC\tTGCCAA\nP2\tchr1\tggatcc\tTGCATG\n";
        private const string TargetHeader = "[Targets]\nTargetA\tTargetB\tTarget Number\tChromosome\tStart Position\tEnd Position\tProbe Strand\tSequence\tTargetAlignment\n";

        private static AmpliconManifest Load(string text)
        {
            return ManifestHelper.LoadTruSeqAmpliconManifest("small.txt", new MemoryStream(Encoding.ASCII.GetBytes(text)));
        }

        [Fact]
        public void TruSeqManifestLoadsLinkedAndReachesTheAlignerProcess()
        {
            // Coordinates are inclusive, and each span covers 12 probe bases plus the target's
            // reference length. P1 has 100–121 = 22 = 12 + 10. P1.P2 has 200–223 = 24 = 12 + 10 +
            // 2 deleted bases.
            AmpliconManifest loaded = Load("[Header]\nManifest\tsmall\n" + Probes + TargetHeader +
                "P1\tP1\t\tchr1\t100\t121\t+\tAAAAACCCCC\n" +
                "P1\tP2\t1\tchr1\t200\t223\t-\tGGGGGTTTTT\t5M2D5M\n" +
                "[Intervals]\nChromosome\tTarget Start\tTarget Stop\nchr1\t100\t150\nchr1\t120\t130\nchr1\t140\t200\n");

            Assert.Equal("small", loaded.HeaderSection.Manifest);
            // The interval 120–130 lies inside 100–150 and is dropped, and 140–200 is cut down to
            // the part past 150.
            Assert.Equal(new[] { "100-150", "151-200" }, loaded.Intervals["chr1"].Select(i => i.Start + "-" + i.End));

            var stream = new MemoryStream();
            var chr1 = new SequenceMetadata { Name = "chr1", Length = 5000, FastaPath = "/genome/chr1.fa" };
            // The manifest travels the way the aligner process would receive it, through protobuf
            // serialization and back.
            Serializer.Serialize(stream, new AlignAmpliconsArguments { Manifest = loaded, Sequences = new List<SequenceMetadata> { chr1 } });
            stream.Position = 0;
            var arguments = Serializer.Deserialize<AlignAmpliconsArguments>(stream);
            AmpliconManifest copy = arguments.Manifest;

            Assert.Equal(new[] { "chr1", "5000", "/genome/chr1.fa" }, arguments.Sequences.SelectMany(q => new[] { q.Name, q.Length.ToString(), q.FastaPath }));

            // A target whose two probes are the same is named after the probe; a pair is named
            // ProbeA.ProbeB.TargetNumber.
            Assert.Equal(new[] { "P1", "P1.P2.1" }, copy.Targets.Select(t => t.Name));
            ProbeSetTarget pair = copy.Targets[1];
            Assert.Same(copy.Probes[0], pair.ProbeA);
            Assert.Same(copy.Probes[1], pair.ProbeB);
            // P1 belongs to both targets, so each probe's Targets list is shared by the
            // deserialized targets and not copied.
            Assert.Equal(new[] { "P1", "P1.P2.1" }, copy.Probes[0].Targets.Select(t => t.Name));
            Assert.Same(pair, copy.Probes[1].Targets.Single());
            Assert.All(copy.Targets, t => Assert.Same(copy, t.Manifest));
            // Read1Tag is the reverse complement of P1's DLSO TGCCAA (complement ACGGTT, reversed
            // TTGGCA).
            Assert.Equal(new[] { "TTGGCA", "GGATCC" }, new[] { copy.Probes[0].Read1Tag, copy.Probes[1].Read2Tag });
            // The amplicon is the reverse complement of P2's DLSO TGCATG, then the target
            // sequence, then the reverse complement of P1's ULSO ACGTAC.
            Assert.Equal("CATGCA" + "GGGGGTTTTT" + "GTACGT", pair.FullAmpliconSequence);
            // GGGGGTTTTT complemented is CCCCCAAAAA, and reversed gives AAAAACCCCC.
            Assert.Equal("AAAAACCCCC", pair.ReverseSequence);
            Assert.Equal("5M2D5M", pair.ReferenceAlignment.ToString());
            Assert.True(pair.ReverseStrand);
            // The first target row has no TargetAlignment column value, so it has no alignment.
            Assert.Null(copy.Targets[0].ReferenceAlignment);
        }

        [Fact]
        public void IntervalsCoveringOrExtendingAnEarlierOneKeepTheirOuterParts()
        {
            string head = Probes + TargetHeader + "P1\tP1\t\tchr1\t100\t121\t+\tAAAAACCCCC\n[Intervals]\nChromosome\tTarget Start\tTarget Stop\n";
            // An interval that spans an earlier one keeps both outer parts, 50–99 and 151–200,
            // which are added after it.
            Assert.Equal(new[] { "100-150", "50-99", "151-200" }, Load(head + "chr1\t100\t150\nchr1\t50\t200\n").Intervals["chr1"].Select(i => i.Start + "-" + i.End));
            // With the same start, only the part past 150 is left.
            Assert.Equal(new[] { "100-150", "151-200" }, Load(head + "chr1\t100\t150\nchr1\t100\t200\n").Intervals["chr1"].Select(i => i.Start + "-" + i.End));
        }

        [Fact]
        public void TruSeqManifestRejectsInconsistentTargets()
        {
            string Fails(string rows)
            {
                return Assert.ThrowsAny<System.Exception>(() => Load(Probes + TargetHeader + rows)).Message;
            }

            // Coordinates 200–222 (23 = 12 + 11 reference bases) do match 5M2D4M, but that CIGAR
            // uses only 9 bases of the 10-base sequence.
            Assert.Contains("target length of 9", Fails("P1\tP2\t1\tchr1\t200\t222\t+\tGGGGGTTTTT\t5M2D4M\n"));
            // 100–125 spans 26 positions, but 12 probe bases plus 10 sequence bases make 22.
            Assert.Contains("don't match sequence length", Fails("P1\tP1\t\tchr1\t100\t125\t+\tAAAAACCCCC\n"));
            Assert.Contains("cigar operation 'I'", Fails("P1\tP1\t\tchr1\t100\t121\t+\tAAAAACCCCC\t5M1I4M\n"));
            Assert.Contains("P3 present in [Targets]", Fails("P1\tP3\t1\tchr1\t100\t121\t+\tAAAAACCCCC\n"));
            // The same row appears twice.
            Assert.Contains("is duplicated", Fails("P2\tP2\t2\tchr1\t1\t22\t+\tAAAAACCCCC\nP2\tP2\t2\tchr1\t1\t22\t+\tAAAAACCCCC\n"));
            // This manifest has no Chromosome or DLSO column, and the message names DLSO Sequence.
            Assert.Contains("Missing column header DLSO Sequence",
                Assert.ThrowsAny<System.Exception>(() => Load("[Probes]\nTarget ID\tULSO Sequence\nP1\tACGT\n")).Message);
        }

        [Fact]
        public void NexteraManifestReadsRegionsSkippingExcludedGroupsAndBadRows()
        {
            // r2 is in the excluded "backbone" group, r3 has a non-numeric start, and r4 leaves
            // both probe lengths empty.
            string text = "[Header]\nManifest Version\t1\n[Regions]\nName\tChromosome\tStart\tEnd\tUpstream Probe Length\tDownstream Probe Length\tGroup\n" +
                          "r1\tchr1\t1000\t1200\t20\t25\tcore\n" +
                          "r2\tchr2\t500\t600\t0\t0\tbackbone\n" +
                          "r3\tchr3\tfive\t600\t0\t0\tcore\n" +
                          "r4\tchr4\t10\t90\t\t\tcore\n";
            var errors = new List<string>();
            var manifest = new NexteraManifest(new MemoryStream(Encoding.ASCII.GetBytes(text)), "enrich.txt",
                new HashSet<string> { "backbone" }, errors.Add);

            Assert.Equal(new[] { "chr1", "chr4" }, manifest.Regions.Select(r => r.Chromosome));
            NexteraManifest.ManifestRegion first = manifest.Regions[0];
            Assert.Equal(new[] { 1000, 1200, 20, 25 }, new[] { first.Start, first.End, first.StartProbeLength, first.EndProbeLength });
            // Regions[1] is r4, whose empty probe lengths read as 0.
            Assert.Equal(0, manifest.Regions[1].EndProbeLength);
            Assert.Single(errors);
            // Only r3 is reported through the callback; the excluded r2 is skipped without an
            // error.
            Assert.Contains("r3", errors[0]);

            string noEnd = "[Regions]\nChromosome\tStart\n";
            // A [Regions] header without an End column throws ApplicationException, even when no
            // callback is given.
            Assert.Throws<System.ApplicationException>(() => new NexteraManifest(
                new MemoryStream(Encoding.ASCII.GetBytes(noEnd)), "bad.txt", null, null));
        }
    }
}
