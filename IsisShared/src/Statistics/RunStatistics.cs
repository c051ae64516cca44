using System;

namespace Isis.Shared
{
    /// <summary>
    /// Totals of the whole run. Per-read arrays have one slot per reported read.
    /// </summary>
    [Serializable]
    public class RunStatistics
    {
        public long NumberOfClustersRaw;
        public long NumberOfClustersPF;
        public long NumberOfUnalignedClusters;
        public long NumberOfUnalignedClustersPF;
        public long NumberOfUnindexedClusters;
        public long NumberOfUnindexedClustersPF;
        public long NumberOfDuplicateClusters;
        public long YieldInBasesRaw;
        public long YieldInBasesPF;

        public float OverallCoverage;
        public float[] OverallCoveragePerRead;
        /// <summary>
        /// Error and no-call rates (percent) across samples, per read.
        /// </summary>
        public DescriptiveStats[] ErrorRate;
        public DescriptiveStats[] NoCalls;
        public string OverallErrorPlotPath;
        public string OverallNoCallPlotPath;
        public ReadPairProperties OverallPairStatistics;

        public RunStatistics()
        {
        }

        public RunStatistics(int numberOfReads)
        {
            OverallCoveragePerRead = new float[numberOfReads];
            ErrorRate = new DescriptiveStats[numberOfReads];
            NoCalls = new DescriptiveStats[numberOfReads];
        }
    }
}
