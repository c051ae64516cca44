using System;

namespace SequencingFiles
{
    /// <summary>
    /// One BAM record. Positions are 0-based; RefID and MateRefID index the BAM header's
    /// references, -1 for none. Qualities are Phred values without the FASTQ offset.
    /// </summary>
    public class BamAlignment
    {
        private const uint Paired = 0x1;
        private const uint ProperPair = 0x2;
        private const uint Unmapped = 0x4;
        private const uint MateUnmapped = 0x8;
        private const uint ReverseStrand = 0x10;
        private const uint MateReverseStrand = 0x20;
        private const uint FirstMate = 0x40;
        private const uint SecondMate = 0x80;
        private const uint Secondary = 0x100;
        private const uint FailedQC = 0x200;
        private const uint Duplicate = 0x400;
        private const uint Supplementary = 0x800;

        public string Name;
        public string Bases;
        public byte[] Qualities;
        public CigarAlignment CigarData = new CigarAlignment();
        public byte[] TagData;
        public int RefID;
        public int Position;
        public int MateRefID;
        public int MatePosition;
        public int FragmentLength;
        public uint MapQuality;
        public uint AlignmentFlag;

        public BamAlignment()
        {
        }

        /// <summary>
        /// Copies another record; the CIGAR, qualities and tag bytes are copied, not shared.
        /// </summary>
        public BamAlignment(BamAlignment other)
        {
            Name = other.Name;
            Bases = other.Bases;
            Qualities = (byte[])other.Qualities?.Clone();
            CigarData = other.CigarData.DeepCopy();
            TagData = (byte[])other.TagData?.Clone();
            RefID = other.RefID;
            Position = other.Position;
            MateRefID = other.MateRefID;
            MatePosition = other.MatePosition;
            FragmentLength = other.FragmentLength;
            MapQuality = other.MapQuality;
            AlignmentFlag = other.AlignmentFlag;
        }

        public bool IsPaired() { return (AlignmentFlag & Paired) != 0; }
        public bool IsProperPair() { return (AlignmentFlag & ProperPair) != 0; }
        public bool IsMapped() { return (AlignmentFlag & Unmapped) == 0; }
        public bool IsMateMapped() { return (AlignmentFlag & MateUnmapped) == 0; }
        public bool IsReverseStrand() { return (AlignmentFlag & ReverseStrand) != 0; }
        public bool IsFirstMate() { return (AlignmentFlag & FirstMate) != 0; }
        public bool IsFailedQC() { return (AlignmentFlag & FailedQC) != 0; }
        public bool IsDuplicate() { return (AlignmentFlag & Duplicate) != 0; }

        /// <summary>
        /// True for the primary record of a read: neither secondary nor supplementary.
        /// </summary>
        public bool IsMainAlignment() { return (AlignmentFlag & (Secondary | Supplementary)) == 0; }

        public void SetIsPaired(bool value) { SetFlag(Paired, value); }
        public void SetIsProperPair(bool value) { SetFlag(ProperPair, value); }
        public void SetIsUnmapped(bool value) { SetFlag(Unmapped, value); }
        public void SetIsMateUnmapped(bool value) { SetFlag(MateUnmapped, value); }
        public void SetIsReverseStrand(bool value) { SetFlag(ReverseStrand, value); }
        public void SetIsMateReverseStrand(bool value) { SetFlag(MateReverseStrand, value); }
        public void SetIsFirstMate(bool value) { SetFlag(FirstMate, value); }
        public void SetIsSecondMate(bool value) { SetFlag(SecondMate, value); }
        public void SetIsFailedQC(bool value) { SetFlag(FailedQC, value); }

        private void SetFlag(uint flag, bool value)
        {
            if (value)
                AlignmentFlag |= flag;
            else
                AlignmentFlag &= ~flag;
        }

        /// <summary>
        /// 0-based position one past the last reference base covered (Position + 1 when the CIGAR
        /// covers no reference base).
        /// </summary>
        public int GetEndPosition()
        {
            return Position + Math.Max(1, (int)CigarData.GetReferenceSpan());
        }

        /// <summary>
        /// Same as TagUtils.GetStringTag; callers pass this record's TagData.
        /// </summary>
        public string GetStringTag(byte[] tagData, string tag)
        {
            return TagUtils.GetStringTag(tagData, tag);
        }
    }
}
