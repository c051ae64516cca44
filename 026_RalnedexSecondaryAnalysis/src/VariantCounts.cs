namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Passing small variants of one kind by the gene region they fall in (VariantStatsGenerator's
    /// tables summed by VariantStatsWrapper).
    /// </summary>
    public class VariantCountDetails
    {
        public int Total;
        public int Genic;
        public int Exonic;
        public int Coding;
        public int SpliceSite;
        public int StopGained;
        public int StopLost;
        public int Frameshift;
        public int NonSynonymous;
        public int Synonymous;
        public int MatureMicroRNA;
        public int UTR;
    }

    public class SmallVariantStats
    {
        public VariantCountDetails SNVs = new VariantCountDetails();
        public VariantCountDetails Insertions = new VariantCountDetails();
        public VariantCountDetails Deletions = new VariantCountDetails();
    }

    /// <summary>
    /// Passing variants of one kind, and those of them within genes.
    /// </summary>
    public class GenicCount
    {
        public int TotalVariants;
        public int GenicVariants;
    }

    public class CNVStats
    {
        public GenicCount count = new GenicCount();
    }

    public class SVStats
    {
        public GenicCount Insertions = new GenicCount();
        public GenicCount Deletions = new GenicCount();
        public GenicCount Inversions = new GenicCount();
        public GenicCount TandemDuplications = new GenicCount();
        public GenicCount Breakends = new GenicCount();
    }
}
