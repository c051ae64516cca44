/*
 * Builds a throwaway genome folder in the Species/Provider/Build/Sequence/WholeGenomeFasta layout,
 * with an Annotation sibling and a two-sequence FASTA. It then checks what GenomeMetadata reports
 * when the folder is scanned directly and when a GenomeSize.xml is read. xUnit makes a new
 * instance for each test, so each test gets its own folder, and Dispose deletes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.SequencingFiles
{
    public class GenomeMetadataTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "genome" + Guid.NewGuid().ToString("N"));
        private readonly string _folder;

        public GenomeMetadataTests()
        {
            _folder = Directory.CreateDirectory(Path.Combine(_root, "Homo_sapiens", "UCSC", "hg19", "Sequence", "WholeGenomeFasta")).FullName;
            Directory.CreateDirectory(Path.Combine(_root, "Homo_sapiens", "UCSC", "hg19", "Annotation"));
            // chrA's header has a description after a space and its lines mix case, while chrB
            // uses CRLF endings; these cover name trimming, case handling and line-ending
            // handling.
            File.WriteAllText(Path.Combine(_folder, "genome.fa"), ">chrA first one\nACGTN\nacgtn\nAC\n>chrB\r\nGGGG\r\nTT\r\n");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void TwoSequenceGenomeFolderGivesNamesLengthsAndBases()
        {
            GenomeMetadata genome = SequenceUtilities.GetGenomeMetadata(new[] { _folder }, null, true, false, true).Single();

            Assert.Equal(new[] { "chrA", "chrB" }, genome.Sequences.Select(s => s.Name));
            // chrA is 5 + 5 + 2 = 12 bases and chrB is 4 + 2 = 6, for a total of 18.
            Assert.Equal(new long[] { 12, 6 }, genome.Sequences.Select(s => s.Length));
            Assert.Equal(18, genome.Length);
            // The two N bases in chrA are not known, so 10 + 6 = 16.
            Assert.Equal(16, genome.KnownBases);
            Assert.Equal("ACGTNacgtnAC", genome.GetSequence("chrA").GetBases());
            // With true the bases come back upper-cased; without it the file's case is kept.
            Assert.Equal("ACGTNACGTNAC", genome.GetSequence("chrA").GetBases(true));
            GenomeMetadata.SequenceMetadata chrB = genome.GetSequence("chrB");
            Assert.Equal("GGGGTT", chrB.GetBases());
            Assert.Equal(Path.Combine(_folder, "genome.fa"), chrB.FastaPath);
            // chrB's bases start at byte 38: ">chrA first one\n" (16), "ACGTN\n" (6), "acgtn\n"
            // (6), "AC\n" (3) and ">chrB\r\n" (7).
            Assert.Equal(38, chrB.GetFileOffset());
            using (MD5 md5 = MD5.Create())
                Assert.Equal(BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes("GGGGTT"))).Replace("-", "").ToLowerInvariant(), chrB.Checksum);
            Assert.Equal("hg19", chrB.Build);
            Assert.Equal("Homo_sapiens", chrB.Species);
            Assert.Null(genome.GetSequence("chrC"));
            Assert.Null(genome.GetChromosomesIncludingNull().Last());

            Reference reference = Reference.GetReference(genome);
            Assert.Equal(new[] { "Homo_sapiens", "UCSC", "hg19" }, new[] { reference.Species, reference.Provider, reference.Version });
            // The annotation folder is found from the WholeGenomeFasta folder. Starting from the
            // root, which lacks that layout, gives null.
            Assert.Equal(Path.GetFullPath(Path.Combine(_root, "Homo_sapiens", "UCSC", "hg19", "Annotation")), SequenceUtilities.GetAnnotationFolder(_folder));
            Assert.Null(SequenceUtilities.GetAnnotationFolder(_root));
        }

        [Fact]
        public void GenomeSizeFileIsReadWithItsFastaBesideIt()
        {
            File.WriteAllText(Path.Combine(_folder, "GenomeSize.xml"),
@"<sequenceSizes genomeName=""Homo sapiens (UCSC hg19)"">
  <chromosome fileName=""genome.fa"" contigName=""chrB"" totalBases=""6"" isCircular=""true"" md5=""abc"" knownBases=""6"" />
  <chromosome fileName=""genome.fa"" contigName=""chrA"" totalBases=""12"" knownBases=""10"" />
</sequenceSizes>");
            var genome = new GenomeMetadata();
            // The XML gives chrB first, chrA's known bases as 10 (two short of its length) and
            // chrB's circular flag and md5. The FASTA is found beside the XML.
            genome.Deserialize(Path.Combine(_folder, "GenomeSize.xml"));

            Assert.Equal("Homo sapiens (UCSC hg19)", genome.Name);
            Assert.Equal(new[] { "chrB", "chrA" }, genome.Sequences.Select(s => s.Name));
            // Known bases are summed from the XML attributes: 6 + 10.
            Assert.Equal(16, genome.KnownBases);
            Assert.True(genome.Sequences[0].IsCircular);
            Assert.Equal("abc", genome.Sequences[0].Checksum);
            Assert.Equal("ACGTNacgtnAC", genome.GetSequence("chrA").GetBases());
            // With the third argument true the XML's order, chrB first, is reported. With it
            // false, as on the next line, the FASTA's order comes back.
            Assert.Equal("GGGGTT", SequenceUtilities.GetGenomeMetadata(new[] { _folder }, null, true, false, false)[0].Sequences[0].GetBases());
            Assert.Equal(new[] { "chrA", "chrB" }, SequenceUtilities.GetGenomeMetadata(new[] { _folder }, null, false, false, false)[0].Sequences.Select(s => s.Name));
        }
    }
}
