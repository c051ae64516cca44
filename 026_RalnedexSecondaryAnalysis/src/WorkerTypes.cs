namespace Ralnedex.SecondaryAnalysis
{
    using System.Collections.Generic;
    using Ralnedex.SecondaryAnalysis;


    /// <summary>
    /// There is one per final BAM. UncompressedBamPaths holds the lane BAMs in the order they are
    /// concatenated.
    /// </summary>
    public class AmpliconPostAlignmentSet
    {
        public string ConcatenatedUncompressedBamPath;
        public string SortedBamPath;
        public List<string> UncompressedBamPaths;
    }
    /// <summary>
    /// There is one per final BAM of the BWA and Isaac aligners: the sorted BAMs that are merged
    /// into MergedBamPath, which becomes FinalBamPath, aligned against ReferencePath.
    /// </summary>
    public class PostAlignmentSet
    {
        public List<string> SortedBamPaths = new List<string>();
        public string MergedBamPath;
        public string FinalBamPath;
        public string ReferencePath;
        public bool IsPairedEnd;
    }
    #region Common Data Types
    public class WorkerReadSummary
    {
        public Dictionary<string, string> AdapterMaskingStats = new Dictionary<string, string>();
        public Dictionary<int, long> AdapterCounts1 = new Dictionary<int, long>();
        public Dictionary<int, long> AdapterCounts2 = new Dictionary<int, long>();
        public long TotalBases, TotalBasesQ30;
        public long[] TrimmedLengthsRead1, TrimmedLengthsRead2;
    }
    public class WorkerCheckpointing
    {
        /// <summary>
        /// Both checkpoint fields start at -1, not 0.
        /// </summary>
        public int AnalysisCheckpoint = -1;
        public int AnalysisStopPoint = -1;
        public string StartFromStepName;
        public string EndWithStepName;
        public bool IsCheckpointComplete;

        /// <summary>
        /// Checkpoints (the number of steps completed) after the first steps of the amplicon
        /// workflow: demultiplexing, FASTQ generation, alignment and per-sample variant calling.
        /// </summary>
        public enum AnalysisCheckpointEnum
        {
            Demultiplexing = 1,
            FASTQ,
            Alignment,
            VariantAnalysis
        }
    }
    #endregion
}
