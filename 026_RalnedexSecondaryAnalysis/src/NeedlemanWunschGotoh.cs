/*
 * Aligns a read against a reference with affine gap costs, keeping the whole read but letting the
 * aligned stretch of reference start and end anywhere, and letting the read's ends hang past the
 * reference's ends. Align encodes both strings through a lookup table and sizes the buffers in
 * Initialize. NeedlemanWunschGotohForward then fills a row-major pointer and gap-length matrix
 * while keeping only one row of scores. BackTrace walks those pointers back from the best cell in
 * the last read column to build the gapped strings, the edit distance and the reference
 * coordinates. The buffers are instance fields that are reused and grown across calls, so calls on
 * one instance share them.
 */
using System;

namespace Ralnedex.SecondaryAnalysis
{
    public class NeedlemanWunschGotoh
    {
        const char Gap = '-';

        /// <summary>
        /// Traceback moves stored per cell in _pointers; Stop ends the walk, and Left and Up are
        /// paired with a run length in _refGapLengths.
        /// </summary>
        const byte DirectionsStop = 0;
        const byte DirectionsLeft = 1;
        const byte DirectionsDiagonal = 2;
        const byte DirectionsUp = 3;

        /// <summary>
        /// Codes produced by _baseToNumLut; every character not set in the constructor maps to
        /// BaseN.
        /// </summary>
        const byte BaseA = 0;
        const byte BaseC = 1;
        const byte BaseG = 2;
        const byte BaseT = 3;
        const byte BaseGap = 4;
        const byte BaseN = 5;

        const float FloatNegativeInfinity = -1e30f;

        /// <summary>
        /// Penalties are stored as positive numbers and subtracted in the forward pass;
        /// SetScoringScheme replaces all four.
        /// </summary>
        private float _matchScore = 10.0f;
        private float _mismatchScore = -9.0f;
        private float _gapOpenPenalty = 15.0f;
        private float _gapExtendPenalty = 6.66f;
        private readonly byte[] _baseToNumLut;


        const int DefaultReadSize = 150;
        /// <summary>
        /// Cell count of the allocated _pointers and _refGapLengths; it only grows, so a smaller
        /// alignment reuses the larger arrays.
        /// </summary>
        private int _currentMatrixSize;
        /// <summary>
        /// Capacity of the reversed output buffers, which is the longest possible alignment
        /// (reference length plus read length).
        /// </summary>
        private int _seqLenSum;

        private ushort[] _refGapLengths;
        private ushort[] _readGapLengths;

        /// <summary>
        /// Per read column, the best score of a vertical gap (reference bases against read gaps)
        /// ending in the current row; _readGapLengths holds its run length.
        /// </summary>
        private float[] _readGapExtendScores;
        /// <summary>
        /// A single score row: entries left of the current read column already hold the current
        /// row, the rest still hold the previous row.
        /// </summary>
        private float[] _readScores;

        /// <summary>
        /// Row-major with one row per reference position and one column per read position, so cell
        /// (r, c) sits at r * readMatrixLen + c.
        /// </summary>
        private byte[] _pointers;
        private char[] _reversedReference;
        private char[] _reversedRead;

        byte[] _refBases;
        byte[] _readBases;

        public NeedlemanWunschGotoh()
        {
            _currentMatrixSize = 0;
            _seqLenSum = 0;

            // Starting capacity only; ConvertSequence replaces these arrays when an input is
            // longer.
            _refBases = new byte[DefaultReadSize];
            _readBases = new byte[DefaultReadSize];
            _readGapLengths = new ushort[NeedlemanWunschGotoh.DefaultReadSize + 1];

            _baseToNumLut = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                _baseToNumLut[i] = BaseN;
            }
            _baseToNumLut[(int)'a'] = _baseToNumLut[(int)'A'] = BaseA;
            _baseToNumLut[(int)'c'] = _baseToNumLut[(int)'C'] = BaseC;
            _baseToNumLut[(int)'g'] = _baseToNumLut[(int)'G'] = BaseG;
            _baseToNumLut[(int)'t'] = _baseToNumLut[(int)'T'] = BaseT;
            _baseToNumLut[(int)'-'] = BaseGap;

        }

