/*
 * Per-tile sequencing counters, kept as one set of per-cycle arrays per read, that can be
 * serialized with protobuf and merged from another instance. SetReadLength allocates the per-cycle
 * arrays. AggregateFromProcess folds a second instance's arrays and totals into this one. The two
 * error-rate getters turn each read's per-cycle error and aligned-depth arrays into one
 * depth-weighted rate. The ProtoMember numbers fix the wire format, so renumbering them breaks
 * reading data that is already stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Isis.Shared;
using ProtoBuf;

namespace Ralnedex.SecondaryAnalysis
{
    [Serializable]
    [ProtoContract]
    public class PerTileStats
    {
        [ProtoMember(1)]
        public float[] AlignedDepthR1;
        [ProtoMember(2)]
        public float[] AlignedDepthR2;
        [ProtoMember(3)]
        public double AlignmentScoreR1;
        [ProtoMember(4)]
        public double AlignmentScoreR2;
        [ProtoMember(5)]
        public long ClusterCount;
        [ProtoMember(6)]
        public long ClusterCountPF;
        [ProtoMember(7)]
        public long ClustersAlignedR1;
        [ProtoMember(8)]
        public long ClustersAlignedR2;
        [ProtoMember(9)]
        public Dictionary<int, float> CorrectedIntensities = new Dictionary<int, float>();
        [ProtoMember(10)]
        public float[] ErrorsR1;
        [ProtoMember(11)]
        public float[] ErrorsR2;
        [ProtoMember(12)]
        public float[] NoCallsR1;
        [ProtoMember(13)]
        public float[] NoCallsR2;
        [ProtoMember(14)]
        public Dictionary<int, float> PercentPhasing = new Dictionary<int, float>(); //cycle->percent phasing

        [ProtoMember(15)]
        public Dictionary<int, float> PercentPrephasing = new Dictionary<int, float>(); //cycle->percent prephasing

        [ProtoMember(16)]
        public int TileNumber;
        [ProtoMember(17)]
        public float[] TotalDepthR1;
        [ProtoMember(18)]
        public float[] TotalDepthR2;
        [ProtoMember(19)]
        public long ClustersObserved;

        /// <summary>
        /// Merges another tile's stats into this one. The counters use Interlocked.Add, so
        /// concurrent merges into one target do not lose increments. The arrays go through
        /// SampleStatistics.AggregateCounts, so both sides should have been sized by SetReadLength
        /// first. PercentPhasing, PercentPrephasing, CorrectedIntensities and TileNumber are not
        /// touched here.
        /// </summary>
        public void AggregateFromProcess(PerTileStats processTile)
        {
            SampleStatistics.AggregateCounts(this.AlignedDepthR1, processTile.AlignedDepthR1);
            SampleStatistics.AggregateCounts(this.AlignedDepthR2, processTile.AlignedDepthR2);
            SampleStatistics.AggregateCounts(this.TotalDepthR1, processTile.TotalDepthR1);
            SampleStatistics.AggregateCounts(this.TotalDepthR2, processTile.TotalDepthR2);

            Interlocked.Add(ref this.ClusterCount, processTile.ClusterCount);
            Interlocked.Add(ref this.ClusterCountPF, processTile.ClusterCountPF);
            Interlocked.Add(ref this.ClustersAlignedR1, processTile.ClustersAlignedR1);
            Interlocked.Add(ref this.ClustersAlignedR2, processTile.ClustersAlignedR2);
            Interlocked.Add(ref this.ClustersObserved, processTile.ClustersObserved);

            // Interlocked.Add has no double overload, so the two alignment-score sums are guarded
            // by a lock on this instance instead.
            lock (this)
            {
                this.AlignmentScoreR1 += processTile.AlignmentScoreR1;
                this.AlignmentScoreR2 += processTile.AlignmentScoreR2;
            }

            SampleStatistics.AggregateCounts(this.ErrorsR1, processTile.ErrorsR1);
            SampleStatistics.AggregateCounts(this.ErrorsR2, processTile.ErrorsR2);
            SampleStatistics.AggregateCounts(this.NoCallsR1, processTile.NoCallsR1);
            SampleStatistics.AggregateCounts(this.NoCallsR2, processTile.NoCallsR2);
        }


        /// <summary>
        /// Replaces all four arrays of read 1 or read 2 with new zero-filled arrays holding one
        /// slot per cycle, which discards any earlier values; any other read number throws.
        /// </summary>
        public void SetReadLength(int readNumber, int length)
        {
            switch (readNumber)
            {
                case 1:
                    this.ErrorsR1 = new float[length];
                    this.NoCallsR1 = new float[length];
                    this.TotalDepthR1 = new float[length];
                    this.AlignedDepthR1 = new float[length];
                    break;

                case 2:
                    this.ErrorsR2 = new float[length];
                    this.NoCallsR2 = new float[length];
                    this.TotalDepthR2 = new float[length];                    
                    this.AlignedDepthR2 = new float[length];
                    break;

                default:
                    throw new Exception("Invalid read number");
            }
        }

        /// <summary>
        /// Mean of ErrorsR1 weighted by AlignedDepthR1 at each cycle. With depths [10, 30] and
        /// errors [0.1, 0.2], errors = 1 + 6 = 7 over 40 bases, giving 0.175. Both arrays must be
        /// allocated, and ErrorsR1 must be at least as long as AlignedDepthR1.
        /// </summary>
        public float GetErrorRateR1()
        {
            float totalBasesInAlignment = 0;
            float errors = 0;
            for (var cycle = 0; cycle < AlignedDepthR1.Length; cycle++)
            {
                var cycleDepth = AlignedDepthR1[cycle];
                errors += ErrorsR1[cycle] * cycleDepth;
                totalBasesInAlignment += cycleDepth;
            }
            // Dividing by at least 1 makes a tile with no aligned bases return 0 rather than NaN.
            return errors / Math.Max(1, totalBasesInAlignment);
        }


        /// <summary>
        /// Same depth-weighted calculation as GetErrorRateR1, using the read 2 arrays.
        /// </summary>
        public float GetErrorRateR2()
        {
            float totalBasesInAlignment = 0;
            float errors = 0;
            for (var cycle = 0; cycle < AlignedDepthR2.Length; cycle++)
            {
                var cycleDepth = AlignedDepthR2[cycle];
                errors += ErrorsR2[cycle] * cycleDepth;
                totalBasesInAlignment += cycleDepth;
            }
            return errors / Math.Max(1, totalBasesInAlignment);
        }

    }
}
