using System;
using System.Collections.Generic;
using System.Text;

namespace SequencingFiles
{
    /// <summary>
    /// One CIGAR operation: a SAM operation letter (M, I, D, N, S, H, P, =, X) and its length.
    /// </summary>
    public struct CigarOp
    {
        public char Type;
        public uint Length;

        public CigarOp(char type, uint length)
        {
            Type = type;
            Length = length;
        }

        /// <summary>
        /// True for operations that consume read bases: M, I, S, = and X.
        /// </summary>
        public bool IsReadSpan()
        {
            return Type == 'M' || Type == 'I' || Type == 'S' || Type == '=' || Type == 'X';
        }

        /// <summary>
        /// True for operations that consume reference bases: M, D, N, = and X.
        /// </summary>
        public bool IsReferenceSpan()
        {
            return Type == 'M' || Type == 'D' || Type == 'N' || Type == '=' || Type == 'X';
        }

        public CigarOp DeepCopy()
        {
            return new CigarOp(Type, Length);
        }

        public override string ToString()
        {
            return Length.ToString() + Type;
        }
    }

    /// <summary>
    /// A CIGAR string as a list of operations, in read order.
    /// </summary>
    public class CigarAlignment : List<CigarOp>
    {
        public CigarAlignment()
        {
        }

        /// <summary>
        /// Parses a SAM CIGAR string such as "5M2D5M"; "*" and the empty string give no operations.
        /// </summary>
        public CigarAlignment(string cigar)
        {
            if (cigar == "*")
                return;
            uint length = 0;
            bool hasDigits = false;
            foreach (char c in cigar)
            {
                if (c >= '0' && c <= '9')
                {
                    length = length * 10 + (uint)(c - '0');
                    hasDigits = true;
                    continue;
                }
                if (!hasDigits || "MIDNSHP=X".IndexOf(c) < 0)
                    throw new FormatException(String.Format("Invalid CIGAR string '{0}'", cigar));
                Add(new CigarOp(c, length));
                length = 0;
                hasDigits = false;
            }
            if (hasDigits)
                throw new FormatException(String.Format("Invalid CIGAR string '{0}'", cigar));
        }

        /// <summary>
        /// Number of reference bases the alignment covers.
        /// </summary>
        public uint GetReferenceSpan()
        {
            return GetSpan(true);
        }

        /// <summary>
        /// Number of read bases the alignment covers, soft clips included.
        /// </summary>
        public uint GetReadSpan()
        {
            return GetSpan(false);
        }

        private uint GetSpan(bool onReference)
        {
            uint span = 0;
            foreach (CigarOp op in this)
            {
                if (onReference ? op.IsReferenceSpan() : op.IsReadSpan())
                    span += op.Length;
            }
            return span;
        }

        /// <summary>
        /// Soft-clipped bases at the start of the read (hard clips before them are passed over).
        /// </summary>
        public uint GetPrefixClip()
        {
            return GetClip(this);
        }

        /// <summary>
        /// Soft-clipped bases at the end of the read.
        /// </summary>
        public uint GetSuffixClip()
        {
            var reversed = new List<CigarOp>(this);
            reversed.Reverse();
            return GetClip(reversed);
        }

        private static uint GetClip(IEnumerable<CigarOp> ops)
        {
            uint clip = 0;
            foreach (CigarOp op in ops)
            {
                if (op.Type == 'S')
                    clip += op.Length;
                else if (op.Type != 'H')
                    break;
            }
            return clip;
        }

        /// <summary>
        /// Maps an offset from the alignment start on the reference to the offset of the read base
        /// aligned there (soft-clipped bases count in the read). Returns -1 where the reference
        /// base is deleted or skipped, or lies outside the alignment.
        /// </summary>
        public int TranslateReferenceToReadOffset(int referenceOffset)
        {
            int referencePos = 0;
            int readPos = 0;
            foreach (CigarOp op in this)
            {
                bool onReference = op.IsReferenceSpan();
                bool onRead = op.IsReadSpan();
                if (onReference && referenceOffset < referencePos + op.Length)
                    return onRead ? readPos + referenceOffset - referencePos : -1;
                if (onReference)
                    referencePos += (int)op.Length;
                if (onRead)
                    readPos += (int)op.Length;
            }
            return -1;
        }

        /// <summary>
        /// Joins neighbouring operations of the same type and drops zero-length ones, e.g.
        /// 3M0I2M1D becomes 5M1D.
        /// </summary>
        public void Compress()
        {
            var ops = new List<CigarOp>(this);
            Clear();
            foreach (CigarOp op in ops)
            {
                if (op.Length == 0)
                    continue;
                if (Count > 0 && this[Count - 1].Type == op.Type)
                    this[Count - 1] = new CigarOp(op.Type, this[Count - 1].Length + op.Length);
                else
                    Add(op);
            }
        }

        public CigarAlignment DeepCopy()
        {
            var copy = new CigarAlignment();
            copy.AddRange(this);
            return copy;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (CigarOp op in this)
                sb.Append(op.Length).Append(op.Type);
            return sb.ToString();
        }
    }
}