        /// <summary>
        /// Align the two input sequences
        /// </summary>
        /// <param name="referenceBases">reference sequence as a string</param>
        /// <param name="readBases">read sequence as a string</param>
        /// <param name="leftAlignReadBasesInIndel">flag indicates whether the inserted or deleted
        /// read bases should be forced to the left hand side of the alignment.</param>
        /// <returns>
        /// SequenceAlignment object (in which the aligned sequences are returned)
        /// </returns>
        public SequenceAlignment Align(string referenceBases,
                                       string readBases,
                                       bool leftAlignReadBasesInIndel)
        {
            if (string.IsNullOrEmpty(referenceBases) || string.IsNullOrEmpty(readBases))
                throw new System.ApplicationException("Tried to align an empty read.");

            ConvertSequence(referenceBases, ref _refBases);
            ConvertSequence(readBases, ref _readBases);

            int refMatrixLen = referenceBases.Length;
            int readMatrixLen = readBases.Length;
            // The extra row and column stand for "no bases consumed yet", so cell (r, c) covers
            // the first r reference bases and the first c read bases.
            int refMatrixLenAdustedForGapOpen = refMatrixLen + 1;
            int readMatrixLenAdustedForGapOpen = readMatrixLen + 1;
            Initialize(refMatrixLenAdustedForGapOpen, readMatrixLenAdustedForGapOpen);

            NeedlemanWunschGotohResult result = NeedlemanWunschGotohForward(refMatrixLenAdustedForGapOpen, readMatrixLenAdustedForGapOpen, leftAlignReadBasesInIndel);
            return BackTrace(result, referenceBases, readBases, readMatrixLenAdustedForGapOpen);

        }


        private SequenceAlignment BackTrace(NeedlemanWunschGotohResult result, string referenceBases, string readBases, int readMatrixLen)
        {
            int j = 0;
            int editDistance = 0;
            int refBeginOffset = 0;
            int refEndOffset = 0;
            int i = result.BestRefPos;
            int read_pos = result.BestReadPos;
            // Offset of the current reference row; it is lowered by one row stride for each
            // reference base consumed.
            int currentPos = i * readMatrixLen;

            bool traceBackCond = true;
            while (traceBackCond)
            {
                switch (_pointers[currentPos + read_pos])
                {
                    case DirectionsDiagonal:
                        // Pre-decrement because cell index r covers reference base r - 1; a
                        // diagonal step consumes one base of each sequence.
                        char refBase = referenceBases[--i];
                        char queryBase = readBases[--read_pos];
                        currentPos -= readMatrixLen;
                        _reversedReference[j] = refBase;
                        _reversedRead[j++] = queryBase;

                        // Compares the original characters, not the encoded bases used for
                        // scoring.
                        if (refBase != queryBase)
                        {
                            editDistance++;
                        }
                        break;

                    case DirectionsStop:
                        {
                            traceBackCond = false;
                            break;
                        }
                    case DirectionsUp:
                        {
                            // Up consumes reference bases against read gaps; each one adds to the
                            // edit distance.
                            uint insertionLength = _refGapLengths[currentPos + read_pos];
                            for (uint k = 0; k < insertionLength; k++)
                            {
                                _reversedReference[j] = referenceBases[--i];
                                _reversedRead[j++] = Gap;
                                currentPos -= readMatrixLen;
                                editDistance++;
                            }
                        }
                        break;

                    case DirectionsLeft:
                        {
                            uint deletionLength = _refGapLengths[currentPos + read_pos];
                            bool isEndGap = false;
                            // A Left run found at the very first traceback step lies at the
                            // alignment's end, so its length becomes the right overhang.
                            if (j == 0)
                            {
                                refEndOffset = (int)deletionLength;
                                isEndGap = true;
                            }

                            // A Left run taken in row 0 lies before the reference begins, so its
                            // length becomes the left overhang.
                            if (i == 0)
                            {
                                refBeginOffset = (int)deletionLength;
                                isEndGap = true;
                            }

                            for (uint k = 0; k < deletionLength; k++)
                            {
                                _reversedReference[j] = Gap;
                                _reversedRead[j++] = readBases[--read_pos];
                            }

                            // Overhanging read bases at either end are left out of the edit
                            // distance; interior read-only runs count.
                            if (!isEndGap)
                            {
                                editDistance += (int)deletionLength;
                            }
                            break;
                        }
                }
            }

            // The buffers were filled from the alignment's end backwards.
            Array.Reverse(_reversedReference, 0, j);
            Array.Reverse(_reversedRead, 0, j);
            // ReferenceBegin and ReferenceEnd are 0-based inclusive bounds of the reference bases
            // used; the Pos variants extend them by the overhangs, so a read with 3 leading
            // overhanging bases aligned from reference index 0 gets ReferencePosBegin -3.
            var sa = new SequenceAlignment
            {
                AlignedReadBases = new string(_reversedRead, 0, j),
                AlignedReferenceBases = new string(_reversedReference, 0, j),
                EditDistance = editDistance,
                NeedlemanWunschScore = result.BestScore,
                ReferenceBegin = i,
                ReferenceEnd = result.BestRefPos - 1,
                ReferencePosBegin = i - refBeginOffset,
                ReferencePosEnd = result.BestRefPos + refEndOffset - 1
            };

            return sa;
        }
        private struct NeedlemanWunschGotohResult
        {

