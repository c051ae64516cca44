using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Isis.Shared
{
    /// <summary>
    /// Counts for one amplicon of a manifest in one sample, per read. The BamStats program fills
    /// the counts for its part of the BAM; AggregateFromProcess adds them in. The rates, the
    /// design coordinates and the variants are set by the calling process.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class AmpliconStatistics
    {
        [ProtoMember(1)]
        public string Name;
        /// <summary>
        /// Name of the manifest the amplicon belongs to.
        /// </summary>
        [ProtoMember(2)]
        public string Manifest;
        [ProtoMember(3)]
        public long[] ClustersRaw;
        [ProtoMember(4)]
        public long[] ClustersPF;
        [ProtoMember(5)]
        public long[] BaseCount;
        [ProtoMember(6)]
        public long[] NoCallCount;
        [ProtoMember(7)]
        public long[] AlignedBaseCount;
        [ProtoMember(8)]
        public long[] ErrorCount;

        /// <summary>
        /// Percent of aligned bases that mismatch, and of all bases that are N, per read.
        /// </summary>
        public float[] ErrorRate;
        public float[] NoCallRate;

        public string DesignChromosome;
        public int DesignChromosomeStart;
        /// <summary>
        /// Start and end (exclusive) of the amplicon in the manifest's pseudogenome.
        /// </summary>
        public int ConcatenatedStart;
        public int ConcatenatedEnd;

        public VariantsForSequence VariantInfo;

        public AmpliconStatistics()
        {
        }

        /// <summary>
        /// One slot per aligned read of the run.
        /// </summary>
        public AmpliconStatistics(Dictionary<int, int> cyclesForAlignedRead)
        {
            int reads = cyclesForAlignedRead.Count;
            ClustersRaw = new long[reads];
            ClustersPF = new long[reads];
            BaseCount = new long[reads];
            NoCallCount = new long[reads];
            AlignedBaseCount = new long[reads];
            ErrorCount = new long[reads];
            ErrorRate = new float[reads];
            NoCallRate = new float[reads];
            VariantInfo = new VariantsForSequence();
        }

        /// <summary>
        /// Adds the counts of the same amplicon from one BamStats process.
        /// </summary>
        public void AggregateFromProcess(AmpliconStatistics processStats)
        {
            if (processStats == null) return;
            lock (this)
            {
                ClustersRaw = Add(ClustersRaw, processStats.ClustersRaw);
                ClustersPF = Add(ClustersPF, processStats.ClustersPF);
                BaseCount = Add(BaseCount, processStats.BaseCount);
                NoCallCount = Add(NoCallCount, processStats.NoCallCount);
                AlignedBaseCount = Add(AlignedBaseCount, processStats.AlignedBaseCount);
                ErrorCount = Add(ErrorCount, processStats.ErrorCount);
            }
        }

        private static long[] Add(long[] target, long[] source)
        {
            if (source == null) return target;
            if (target == null) return (long[])source.Clone();
            for (int i = 0; i < Math.Min(target.Length, source.Length); i++) target[i] += source[i];
            return target;
        }
    }
}
