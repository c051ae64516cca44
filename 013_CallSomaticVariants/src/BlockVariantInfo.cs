using System.Collections.Generic;
using SequencingFiles;
using VariantType = CallSomaticVariants.SomaticVariantInfo.SomaticVariantType;

namespace CallSomaticVariants
{
    /// <summary>
    /// The pile-up of one stretch of a chromosome: base calls per position and read direction
    /// (four a position: A, C, G, T), the base calls that went into phased SNPs, the sum of the
    /// counted calls' error probabilities, and the read support of each insertion, deletion and
    /// phased SNP, keyed by the position that owns it (the anchor base of an indel, the first
    /// changed base of a phased SNP).
    /// </summary>
    public class BlockVariantInfo
    {
        public const string Channels = "ACGT";

        public readonly string Chromosome;
        public readonly int StartPosition_ZeroBased;
        public readonly int[] ForwardReadCounts;
        public readonly int[] ReverseReadCounts;
        public readonly int[] PhasedSnpForwardReadCounts;
        public readonly int[] PhasedSnpReverseReadCounts;
        public readonly double[] SumPValues;
        public readonly Dictionary<(int Index, VariantType Type, string Reference, string Alternate), int[]> Candidates =
            new Dictionary<(int, VariantType, string, string), int[]>();

        public BlockVariantInfo(string chromosome, int start, int length)
        {
            Chromosome = chromosome;
            StartPosition_ZeroBased = start;
            ForwardReadCounts = new int[length * 4];
            ReverseReadCounts = new int[length * 4];
            PhasedSnpForwardReadCounts = new int[length];
            PhasedSnpReverseReadCounts = new int[length];
            SumPValues = new double[length];
        }

        public int Length { get { return SumPValues.Length; } }

        /// <summary>
        /// Adds the part of a read that falls in the block. reference holds the chromosome's bases.
        /// </summary>
        public void AddRead(BamAlignment read, string reference, ApplicationOptions options)
        {
            bool reverse = read.IsReverseStrand();
            int refPos = read.Position;
            int readPos = 0;
            bool anchored = false;
            foreach (CigarOp op in read.CigarData)
            {
                int length = (int)op.Length;
                switch (op.Type)
                {
                    case 'M':
                    case '=':
                    case 'X':
                        AddAlignedBases(read, reference, refPos, readPos, length, reverse, options);
                        anchored = true;
                        refPos += length;
                        readPos += length;
                        break;
                    case 'I':
                        if (anchored)
                            AddCandidate(refPos - 1, VariantType.Insertion, reference.Substring(refPos - 1, 1),
                                reference[refPos - 1] + read.Bases.Substring(readPos, length), reverse);
                        readPos += length;
                        break;
                    case 'D':
                        if (anchored && refPos + length <= reference.Length)
                            AddCandidate(refPos - 1, VariantType.Deletion, reference.Substring(refPos - 1, length + 1),
                                reference.Substring(refPos - 1, 1), reverse);
                        refPos += length;
                        break;
                    case 'N':
                        refPos += length;
                        break;
                    case 'S':
                        readPos += length;
                        break;
                }
            }
        }

        /// <summary>
        /// Counts an aligned stretch. With PhaseSNPs, two or more mismatches within
        /// MaxPhaseSNPLength bases make one phased SNP, whose bases count as its coverage only.
        /// </summary>
        private void AddAlignedBases(BamAlignment read, string reference, int refPos, int readPos, int length, bool reverse, ApplicationOptions options)
        {
            for (int i = 0; i < length; i++)
            {
                int last = i;
                if (options.PhaseSNPs && IsMismatch(read, reference, refPos + i, readPos + i, options))
                {
                    for (int k = i + 1; k < length && k - i < options.MaxPhaseSNPLength; k++)
                    {
                        if (IsMismatch(read, reference, refPos + k, readPos + k, options))
                            last = k;
                    }
                }
                if (last == i)
                {
                    AddBase(refPos + i, read.Bases[readPos + i], read.Qualities[readPos + i], reverse, options);
                    continue;
                }
                // Keyed like the indels, at the base before the first change.
                AddCandidate(refPos + i - 1, VariantType.PhasedSNP, reference.Substring(refPos + i, last - i + 1),
                    read.Bases.Substring(readPos + i, last - i + 1), reverse);
                for (int k = i; k <= last; k++)
                {
                    int index = refPos + k - StartPosition_ZeroBased;
                    if (index < 0 || index >= Length)
                        continue;
                    (reverse ? PhasedSnpReverseReadCounts : PhasedSnpForwardReadCounts)[index]++;
                    SumPValues[index] += Stats.QtoP(read.Qualities[readPos + k]);
                }
                i = last;
            }
        }

        private static bool IsMismatch(BamAlignment read, string reference, int refPos, int readPos, ApplicationOptions options)
        {
            char readBase = char.ToUpperInvariant(read.Bases[readPos]);
            return readBase != reference[refPos] && Channels.IndexOf(readBase) >= 0 && Channels.IndexOf(reference[refPos]) >= 0 &&
                   read.Qualities[readPos] >= options.MinimumBaseCallQuality;
        }

        private void AddBase(int refPos, char readBase, byte quality, bool reverse, ApplicationOptions options)
        {
            int index = refPos - StartPosition_ZeroBased;
            int channel = Channels.IndexOf(char.ToUpperInvariant(readBase));
            if (index < 0 || index >= Length || channel < 0 || quality < options.MinimumBaseCallQuality)
                return;
            (reverse ? ReverseReadCounts : ForwardReadCounts)[index * 4 + channel]++;
            SumPValues[index] += Stats.QtoP(quality);
        }

        private void AddCandidate(int position, VariantType type, string reference, string alternate, bool reverse)
        {
            // A phased SNP belongs to its first changed base, an indel to its anchor base.
            int index = position + (type == VariantType.PhasedSNP ? 1 : 0) - StartPosition_ZeroBased;
            if (index < 0 || index >= Length)
                return;
            int[] support;
            var key = (index, type, reference, alternate.ToUpperInvariant());
            if (!Candidates.TryGetValue(key, out support))
                Candidates[key] = support = new int[2];
            support[reverse ? 1 : 0]++;
        }
    }
}
