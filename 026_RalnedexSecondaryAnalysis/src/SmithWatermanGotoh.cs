using System;
using System.Collections.Generic;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Limits of an amplicon alignment. MaxIndelLength is the band: the alignment keeps within
    /// that many bases of the diagonal that starts at the amplicon start. The substitution
    /// fractions cap the mismatches between the probe tags, the short-read one for reads shorter
    /// than ShortReadLengthThreshold.
    /// </summary>
    public class SWGAlignerParameters
    {
        public int MaxIndelLength = 10;
        public double MaxSubstitutionFraction = 0.04;
        public double MaxShortReadSubstitutionFraction = 0.1;
        public int ShortReadLengthThreshold = 30;
    }

    /// <summary>
    /// Banded Smith-Waterman alignment with affine (Gotoh) gaps of a read against an amplicon
    /// sequence in read orientation. The read starts with the probe tag that starts the amplicon,
    /// so the alignment is anchored there: it begins at the amplicon start or, when unaligned
    /// start bases are soft-clipped, on the same diagonal after them. Its end is local. This class
    /// reuses its buffers between calls, so one instance must not run two Align calls at the same
    /// time.
    /// </summary>
    public class SmithWatermanGotoh
    {
        const int MatchScore = 10;
        const int MismatchScore = -9;
        const int GapOpenPenalty = 15;
        const int GapExtendPenalty = 7;
        const int NegativeInfinity = int.MinValue / 2;

        // Trace bits of one cell: which state the best score came from, whether each gap state
        // extends the gap of the cell before, and whether the match state starts the alignment.
        const byte FromInsertion = 1;
        const byte FromDeletion = 2;
        const byte InsertionExtends = 4;
        const byte DeletionExtends = 8;
        const byte MatchStarts = 16;

        private readonly SWGAlignerParameters _parameters;
        private int[] _best = new int[0];
        private int[] _insertion = new int[0];
        private int[] _deletion = new int[0];
        private byte[] _trace = new byte[0];

        public bool ForbidAnchoringWithSoftClip { get; set; }
        public bool SoftClipUnalignedStartBases = true;
        public bool SoftClipUnalignedEndBases = true;

        public SmithWatermanGotoh(SWGAlignerParameters parameters)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Aligns the read to the amplicon. tagLength and tagRevLength are the lengths of the probe
        /// tags at the start and the end of the amplicon. Read bases after the alignment end are
        /// soft-clipped: all that pass the amplicon end, and, when SoftClipUnalignedEndBases is
        /// set, any that would lower the score. ForbidAnchoringWithSoftClip keeps a start clip
        /// inside the start tag. ReferenceBegin and ReferenceEnd (exclusive) are amplicon offsets
        /// that count the clipped bases as if aligned, and SingleEndAlignmentQuality is the score.
        /// Returns null when nothing aligns or the read has more substitutions between the tags
        /// than the parameters allow.
        /// </summary>
        public BamAmpliconAlignment Align(string reference, string read, int tagLength, int tagRevLength, bool reverse)
        {
            int refLength = reference.Length;
            int readLength = read.Length;
            int band = Math.Max(0, _parameters.MaxIndelLength);
            int width = 2 * band + 1;
            int maxStartClip = !SoftClipUnalignedStartBases ? 0 : ForbidAnchoringWithSoftClip ? Math.Max(0, tagLength - 1) : readLength - 1;
            Allocate((refLength + 1) * width);

            int endScore = NegativeInfinity, endRef = -1, endRead = -1;
            for (int i = 0; i <= refLength; i++)
            {
                int last = Math.Min(readLength, i + band);
                for (int j = Math.Max(0, i - band); j <= last; j++)
                {
                    int cell = i * width + j - i + band;
                    int match = NegativeInfinity, insertion = NegativeInfinity, deletion = NegativeInfinity;
                    byte trace = 0;
                    if (i > 0 && j > 0)
                    {
                        int previous = _best[cell - width];
                        // A start at (k, k) leaves the first k read bases over the first k
                        // amplicon bases as a soft clip.
                        if (i - 1 == j - 1 && j - 1 <= maxStartClip && previous < 0)
                        {
                            previous = 0;
                            trace |= MatchStarts;
                        }
                        if (previous > NegativeInfinity / 2)
                            match = previous + (reference[i - 1] == read[j - 1] ? MatchScore : MismatchScore);
                    }
                    if (j > 0 && j > i - band)
                    {
                        int open = _best[cell - 1] - GapOpenPenalty;
                        int extend = _insertion[cell - 1] - GapExtendPenalty;
                        insertion = Math.Max(NegativeInfinity, Math.Max(open, extend));
                        if (extend > open) trace |= InsertionExtends;
                    }
                    if (i > 0 && j < i + band)
                    {
                        int above = cell - width + 1;
                        int open = _best[above] - GapOpenPenalty;
                        int extend = _deletion[above] - GapExtendPenalty;
                        deletion = Math.Max(NegativeInfinity, Math.Max(open, extend));
                        if (extend > open) trace |= DeletionExtends;
                    }

                    // On a tie the match wins, which leaves indels at their leftmost place.
                    int best = match;
                    if (insertion > best) { best = insertion; trace |= FromInsertion; }
                    if (deletion > best) { best = deletion; trace = (byte)((trace & ~FromInsertion) | FromDeletion); }
                    _best[cell] = best;
                    _insertion[cell] = insertion;
                    _deletion[cell] = deletion;
                    _trace[cell] = trace;

                    bool canEnd = SoftClipUnalignedEndBases || j == readLength || i == refLength;
                    if (canEnd && match > NegativeInfinity / 2 && match > endScore)
                    {
                        endScore = match;
                        endRef = i;
                        endRead = j;
                    }
                }
            }
            if (endScore <= 0) return null;
            return TraceBack(reference, read, width, band, endRef, endRead, endScore, tagLength, tagRevLength, reverse);
        }

        private BamAmpliconAlignment TraceBack(string reference, string read, int width, int band, int i, int j,
            int score, int tagLength, int tagRevLength, bool reverse)
        {
            int endRef = i, endRead = j;
            int targetEnd = reference.Length - tagRevLength;
            int editDistance = 0, substitutions = 0, targetBases = 0;
            var ops = new List<CigarOp>();
            char state = 'M';
            while (true)
            {
                byte trace = _trace[i * width + j - i + band];
                if (ops.Count > 0 && ops[ops.Count - 1].Type == state)
                    ops[ops.Count - 1] = new CigarOp(state, ops[ops.Count - 1].Length + 1);
                else
                    ops.Add(new CigarOp(state, 1));

                if (state == 'M')
                {
                    bool inTarget = i - 1 >= tagLength && i - 1 < targetEnd;
                    if (inTarget) targetBases++;
                    if (reference[i - 1] != read[j - 1])
                    {
                        editDistance++;
                        if (inTarget) substitutions++;
                    }
                    i--;
                    j--;
                    if ((trace & MatchStarts) != 0) break;
                    state = StateOf(_trace[i * width + j - i + band]);
                }
                else if (state == 'I')
                {
                    editDistance++;
                    j--;
                    if ((trace & InsertionExtends) == 0) state = StateOf(_trace[i * width + j - i + band]);
                }
                else
                {
                    editDistance++;
                    i--;
                    if ((trace & DeletionExtends) == 0) state = StateOf(_trace[i * width + j - i + band]);
                }
            }

            double fraction = read.Length < _parameters.ShortReadLengthThreshold
                ? _parameters.MaxShortReadSubstitutionFraction
                : _parameters.MaxSubstitutionFraction;
            if (substitutions > fraction * targetBases) return null;

            int prefixClip = j;
            int suffixClip = read.Length - endRead;
            var cigar = new CigarAlignment();
            cigar.Add(new CigarOp('S', (uint)prefixClip));
            for (int k = ops.Count - 1; k >= 0; k--) cigar.Add(ops[k]);
            cigar.Add(new CigarOp('S', (uint)suffixClip));
            cigar.Compress();

            var result = new BamAmpliconAlignment
            {
                EditDistance = editDistance,
                NumClippedPrefixBases = prefixClip,
                NumClippedSuffixBases = suffixClip,
                ReferenceBegin = i - prefixClip,
                ReferenceEnd = endRef + suffixClip,
                SingleEndAlignmentQuality = score
            };
            result.Alignment.CigarData = cigar;
            result.Alignment.SetIsReverseStrand(reverse);
            return result;
        }

        private static char StateOf(byte trace)
        {
            if ((trace & FromInsertion) != 0) return 'I';
            if ((trace & FromDeletion) != 0) return 'D';
            return 'M';
        }

        private void Allocate(int cells)
        {
            if (_best.Length < cells)
            {
                _best = new int[cells];
                _insertion = new int[cells];
                _deletion = new int[cells];
                _trace = new byte[cells];
            }
            // Cells outside the band are read as neighbours, so everything starts unreachable.
            for (int k = 0; k < cells; k++)
            {
                _best[k] = _insertion[k] = _deletion[k] = NegativeInfinity;
            }
        }

        /// <summary>
        /// Clips the start of a CIGAR up to the given number of positions from its unclipped
        /// start: leading clips count, M, D and N bases count one each, and I bases fold into the
        /// clip. An indel left at the new start folds in too. The clip is soft, or hard when
        /// hardClip is set (the caller then drops those bases from the read). Returns the
        /// reference bases newly clipped; clippedReadBases gives the read bases newly clipped.
        /// To clip the end, reverse the list before and after.
        /// </summary>
        public static int ClipCigar(ref DoubleLinkedList<CigarOp> cigar, int positions, bool hardClip, out uint clippedReadBases)
        {
            clippedReadBases = 0;
            int clippedReferenceBases = 0;
            uint clipLength = 0;
            var hardClips = new List<CigarOp>();
            while (cigar.First != null && (cigar.First.Value.Type == 'S' || cigar.First.Value.Type == 'H'))
            {
                CigarOp op = cigar.First.Value;
                cigar.RemoveFirst();
                positions -= (int)op.Length;
                if (op.Type == 'H' && !hardClip) hardClips.Add(op);
                else clipLength += op.Length;
            }

            bool clipped = false;
            while (cigar.First != null && (positions > 0 || clipped && !cigar.First.Value.IsReadSpan() || clipped && cigar.First.Value.Type == 'I'))
            {
                CigarOp op = cigar.First.Value;
                cigar.RemoveFirst();
                uint take = op.IsReferenceSpan() && positions > 0 ? Math.Min(op.Length, (uint)positions) : op.Length;
                if (op.IsReferenceSpan())
                {
                    positions -= (int)take;
                    clippedReferenceBases += (int)take;
                }
                if (op.IsReadSpan()) clippedReadBases += take;
                if (take < op.Length) cigar.AddFirst(new CigarOp(op.Type, op.Length - take));
                clipped = true;
            }

            if (clipLength + clippedReadBases > 0)
                cigar.AddFirst(new CigarOp(hardClip ? 'H' : 'S', clipLength + clippedReadBases));
            for (int k = hardClips.Count - 1; k >= 0; k--)
                cigar.AddFirst(hardClips[k]);
            return clippedReferenceBases;
        }
    }
}