            public int BestRefPos;
            public int BestReadPos;
            public float BestScore;

        }

        /// <summary>
        /// Fills the pointer matrix row by row and returns the best-scoring cell in the last read
        /// column; the reference prefix is free because every row starts at score 0 with a Stop
        /// pointer.
        /// </summary>
        private NeedlemanWunschGotohResult NeedlemanWunschGotohForward(int refMatrixLen, int readMatrixLen, bool leftAlignReadBasesInIndel)
        {
            var result = new NeedlemanWunschGotohResult() { BestScore = NeedlemanWunschGotoh.FloatNegativeInfinity };
            // Despite the names, rightRefPos is the last read column and rightReadPos is the last
            // reference row.
            int rightRefPos = readMatrixLen - 1;
            int rightReadPos = refMatrixLen - 1;

            int refPos = 1;
            int currentPos = readMatrixLen;
            while (refPos < refMatrixLen)
            {
                float refGapExtendScore = NeedlemanWunschGotoh.FloatNegativeInfinity;
                float previousReadScore = 0.0f;
                ushort refGapExtendLength = 0;
                float currMatchScore;
                float diagonalScore, refGapOpenScore, readGapExtendScore, readGapOpenScore;
                int readPos;
                // In the last reference row, horizontal moves add read bases past the reference
                // end, so they cost nothing there.
                bool isRightReadMatrixEdge = refPos == rightReadPos;

                // Column 0 means no read bases consumed yet; scoring it 0 in every row lets the
                // alignment start at any reference position.
                _readScores[0] = 0.0f; // First base in row has no left

                readPos = 1;
                int pointerPos = currentPos + 1;
                while (readPos < readMatrixLen)
                {
                    //Diagonal (read and ref inc)

                    currMatchScore = (_refBases[refPos - 1] == _readBases[readPos - 1]) ? _matchScore : _mismatchScore;
                    // previousReadScore holds the previous row's score one column to the left,
                    // which is the diagonal predecessor.
                    diagonalScore = previousReadScore + currMatchScore;  //ref and read inc
                                                                         // Left (read inc)
                    refGapOpenScore = refGapExtendScore - _gapExtendPenalty;
                    // Opening charges only the open penalty, while each further base of the run
                    // charges the extend penalty.
                    readGapOpenScore = _readScores[readPos - 1] - _gapOpenPenalty;
                    if (isRightReadMatrixEdge)
                    {
                        refGapOpenScore = refGapExtendScore;
                        readGapOpenScore = _readScores[readPos - 1];
                    }

                    // On a tie the running horizontal gap is extended rather than reopened.
                    if (refGapOpenScore >= readGapOpenScore)
                    {
                        refGapExtendScore = refGapOpenScore;
                        ++refGapExtendLength;
                    }
                    else
                    {
                        refGapExtendScore = readGapOpenScore;
                        refGapExtendLength = 1;
                    }



                    //Vertical (ref inc)
                    readGapExtendScore = _readGapExtendScores[readPos] - _gapExtendPenalty;
                    readGapOpenScore = _readScores[readPos] - _gapOpenPenalty;

                    // On a tie the vertical gap is reopened with length 1.
                    if (readGapExtendScore > readGapOpenScore)
                    {
                        _readGapExtendScores[readPos] = readGapExtendScore;
                        _readGapLengths[readPos]++;
                    }
                    else
                    {
                        _readGapExtendScores[readPos] = readGapOpenScore;
                        _readGapLengths[readPos] = 1;
                    }


                    // Saved before this column is overwritten, so it serves as the diagonal score
                    // for the next column.
                    previousReadScore = _readScores[readPos];

                    // Tie order between the moves: in this branch a gap is kept unless the
                    // diagonal is strictly better, with Up beating Left; in the other branch the
                    // diagonal wins ties and Up beats Left.
                    if (leftAlignReadBasesInIndel)
                    {
                        readGapOpenScore = _readGapExtendScores[readPos];
                        _pointers[pointerPos] = DirectionsUp;
                        _refGapLengths[pointerPos] = _readGapLengths[readPos];
                        if (refGapExtendScore > readGapOpenScore)
                        {
                            readGapOpenScore = refGapExtendScore;
                            _pointers[pointerPos] = DirectionsLeft;
                            _refGapLengths[pointerPos] = refGapExtendLength;
                        }
                        if (diagonalScore > readGapOpenScore)
                        {
                            readGapOpenScore = diagonalScore;
                            _pointers[pointerPos] = DirectionsDiagonal;
                        }
                    }
                    else
                    {
                        readGapOpenScore = diagonalScore;
                        _pointers[pointerPos] = DirectionsDiagonal;
                        if (_readGapExtendScores[readPos] > readGapOpenScore)
                        {
                            readGapOpenScore = _readGapExtendScores[readPos];
                            _pointers[pointerPos] = DirectionsUp;
                            _refGapLengths[pointerPos] = _readGapLengths[readPos];
                        }
                        if (refGapExtendScore > readGapOpenScore)
                        {
                            readGapOpenScore = refGapExtendScore;
                            _pointers[pointerPos] = DirectionsLeft;
                            _refGapLengths[pointerPos] = refGapExtendLength;
                        }
                    }

                    // This value feeds the next row's vertical and diagonal moves and the next
                    // column's horizontal move.
                    _readScores[readPos] = readGapOpenScore;



                    //Update the best when it is found
                    if (readPos == rightRefPos && readGapOpenScore > result.BestScore)
                    {
                        // Only cells in the last read column are candidates, so the whole read is
                        // always aligned, and strict > keeps the earliest row on ties. For
                        // reference "AC" and read "A" with the default scores, row 1 scores 10 and
                        // row 2 scores 0, so the alignment is A over A with ReferenceEnd 0.
                        result.BestRefPos = refPos;
                        result.BestReadPos = readPos;
                        result.BestScore = _readScores[readPos];
                    }

                    ++readPos;
                    ++pointerPos;
                }

                ++refPos;
                currentPos += readMatrixLen;
            }

            return result;
        }

