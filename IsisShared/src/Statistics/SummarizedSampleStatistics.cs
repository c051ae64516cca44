using System;

namespace Isis.Shared
{
    /// <summary>
    /// Statistics of one sample over all its chromosomes: cluster counts, error and no-call rates,
    /// base qualities, fragment lengths and variant counts.
    /// </summary>
    [Serializable]
    public class SummarizedSampleStatistics
    {
        public int SampleNumber;
        public string SampleName;
        public string SampleID;

        public long NumberOfClustersRaw;
        public long NumberOfClustersPF;
        public long ClustersAlignedR1;
        public long ClustersAlignedR2;

        public float ErrorRateR1;
        public float ErrorRateR2;
        public float NoCallRateR1;
        public float NoCallRateR2;

        public float PercentQ30;
        public float PercentQ30R1;
        public float PercentQ30R2;
        public float PercentQ30Aligned;
        public float PercentQ30AlignedR1;
        public float PercentQ30AlignedR2;
        /// <summary>
        /// Bases by quality score (index = score), per read, for all and for aligned bases.
        /// </summary>
        public long[] QHistogramR1;
        public long[] QHistogramR2;
        public long[] QHistogramAlignedR1;
        public long[] QHistogramAlignedR2;

        /// <summary>
        /// Median and robust minimum and maximum of the fragment length; -1 when unknown.
        /// </summary>
        public int FragmentLengthMedian;
        public int FragmentLengthMin;
        public int FragmentLengthMax;
        public uint FragmentLengthSD;

        /// <summary>
        /// Mean coverage over the chromosomes, weighted by their length.
        /// </summary>
        public float WeightedCoverage;

        public int NumberHeterozygousSNPs;
        public int NumberHomozygousSNPs;
        public int NumberOfInsertions;
        public int NumberOfDeletions;
        public VariantConcordance Variants;
    }
}
