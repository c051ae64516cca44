/*
 * Round-trips four hand-built alignments through BamWriter, then reads them back both with the
 * samtools command-line tool and with BamReader. The records cover a mapped pair on chr1, a single
 * read on chr2 and an unplaced read. Further tests sort and index the file with samtools and check
 * BamReader's Jump and JumpToUnaligned with and without the .bai index, then check
 * CigarAlignment's span, offset, clip and compression rules. These tests need samtools on the
 * PATH.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.SequencingFiles
{
    public class BamTests
    {
        /// <summary>
        /// Standard output is read to the end before WaitForExit; waiting first could block once
        /// the pipe buffer fills. Any nonzero exit code fails the test.
        /// </summary>
        internal static string Run(string exe, string arguments)
        {
            var info = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// A GUID in the name gives each call its own folder, so tests running in parallel cannot
        /// share files.
        /// </summary>
        internal static string TempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sf" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static BamAlignment Record(string name, int refId, int position, uint flag, string cigar, string bases,
            int mateRefId, int matePosition, int fragmentLength)
        {
            // Every record carries RG:Z:S1, and NM is set to the name's length, so "r1" gets
            // NM:i:2 as the SAM line below expects.
            var tags = new TagUtils();
            tags.AddStringTag("RG", "S1");
            tags.AddIntTag("NM", name.Length);
            // Unplaced records (refId below 0) get mapping quality 0 and all others 60. Qualities
            // cycle through 20 to 39 by base position.
            return new BamAlignment
            {
                Name = name, RefID = refId, Position = position, AlignmentFlag = flag, MapQuality = refId < 0 ? 0u : 60u,
                CigarData = new CigarAlignment(cigar), Bases = bases,
                Qualities = bases.Select((b, i) => (byte)(20 + i % 20)).ToArray(),
                MateRefID = mateRefId, MatePosition = matePosition, FragmentLength = fragmentLength,
                TagData = tags.ToBytes()
            };
        }

        // A pair on chr1 (deletion, insertion, soft clip), a single read on chr2 and an unplaced
        // read, written unsorted.
        private static readonly BamAlignment[] Records =
        {
            Record("r3", 1, 0, 0, "6M", "ACGTNA", -1, -1, 0),
            Record("r1", 0, 99, 99, "3S10M2D5M1I4M", "TTTACGTACGTACGGGGGCAAAA", 0, 199, 124),
            Record("r2", 0, 199, 147, "23M", "CCCCCGGGGGAAAAATTTTTACG", 0, 99, -124),
            Record("r4", -1, -1, 4, "", "ACGTACGT", -1, -1, 0),
        };

        private static string WriteBam(string folder)
        {
            string path = Path.Combine(folder, "reads.bam");
            var references = new List<GenomeMetadata.SequenceMetadata>
            {
                new GenomeMetadata.SequenceMetadata { Name = "chr1", Length = 5000 },
                new GenomeMetadata.SequenceMetadata { Name = "chr2", Length = 3000 }
            };
            // The @SQ lines repeat the names and lengths in the references list, so the text
            // header and the binary reference table agree.
            string header = "@HD\tVN:1.4\tSO:unsorted\n@SQ\tSN:chr1\tLN:5000\n@SQ\tSN:chr2\tLN:3000\n@RG\tID:S1\n";
            using (var writer = new BamWriter())
            {
                writer.Open(path, header, references);
                foreach (BamAlignment record in Records)
                {
                    // WriteAlignment takes its argument by ref, and a foreach iteration variable
                    // cannot be passed by ref, so each record is first copied to a local.
                    var alignment = record;
                    writer.WriteAlignment(ref alignment);
                }
            }
            // The path is returned after the using block has disposed the writer.
            return path;
        }

        private static void AssertSame(BamAlignment expected, BamAlignment actual)
        {
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(new[] { expected.RefID, expected.Position, expected.MateRefID, expected.MatePosition, expected.FragmentLength },
                new[] { actual.RefID, actual.Position, actual.MateRefID, actual.MatePosition, actual.FragmentLength });
            Assert.Equal(expected.AlignmentFlag, actual.AlignmentFlag);
            Assert.Equal(expected.MapQuality, actual.MapQuality);
            Assert.Equal(expected.CigarData.ToString(), actual.CigarData.ToString());
            Assert.Equal(expected.Bases, actual.Bases);
            Assert.Equal(expected.Qualities, actual.Qualities);
            Assert.Equal(expected.TagData, actual.TagData);
        }

        [Fact]
        public void BamWrittenByBamWriterReadsBackInSamtoolsAndBamReader()
        {
            string folder = TempFolder();
            try
            {
                string bam = WriteBam(folder);

                // The file is unsorted, so samtools lists the records in write order and sam[1] is
                // r1.
                string[] sam = Run("samtools", "view \"" + bam + "\"").TrimEnd('\n').Split('\n');
                Assert.Equal(Records.Length, sam.Length);
                // SAM shows the 0-based position 99 as 1-based 100, the mate on the same reference
                // as "=", mate position 199 as 200, and each quality as the character q + 33.
                string r1 = "r1\t99\tchr1\t100\t60\t3S10M2D5M1I4M\t=\t200\t124\tTTTACGTACGTACGGGGGCAAAA\t" +
                            new string(Records[1].Qualities.Select(q => (char)(q + 33)).ToArray()) + "\tRG:Z:S1\tNM:i:2";
                Assert.Equal(r1, sam[1]);
                // The unplaced read shows "*" for reference and CIGAR and 0 for positions and
                // mapping quality. Its quality string is left unchecked.
                Assert.StartsWith("r4\t4\t*\t0\t0\t*\t*\t0\t0\tACGTACGT\t", sam[3]);
                Assert.Contains("@RG\tID:S1", Run("samtools", "view -H \"" + bam + "\""));

                using (var reader = new BamReader(bam))
                {
                    Assert.Equal(1, reader.GetReferenceIndex("chr2"));
                    Assert.Equal(-1, reader.GetReferenceIndex("chrX"));
                    // One alignment object is reused through ref for every read. After the fourth
                    // record, GetNextAlignment returns false.
                    var alignment = new BamAlignment();
                    foreach (BamAlignment expected in Records)
                    {
                        Assert.True(reader.GetNextAlignment(ref alignment));
                        AssertSame(expected, alignment);
                        Assert.Equal("S1", alignment.GetStringTag(alignment.TagData, "RG"));
                    }
                    Assert.False(reader.GetNextAlignment(ref alignment));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void JumpFindsReferenceRegionAndUnplacedReadsWithAndWithoutIndex()
        {
            string folder = TempFolder();
            try
            {
                string sorted = Path.Combine(folder, "sorted.bam");
                // samtools sort orders by reference then position and puts unplaced reads last,
                // giving r1, r2, r3, r4. The index is needed for the first pass of the loop.
                Run("samtools", string.Format("sort -o \"{0}\" \"{1}\"", sorted, WriteBam(folder)));
                Run("samtools", "index \"" + sorted + "\"");

                foreach (bool withIndex in new[] { true, false })
                {
                    // The second pass deletes the .bai, so the same jumps must also work without
                    // an index.
                    if (!withIndex)
                        File.Delete(sorted + ".bai");
                    using (var reader = new BamReader(sorted))
                    {
                        var alignment = new BamAlignment();
                        Assert.True(reader.Jump(1, 0));
                        Assert.True(reader.GetNextAlignment(ref alignment));
                        Assert.Equal("r3", alignment.Name);

                        // r1 covers 99..120, so a jump to 150 lands on r2.
                        Assert.True(reader.Jump(0, 150));
                        // With the second argument true, the read comes back without its bases, as
                        // the Null check on Bases shows.
                        Assert.True(reader.GetNextAlignment(ref alignment, true));
                        Assert.Equal("r2", alignment.Name);
                        Assert.Null(alignment.Bases);

                        Assert.True(reader.Jump(0, 0));
                        Assert.True(reader.GetNextAlignment(ref alignment));
                        Assert.Equal("r1", alignment.Name);

                        // No chr1 read lies at or after 4000, so the jump fails and the following
                        // read attempt also returns false.
                        Assert.False(reader.Jump(0, 4000));
                        Assert.False(reader.GetNextAlignment(ref alignment));

                        // The unplaced r4 sorts last and must come back field for field as
                        // written.
                        Assert.True(reader.JumpToUnaligned());
                        Assert.True(reader.GetNextAlignment(ref alignment));
                        AssertSame(Records[3], alignment);
                    }
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CigarRulesForSpansOffsetsClipsAndCompression()
        {
            var cigar = new CigarAlignment("3S10M2D5M1I4M");
            Assert.Equal("3S10M2D5M1I4M", cigar.ToString());
            // Only M, D and N-type operations consume reference: 10 + 2 + 5 + 4 = 21. The soft
            // clip and the insertion add nothing.
            Assert.Equal(21u, cigar.GetReferenceSpan());
            // Reference 0 is the first M base, which comes after the 3 soft-clipped read bases.
            Assert.Equal(3, cigar.TranslateReferenceToReadOffset(0));
            Assert.Equal(-1, cigar.TranslateReferenceToReadOffset(10)); // deleted base
            // Reference 12 is just past the 2D; a deletion consumes no read bases, so the offset
            // is 3 + 10 = 13.
            Assert.Equal(13, cigar.TranslateReferenceToReadOffset(12));
            // Reference 12 to 16 map to read 13 to 17, and the 1I takes read 18, so reference 17
            // lands on read 19.
            Assert.Equal(19, cigar.TranslateReferenceToReadOffset(17)); // after the insertion
            Assert.Equal(-1, cigar.TranslateReferenceToReadOffset(21));
            Assert.Equal(3u, cigar.GetPrefixClip());
            // The result counts only the 2S at the end; the trailing 1H is not included.
            Assert.Equal(2u, new CigarAlignment("2H5M2S1H").GetSuffixClip());

            var uncompressed = new CigarAlignment("3M0I2M1D1D");
            // Dropping the zero-length 0I lets the neighbouring 3M and 2M merge into 5M, and the
            // two 1D become 2D.
            uncompressed.Compress();
            Assert.Equal("5M2D", uncompressed.ToString());
            Assert.Throws<FormatException>(() => new CigarAlignment("5Q"));
            Assert.Throws<FormatException>(() => new CigarAlignment("M5"));
        }
    }
}
