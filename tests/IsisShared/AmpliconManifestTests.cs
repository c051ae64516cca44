using System.Collections.Generic;
using System.IO;
using System.Linq;
using Isis.Shared;
using ProtoBuf;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.IsisShared
{
    public class AmpliconManifestTests
    {
        /// <summary>The part of the AlignAmplicons arguments that carries the manifest.</summary>
        [ProtoContract]
        public class ManifestArguments
        {
            [ProtoMember(2)]
            public AmpliconManifest Manifest;
        }

        private static ProbeSet Probe(string id, string ulso, string dlsoReverseComplement)
        {
            return new ProbeSet { LocusID = id, Read2Tag = ulso, Read1Tag = dlsoReverseComplement, Chromosome = "chr1" };
        }

        private static ProbeSetTarget Target(AmpliconManifest manifest, string name, ProbeSet a, ProbeSet b, int start, string sequence)
        {
            var target = new ProbeSetTarget
            {
                Name = name, Index = 1, Manifest = manifest, ProbeA = a, ProbeB = b, Chromosome = "chr1",
                StartPosition = start, EndPosition = start + sequence.Length - 1, Sequence = sequence,
                FullAmpliconSequence = b.Read1Tag + sequence + "GGCC",
            };
            a.Targets.Add(target);
            if (a != b) b.Targets.Add(target);
            return target;
        }

        [Fact]
        public void ManifestKeepsProbesAndTargetsLinkedInTheAlignerProcess()
        {
            // A manifest as the TruSeq loader fills it: targets point at their probes, probes list
            // their targets (a self-paired target once), each target points at the manifest.
            var manifest = new AmpliconManifest { Name = "small.txt" };
            manifest.HeaderSection.Manifest = "small";
            ProbeSet p1 = Probe("P1", "ACGTAC", "TTGGCA"), p2 = Probe("P2", "GGATCC", "CATGCA");
            var targets = new[]
            {
                Target(manifest, "P1", p1, p1, 100, "AAAAACCCCC"),
                Target(manifest, "P1.P2.1", p1, p2, 200, "GGGGGTTTTT"),
                Target(manifest, "P2.2", p2, p2, 300, "ACACACACAC"),
            };
            targets[1].ReferenceAlignment = new CigarAlignment("5M2D5M");
            manifest.Probes = new[] { p1, p2 };
            manifest.Targets = targets;
            manifest.Intervals = new Dictionary<string, List<GenomicInterval>> { { "chr1", new List<GenomicInterval> { new GenomicInterval(100, 400) } } };
            manifest.PositionMapping = new Dictionary<string, int> { { "chr1:100", 50 }, { "chr1:101", 51 } };
            manifest.PseudogenomeLength = 300;

            var stream = new MemoryStream();
            Serializer.Serialize(stream, new ManifestArguments { Manifest = manifest });
            stream.Position = 0;
            AmpliconManifest copy = Serializer.Deserialize<ManifestArguments>(stream).Manifest;

            Assert.Equal("small.txt", copy.Name);
            Assert.Equal(new[] { "P1", "P1.P2.1", "P2.2" }, copy.Targets.Select(t => t.Name));
            Assert.Same(copy.Probes[0], copy.Targets[1].ProbeA);
            Assert.Same(copy.Probes[1], copy.Targets[1].ProbeB);
            Assert.Equal(new[] { "P1", "P1.P2.1" }, copy.Probes[0].Targets.Select(t => t.Name));
            Assert.Equal(new[] { "P1.P2.1", "P2.2" }, copy.Probes[1].Targets.Select(t => t.Name));
            Assert.All(copy.Targets, t => Assert.Same(copy, t.Manifest));
            Assert.Equal("TTGGCA", copy.Probes[0].Read1Tag);
            Assert.Equal("5M2D5M", copy.Targets[1].ReferenceAlignment.ToString());
            Assert.Equal(12, (int)copy.Targets[1].ReferenceAlignment.GetReferenceSpan());
            Assert.Null(copy.Targets[0].ReferenceAlignment);
            Assert.Equal(51, copy.PositionMapping["chr1:101"]);
            Assert.Equal(300, copy.PseudogenomeLength);
            Assert.Null(copy.Intervals);
        }

        [Fact]
        public void NexteraManifestReadsRegionsSkippingExcludedGroupsAndBadRows()
        {
            string text = "[Header]\nManifest Version\t1\n[Regions]\nName\tChromosome\tStart\tEnd\tUpstream Probe Length\tDownstream Probe Length\tGroup\n" +
                          "r1\tchr1\t1000\t1200\t20\t25\tcore\n" +
                          "r2\tchr2\t500\t600\t0\t0\tbackbone\n" +
                          "r3\tchr3\tfive\t600\t0\t0\tcore\n" +
                          "r4\tchr4\t10\t90\t\t\tcore\n";
            var errors = new List<string>();
            var manifest = new NexteraManifest(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(text)), "enrich.txt",
                new HashSet<string> { "backbone" }, errors.Add);

            Assert.Equal(new[] { "chr1", "chr4" }, manifest.Regions.Select(r => r.Chromosome));
            NexteraManifest.ManifestRegion first = manifest.Regions[0];
            Assert.Equal(new[] { 1000, 1200, 20, 25 }, new[] { first.Start, first.End, first.StartProbeLength, first.EndProbeLength });
            Assert.Equal(0, manifest.Regions[1].EndProbeLength);
            Assert.Single(errors);
            Assert.Contains("r3", errors[0]);

            string noEnd = "[Regions]\nChromosome\tStart\n";
            Assert.Throws<System.ApplicationException>(() => new NexteraManifest(
                new MemoryStream(System.Text.Encoding.ASCII.GetBytes(noEnd)), "bad.txt", null, null));
        }
    }
}