        /// <summary>
        /// Must run before each forward pass: it grows the shared buffers and resets the score row
        /// and the matrix borders, but it leaves interior cells from earlier calls to be
        /// overwritten.
        /// </summary>
        private void Initialize(int refMatrixLen, int readMatrixLen)
        {
            if (refMatrixLen * readMatrixLen > _currentMatrixSize)
            {
                _currentMatrixSize = refMatrixLen * readMatrixLen;
                _pointers = new byte[_currentMatrixSize];
                _refGapLengths = new ushort[_currentMatrixSize];
            }
            // Row 0 scores stay 0 and vertical gap scores start at minus infinity, so the first
            // row always opens a fresh vertical gap; this also resets stale _readGapLengths.
            _readScores = new float[readMatrixLen];
            _readGapExtendScores = new float[readMatrixLen];

            int i;
            for (i = 0; i < readMatrixLen; i++)
            {
                _readScores[i] = 0.0f;
                _readGapExtendScores[i] = NeedlemanWunschGotoh.FloatNegativeInfinity;
            }

            // Row 0 is a run of Left moves whose length equals the column, so the traceback
            // consumes the leading read bases as overhang in one step.
            _pointers[0] = DirectionsStop;
            for (i = 1; i < readMatrixLen; i++)
            {
                _pointers[i] = DirectionsLeft;
                _refGapLengths[i] = (ushort)i;
            }

            // Column 0 of every reference row is Stop, which ends the traceback wherever the read
            // runs out.
            i = 1;
            int j = readMatrixLen;
            while (i < refMatrixLen)
            {
                _pointers[j] = DirectionsStop;
                _refGapLengths[j] = (ushort)i;
                ++i;
                j += readMatrixLen;
            }
            if (readMatrixLen > _readGapLengths.Length)
            {
                _readGapLengths = new ushort[readMatrixLen];
            }
            // For a 3-base reference and a 2-base read this is 4 + 3 - 2 = 5, the longest path of
            // one base per step.
            int tempSeqLenSum = refMatrixLen + readMatrixLen - 2;

            if (tempSeqLenSum > _seqLenSum)
            {
                _seqLenSum = tempSeqLenSum;
                _reversedReference = new char[_seqLenSum];
                _reversedRead = new char[_seqLenSum];
            }

        }

        /// <summary>
        /// Applies to later Align calls; penalties are expected as positive amounts because the
        /// forward pass subtracts them.
        /// </summary>
        public void SetScoringScheme(float matchScore, float mismatchScore, float gapOpenPenalty, float gapExtendPenalty)
        {
            _matchScore = matchScore;
            _mismatchScore = mismatchScore;
            _gapOpenPenalty = gapOpenPenalty;
            _gapExtendPenalty = gapExtendPenalty;
        }
        /// <summary>
        /// b is passed by ref so a replaced, larger array is stored back into the field; only the
        /// first s.Length entries are written, and the forward pass reads no further.
        /// </summary>
        private void ConvertSequence(string s, ref byte[] b)
        {
            char[] charArray = s.ToCharArray();
            int n = charArray.Length;
            if (n > b.Length)
            {
                b = new byte[n];
            }
            for (int i = 0; i < n; ++i)
            {
                b[i] = _baseToNumLut[charArray[i]];
            }
        }
    }
}
