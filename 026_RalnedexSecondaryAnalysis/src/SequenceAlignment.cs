namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// A read aligned to a reference by NeedlemanWunschGotoh: both sequences with '-' in their
    /// gaps, and the zero-based inclusive reference span (the Pos values include the read bases
    /// hanging off either end).
    /// </summary>
    public class SequenceAlignment
    {
        public string AlignedReadBases;
        public string AlignedReferenceBases;
        public int EditDistance;
        public float NeedlemanWunschScore;
        public int ReferenceBegin;
        public int ReferenceEnd;
        public int ReferencePosBegin;
        public int ReferencePosEnd;
    }
}
