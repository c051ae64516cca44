/*
 * Tests drive the Smith-Waterman-Gotoh amplicon aligner end to end, call its static ClipCigar
 * helper directly, and compare AnnotationIntervalTree lookups with a brute-force scan. Each test
 * calls Aligner() for a fresh instance, so a setting changed in one test does not reach another.
 * Expected CIGARs, reference ends and edit distances follow from the 60-base Amplicon string and
 * the edits made to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.Alignment
{
    public class SmithWatermanTests
    {
        // 12-base probe tags at either end of a 60-base amplicon, as AmpliconAligner passes them.
        private const string Amplicon = "ACGTTGCATGTCGCATGATGCATGAGAGCTAGCTTCAGGTCAATCGGATCCTAGTTACGA";

        /// <summary>
        /// Allows indels of up to 10 bases and substitutions of up to 4% of the covered bases, with
        /// a separate 10% fraction tied to the 30-base short-read threshold; every read here is 40
        /// bases or longer.
        /// </summary>
        private static SmithWatermanGotoh Aligner()
        {
            return new SmithWatermanGotoh(new SWGAlignerParameters
            {
                MaxIndelLength = 10, MaxSubstitutionFraction = 0.04, MaxShortReadSubstitutionFraction = 0.1, ShortReadLengthThreshold = 30
            });
        }

        private static string Substitute(string read, params int[] offsets)
        {
            char[] bases = read.ToCharArray();
            // Offsets are zero-based and each becomes a mismatch: A turns to C and any other base
            // to A. Listing an offset twice flips it back to its original base.
            foreach (int offset in offsets) bases[offset] = bases[offset] == 'A' ? 'C' : 'A';
            return new string(bases);
        }

        [Fact]
        public void ReadWithAnInsertionAlignsAtTheAmpliconStart()
        {
            // A 40-base read made of amplicon bases 0-19, two inserted Cs, then bases 20-37. That
            // consumes 38 reference bases, so ReferenceEnd is 38, and the two inserted bases give
            // an edit distance of 2.
            string read = Amplicon.Substring(0, 20) + "CC" + Amplicon.Substring(20, 18);
            // The last argument is true only here, and this is the only result asserted to be on
            // the reverse strand.
            BamAmpliconAlignment result = Aligner().Align(Amplicon, read, 12, 12, true);

            Assert.Equal("20M2I18M", result.Alignment.CigarData.ToString());
            Assert.Equal(0, result.ReferenceBegin);
            Assert.Equal(38, result.ReferenceEnd);
            Assert.Equal(2, result.EditDistance);
            Assert.True(result.Alignment.IsReverseStrand());
        }

        [Fact]
        public void MismatchesClipsAndSubstitutionLimit()
        {
            var aligner = Aligner();
            // The substitution stays inside the M operation. Between the 12-base tags this read
            // covers 28 bases, and 1 of 28 is about 3.6%, which is under the 4% limit.
            var oneMismatch = aligner.Align(Amplicon, Substitute(Amplicon.Substring(0, 40), 25), 12, 12, false);
            Assert.Equal("40M", oneMismatch.Alignment.CigarData.ToString());
            Assert.Equal(1, oneMismatch.EditDistance);
            Assert.False(oneMismatch.Alignment.IsReverseStrand());

            // A read through the amplicon end into the adapter keeps the adapter soft-clipped.
            var readThrough = aligner.Align(Amplicon, Amplicon + "AGATCGGAAG", 12, 12, false);
            Assert.Equal("60M10S", readThrough.Alignment.CigarData.ToString());
            Assert.Equal(10, readThrough.NumClippedSuffixBases);
            // ReferenceEnd is 70 rather than 60 because the ten clipped adapter bases are counted
            // past the amplicon end.
            Assert.Equal(70, readThrough.ReferenceEnd);

            // Unaligned start bases are clipped over the amplicon start, or kept as mismatches.
            string badStart = "TTA" + Amplicon.Substring(3, 37);
            var clipped = aligner.Align(Amplicon, badStart, 12, 12, false);
            Assert.Equal("3S37M", clipped.Alignment.CigarData.ToString());
            Assert.Equal(3, clipped.NumClippedPrefixBases);
            Assert.Equal(0, clipped.ReferenceBegin);
            // The setting stays off for the rest of this test, including the final null check.
            aligner.SoftClipUnalignedStartBases = false;
            Assert.Equal("40M", aligner.Align(Amplicon, badStart, 12, 12, false).Alignment.CigarData.ToString());

            // Four substitutions between the tags are over 4% of the 28 target bases covered.
            Assert.Null(aligner.Align(Amplicon, Substitute(Amplicon.Substring(0, 40), 15, 20, 25, 30), 12, 12, false));
        }

        [Fact]
        public void ClipCigarCountsPositionsFromTheUnclippedStart()
        {
            var cigar = new DoubleLinkedList<CigarOp>();
            foreach (CigarOp op in new CigarAlignment("5S10M2D10M")) cigar.AddLast(op);
            uint readBases;

            // Position 8 counts from the unclipped start, so the 5 clipped bases plus 3 matched
            // ones become 8S. That clips 3 read bases, and the 3 returned is the reference bases
            // removed.
            Assert.Equal(3, SmithWatermanGotoh.ClipCigar(ref cigar, 8, false, out readBases));
            Assert.Equal("8S7M2D10M", string.Concat(cigar));
            Assert.Equal(3u, readBases);

            // A deletion left at the new start goes into the clip with its reference bases.
            Assert.Equal(9, SmithWatermanGotoh.ClipCigar(ref cigar, 15, false, out readBases));
            // Seven more matched bases join the clip, and the 2D left at the new start goes with
            // them. So the call returns 7 + 2 = 9 reference bases while clipping only 7 read
            // bases.
            Assert.Equal("15S10M", string.Concat(cigar));
            Assert.Equal(7u, readBases);

            // A target of 4 lies inside the existing 15S, so nothing changes and 0 is returned.
            Assert.Equal(0, SmithWatermanGotoh.ClipCigar(ref cigar, 4, false, out readBases));
            Assert.Equal("15S10M", string.Concat(cigar));
        }

        [Fact]
        public void IntervalTreeFindsWhatABruteForceScanFinds()
        {
            var random = new Random(7);
            var tree = new AnnotationIntervalTree();
            var stored = new List<AnnotationInterval>();
            for (int i = 0; i < 300; i++)
            {
                int begin = random.Next(1, 5000);
                // Every third interval is on chr2; each begins at 1-4999, spans up to 299 more
                // bases and carries its insertion number as index.
                var interval = new AnnotationInterval(i % 3 == 0 ? "chr2" : "chr1", begin, begin + random.Next(0, 300), i);
                tree.Insert(interval);
                stored.Add(interval);
            }
            // The same interval again joins the stored one's indices.
            tree.Insert(new AnnotationInterval(stored[4].Reference, stored[4].Begin, stored[4].End, 1000));
            // The list keeps the duplicate as its own entry, so the brute-force result holds both
            // 4 and 1000, and the tree must return both from one stored interval.
            stored.Add(new AnnotationInterval(stored[4].Reference, stored[4].Begin, stored[4].End, 1000));

            for (int q = 0; q < 200; q++)
            {
                int begin = random.Next(1, 5300);
                // Even queries are random ranges, some beginning past every stored interval. Odd
                // queries reuse a stored interval so that Perfect matches also occur.
                var query = q % 2 == 0
                    ? new AnnotationInterval(q % 3 == 0 ? "chr2" : "chr1", begin, begin + random.Next(0, 100))
                    : stored[random.Next(stored.Count)];
                foreach (var behavior in new[] { OverlapBehavior.Any, OverlapBehavior.Perfect })
                {
                    var expected = stored.Where(s => s.Overlaps(query, behavior, 0)).Select(s => s.Indices[0]).OrderBy(i => i).ToList();
                    var found = new List<int>();
                    tree.GetAllOverlappingIndices(query, ref found, behavior);
                    Assert.Equal(expected, found.OrderBy(i => i).ToList());
                    Assert.Equal(expected.Count > 0, tree.Overlaps(query, behavior));
                }
            }
            Assert.False(tree.Overlaps(new AnnotationInterval("chrX", 1, 10000), OverlapBehavior.Any));
        }
    }
}
