using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Isis.Shared
{
    /// <summary>
    /// Statistics of one sample on one chromosome (or on a manifest's pseudogenome). Per-read
    /// arrays have one slot per reported read. The BamStats program counts the reads of one BAM
    /// and chromosome and sends its counts back over protobuf; AggregateFromProcess adds them in.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class SampleStatistics
    {
        [ProtoMember(1)]
        public string SampleName;
        [ProtoMember(2)]
        public string SampleID;
        [ProtoMember(3)]
        public int SampleNumber;
        [ProtoMember(4)]
        public string GenomeName;
        [ProtoMember(5)]
        public int GenomeNumber;
        /// <summary>
        /// Null for the reads that align to no chromosome.
        /// </summary>
        [ProtoMember(6)]
        public string Chromosome;

        [ProtoMember(7)]
        public long NumberOfClustersRaw;
        [ProtoMember(8)]
        public long NumberOfClustersPF;
        [ProtoMember(9)]
        public long ClustersAlignedR1;
        [ProtoMember(10)]
        public long ClustersAlignedR2;
        /// <summary>
        /// Aligned reads without a mismatch, per read.
        /// </summary>
        [ProtoMember(11)]
        public long[] PerfectReads;

        public float[] AverageAlignmentScore;
        public float[] AverageErrorRate;
        public float[] AverageNoCallRate;
        public float[] GCBias;
        /// <summary>
        /// First cycle (1-based) whose error rate is above 1, 3, 5 and 10 percent; 0 for none.
        /// </summary>
        public int[] E01;
        public int[] E03;
        public int[] E05;
        public int[] E10;

        public DescriptiveStats SampleCoverage;
        public DescriptiveStats[] SampleCoverageByRead;
        public VariantStatistics VariantStats;

        public string[] CoveragePlotPath;
        public string[] ErrorCoveragePlotPath;
        public string[] GCBiasPlotPath;
        public string ErrorPlotPath;
        public string NoCallPlotPath;

        public SampleStatistics()
        {
        }

        public SampleStatistics(int numberOfReads)
        {
            PerfectReads = new long[numberOfReads];
            AverageAlignmentScore = new float[numberOfReads];
            AverageErrorRate = new float[numberOfReads];
            AverageNoCallRate = new float[numberOfReads];
            GCBias = new float[numberOfReads];
            E01 = new int[numberOfReads];
            E03 = new int[numberOfReads];
            E05 = new int[numberOfReads];
            E10 = new int[numberOfReads];
            SampleCoverageByRead = new DescriptiveStats[numberOfReads];
            CoveragePlotPath = new string[numberOfReads];
            ErrorCoveragePlotPath = new string[numberOfReads];
            GCBiasPlotPath = new string[numberOfReads];
        }

        /// <summary>
        /// Adds the counts one BamStats process made for a part of this sample (one chromosome):
        /// aligned clusters and perfect reads. Several processes of the same sample may finish at
        /// once, so this takes a lock.
        /// </summary>
        public void AggregateFromProcess(SampleStatistics processStats)
        {
            if (processStats == null) return;
            lock (this)
            {
                ClustersAlignedR1 += processStats.ClustersAlignedR1;
                ClustersAlignedR2 += processStats.ClustersAlignedR2;
                if (processStats.PerfectReads != null)
                {
                    if (PerfectReads == null) PerfectReads = new long[processStats.PerfectReads.Length];
                    for (int i = 0; i < Math.Min(PerfectReads.Length, processStats.PerfectReads.Length); i++)
                        PerfectReads[i] += processStats.PerfectReads[i];
                }
            }
        }

        /// <summary>
        /// Adds source into target element by element (over the shorter length), under a lock on
        /// target, so that several partial results can be merged into one at once. A null array
        /// adds nothing.
        /// </summary>
        public static void AggregateCounts(float[] target, float[] source)
        {
            if (target == null || source == null) return;
            lock (target)
            {
                for (int i = 0; i < Math.Min(target.Length, source.Length); i++) target[i] += source[i];
            }
        }

        public static void AggregateCounts(int[] target, int[] source)
        {
            if (target == null || source == null) return;
            lock (target)
            {
                for (int i = 0; i < Math.Min(target.Length, source.Length); i++) target[i] += source[i];
            }
        }

        /// <summary>
        /// Histogram form: the count of each key in source is added to that key in target.
        /// </summary>
        public static void AggregateCounts(IDictionary<long, long> target, IDictionary<long, long> source)
        {
            if (target == null || source == null) return;
            lock (target)
            {
                foreach (KeyValuePair<long, long> pair in source)
                {
                    long count;
                    target.TryGetValue(pair.Key, out count);
                    target[pair.Key] = count + pair.Value;
                }
            }
        }
    }
}
