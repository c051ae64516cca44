/*
 * Runs AlignAmplicons.exe on read pairs cut from a small genome and manifest, and checks where
 * each read lands, which target it is given and its mapping quality. Align writes the genome,
 * manifest and both FASTQ files into a temporary folder, serializes AlignAmpliconsArguments with
 * protobuf and runs the helper program. It then reads the uncompressed BAM back as sorted lines of
 * cluster X, mate, 1-based position, CIGAR, XN tag and mapping quality. The tests vary the
 * fragments, the manifest, stitching and whether the mate 2 file exists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Isis.Shared;
using ProtoBuf;
using Ralnedex.SecondaryAnalysis;
using SecondaryAnalysis.Tests.Helpers;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.HelperPrograms
{
    public class AlignAmpliconsTests
    {
        /// <summary>
        /// chr1 of 300 bases with two amplicons, AmpA at 21-100 and AmpB at 161-240, each with
        /// 20-base probes at its ends.
        /// </summary>
        public const string Chr1 =
            "GCTAAAGACAATTACATAACATACACGTCAGCACGAAACTTGTTGGCCCAGTGTGAATCGCTTAAGGGTTAAGTAAGTGTGATGCATACGCCTTTACTTGCTGTG" +
            "TCCACCCCATCGGACTGGCATTTTTATTACACTCAGAAACAGAACTCGGGTAATTTTGACAGGTCACGCAGAGGCGCGCCCTCCTGAAGTGCGTGGACACTCGCTAT" +
            "GAATCTCTGATTTACCCACTCTGCCAAACTCCAGCGCGGTCAGTTCCATCACCCTAAGTAACCGAATAATGCGTTCGCTCTATTGACT";

        /// <summary>
        /// Start and End Position are 1-based and inclusive, so 21-100 covers 80 bases. Each target
        /// line names TargetA, TargetB and target number 1.
        /// </summary>
        public const string Manifest =
            "[Header]\nManifest Name\tsmall\n" +
            "[Probes]\nTarget ID\tChromosome\tULSO Sequence\tDLSO Sequence\n" +
            "AmpA\tchr1\tCAAGTAAAGGCGTATGCATC\tAGTTTCGTGCTGACGTGTAT\n" +
            "AmpB\tchr1\tTTTGGCAGAGTGGGTAAATC\tGCCTCTGCGTGACCTGTCAA\n" +
            "[Targets]\nTargetA\tTargetB\tTarget Number\tChromosome\tStart Position\tEnd Position\tProbe Strand\tSequence\n" +
            "AmpA\tAmpA\t1\tchr1\t21\t100\t+\tTGTTGGCCCAGTGTGAATCGCTTAAGGGTTAAGTAAGTGT\n" +
            "AmpB\tAmpB\t1\tchr1\t161\t240\t+\tGCGCCCTCCTGAAGTGCGTGGACACTCGCTATGAATCTCT\n";

        public static string Amplicon(int start)
        {
            // start is 1-based, so Amplicon(21) is Chr1 from index 20 to 99, which is the 80 bases
            // of AmpA.
            return Chr1.Substring(start - 1, 80);
        }

        /// <summary>
        /// Writes read pairs of 50 bases, read 1 from the amplicon's start and read 2 from its end.
        /// </summary>
        public static void WriteReadPairs(string mate1Path, string mate2Path, IList<string> fragments)
        {
            var mate1 = new FastqWriter(mate1Path);
            var mate2 = new FastqWriter(mate2Path);
            // Fragment i becomes cluster X = 1000 + i. Align reads it back as field 5 of the
            // colon-separated read name.
            for (var i = 0; i < fragments.Count; i++)
            {
                foreach (var mate in new[] { 1, 2 })
                {
                    // Read 2 is the first 50 bases of the reverse complement, which are the
                    // fragment's last 50 bases on the other strand. A fragment must be at least 50
                    // bases long.
                    var bases = mate == 1 ? fragments[i].Substring(0, 50) : SequenceUtilities.GetReverseComplement(fragments[i]).Substring(0, 50);
                    (mate == 1 ? mate1 : mate2).WriteFastqEntry(new BoltRead
                    {
                        InstrumentName = "M00001", RunID = "7", FlowcellID = "FC1", Lane = "1", Tile = "1101", X = (1000 + i).ToString(), Y = "2000",
                        ReadNum = mate, Index = "ACGTAC", Bases = bases, Qualities = new string('?', 50)
                    });
                }
            }
            // Closing flushes both files before the aligner reads them.
            mate1.Close();
            mate2.Close();
        }

        private static List<string> Align(string genome, string manifest, IList<string> fragments, out string console, bool stitchReads = false, bool mate2Missing = false)
        {
            var folder = Path.Combine(Path.GetTempPath(), "alignamplicons-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "genome.fa"), ">chr1\n" + genome + "\n");
            File.WriteAllText(Path.Combine(folder, "Manifest.txt"), manifest);
            // The sequence metadata of the FASTA just written feeds both the SAM header and the
            // aligner.
            var sequences = SequenceUtilities.GetGenomeMetadata(new[] { folder }, null, false, false, false)[0].Sequences;
            WriteReadPairs(Path.Combine(folder, "S1_S1_L001_R1_001.fastq.gz"), Path.Combine(folder, "S1_S1_L001_R2_001.fastq.gz"), fragments);
            var arguments = new AlignAmpliconsArguments
            {
                AlignmentSet = new AmpliconAlignmentSet
                {
                    Mate1FastqPath = Path.Combine(folder, "S1_S1_L001_R1_001.fastq.gz"),
                    Mate2FastqPath = Path.Combine(folder, "S1_S1_L001_R2_001.fastq.gz"),
                    IsPairedEnd = true,
                    SampleID = "S1",
                    SamHeader = AmpliconWorkflow.CreateSamHeader(sequences, "S1", true, false),
                    UncompressedBamPath = Path.Combine(folder, "S1_S1_L001_R1_001.uncompressed.bam")
                },
                Manifest = ManifestHelper.LoadTruSeqAmpliconManifest(Path.Combine(folder, "Manifest.txt")),
                Sequences = sequences,
                AmpliconAlignerMaxDistance = new IsisConfiguration().AmpliconAlignerMaxDistance,
                AmpliconAlignerMaxShortReadDistance = new IsisConfiguration().AmpliconAlignerMaxShortReadDistance,
                StitchReads = stitchReads
            };
            // The file is deleted after the paths are set, so the aligner is handed a mate 2 path
            // that does not exist.
            if (mate2Missing) File.Delete(arguments.AlignmentSet.Mate2FastqPath);
            var input = Path.Combine(folder, "AlignAmpliconsArgs.0.dat");
            var output = Path.Combine(folder, "AlignAmpliconsOut.0.dat");
            // The helper program reads its arguments from this protobuf file.
            using (var stream = File.Create(input)) Serializer.Serialize(stream, arguments);

            // The exit code is 1 only in the mate 2 case. Every other run must exit with 0.
            Assert.Equal(mate2Missing ? 1 : 0, HelperProgram.Run("AlignAmplicons.exe", string.Format("\"{0}\" \"{1}\" 2", input, output), out console));
            // Target hits are stored only when asked, as the RNA workflows do.
            Assert.False(File.Exists(output));
            // A failed run returns null without reading the BAM.
            if (mate2Missing) return null;

            var records = new List<string>();
            using (var reader = new BamReader(arguments.AlignmentSet.UncompressedBamPath))
            {
                // An unmapped read shows position 0 and an empty CIGAR and XN tag, which is why
                // its line has three spaces in a row.
                var read = new BamAlignment();
                while (reader.GetNextAlignment(ref read))
                    records.Add(string.Format("{0} {1} {2} {3} {4} {5}", read.Name.Split(':')[5], read.IsFirstMate() ? 1 : 2,
                        read.IsMapped() ? read.Position + 1 : 0, read.CigarData, TagUtils.GetStringTag(read.TagData, "XN"), read.MapQuality));
            }
            // Sorting removes any dependence on the aligner's output order. With X values of equal
            // length, the lines group by cluster and then by mate.
            records.Sort();
            return records;
        }

        [Fact]
        public void ReadPairsAlignToTheirAmplicons()
        {
            // withSnv has A at index 30 of AmpA and is expected to align to AmpA like the
            // unchanged fragment.
            var withSnv = Amplicon(21).Substring(0, 30) + "A" + Amplicon(21).Substring(31);
            string console;
            // The fourth fragment, 80 T's, matches no amplicon and stays unmapped.
            var records = Align(Chr1, Manifest, new[] { Amplicon(21), withSnv, Amplicon(161), new string('T', 80) }, out console);

            // The aligner drops the last base of each read; targets are named TargetA.TargetNumber.
            Assert.True(records.Count == 8, console);
            // Mate 2 covers genome 51-100. With its last base, at 51, dropped, its 49 bases start
            // at 52.
            Assert.Equal(new[] { "1000 1 21 49M AmpA.1 50", "1000 2 52 49M AmpA.1 50", "1001 1 21 49M AmpA.1 50", "1001 2 52 49M AmpA.1 50",
                "1002 1 161 49M AmpB.1 50", "1002 2 192 49M AmpB.1 50", "1003 1 0   0", "1003 2 0   0" }, records);
        }

        [Fact]
        public void OfMoreThanFiveCandidateAmpliconsTheBestMatchIsKept()
        {
            // Six amplicons share their probes; Copy0 is AmpA itself and Copy1-5 differ from it in
            // one base each, so a read of AmpA matches Copy0 best. Mate 2 starts past Copy1's base
            // and ties Copy0 with Copy1, so its quality is 0 and the pair's is 10.
            var genome = new StringBuilder();
            var manifest = new StringBuilder("[Header]\nManifest Name\tcopies\n[Probes]\nTarget ID\tChromosome\tULSO Sequence\tDLSO Sequence\n");
            var targets = new StringBuilder("[Targets]\nTargetA\tTargetB\tTarget Number\tChromosome\tStart Position\tEnd Position\tProbe Strand\tSequence\n");
            for (var copy = 0; copy < 6; copy++)
            {
                var amplicon = Amplicon(21).ToCharArray();
                // For copy k above 0, the base at index 26 + 4k is flipped between A and C. Copy1
                // to Copy5 therefore differ from AmpA at indices 30, 34, 38, 42 and 46.
                if (copy > 0) amplicon[26 + 4 * copy] = amplicon[26 + 4 * copy] == 'A' ? 'C' : 'A';
                var start = genome.Length + 1;
                // Each copy plus 20 bases of spacer takes 100 bases, so the copies start at 1,
                // 101, 201 and so on.
                genome.Append(amplicon).Append(Chr1.Substring(110, 20));
                manifest.AppendFormat("Copy{0}\tchr1\tCAAGTAAAGGCGTATGCATC\tAGTTTCGTGCTGACGTGTAT\n", copy);
                // The target sequence is the amplicon's 40 bases from index 20, and End Position
                // is start + 79 for 80 bases.
                targets.AppendFormat("Copy{0}\tCopy{0}\t1\tchr1\t{1}\t{2}\t+\t{3}\n", copy, start, start + 79, new string(amplicon, 20, 40));
            }
            string console;
            var records = Align(genome.ToString(), manifest.ToString() + targets, new[] { Amplicon(21) }, out console);

            // Mate 1 lands at position 1 of Copy0. Mate 2 skips the first 31 bases, which puts it
            // at 32.
            Assert.Equal(new[] { "1000 1 1 49M Copy0.1 10", "1000 2 32 49M Copy0.1 10" }, records);
        }

        [Fact]
        public void WithStitchingAPairWhoseMate2DoesNotAlignKeepsMate1sQuality()
        {
            // Mate 2 reads only A's, so the mates neither stitch nor align together.
            string console;
            // The fragment is 150 bases long, so mate 2's 50 bases come wholly from the 70 added
            // bases.
            var records = Align(Chr1, Manifest, new[] { Amplicon(21) + new string('T', 70) }, out console, true);
            // Mate 1 keeps quality 40, and the unaligned mate 2 gets 0.
            Assert.Equal(new[] { "1000 1 21 49M AmpA.1 40", "1000 2 0   0" }, records);
        }

        [Fact]
        public void AnAlignmentThatFailsExitsWithAnError()
        {
            // Read 2's FASTQ is missing, so the aligning thread throws.
            string console;
            // Align returns null here because the run exits with 1.
            Assert.Null(Align(Chr1, Manifest, new[] { Amplicon(21) }, out console, mate2Missing: true));
            Assert.Contains("ERROR: An error occurred while aligning the amplicon reads", console);
        }
    }
}
