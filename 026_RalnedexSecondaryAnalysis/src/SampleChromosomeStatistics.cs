/*
 * Gathers per-chromosome sequencing statistics and merges partial copies of them into one.
 * AggregateFromProcess folds another instance into this one in three ways: per-read dictionaries
 * under a lock on this instance, scalar totals with Interlocked.Add, and histogram arrays under
 * locks on the arrays themselves. The depth histogram is built in three steps.
 * InitializeCoverageHistogram records the chromosome length. AccumulateCoverageHistogram counts
 * each read's positions in 1000-position blocks and absorbs the blocks the reads have moved past.
 * FinishCoverageHistogram pads blocks out to the reference end and absorbs the rest, after which
 * GetCoverageHistogram returns the depth counts and their base total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ralnedex.Common;
using Isis.Shared;
using ProtoBuf;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{

    [ProtoContract(SkipConstructor = true)]
    [Serializable]
    public class SampleChromosomeStatistics
    {
        /// <summary>
        /// Entry count of each of the four Q histogram arrays.
        /// </summary>
        public const int MaxBaseQScore = 64;

        [ProtoMember(19)]
        public static readonly int MaxReadLength = 100000;

        [ProtoMember(2)]
        private readonly SortedList<int, SCSCoverageBlock> _blocks = new SortedList<int, SCSCoverageBlock>();

        [ProtoMember(3)]        
        private readonly Dictionary<long, long> _coverageHistogram = new Dictionary<long, long>(1001);
        
        [ProtoMember(4)]
        public Dictionary<int, float[]> AlignedDepthByReadAndCycle = new Dictionary<int, float[]>();

        [ProtoMember(5)]
        public Dictionary<int, float> AlignmentScoreByRead = new Dictionary<int, float>();

        [ProtoMember(6)]
        private int _chromosomeLength;

        [ProtoMember(7)]
        public string ChromosomeName;

        [ProtoMember(8)]
        public int ClustersAlignedPf;

        [ProtoMember(9)]
        public int ClustersPf;

        [ProtoMember(10)]
        public int ClustersPfr1;

        [ProtoMember(11)]
        public int ClustersPfr2;

        [ProtoMember(12)]
        public int ClustersRaw;

        [ProtoMember(13)]
        public Dictionary<int, Coverage> CoverageByRead = new Dictionary<int, Coverage>();

        [ProtoMember(14)]
        public int DistinctReadPairs;

        [ProtoMember(15)]
        public Dictionary<int, float[]> ErrorCountByReadAndCycle = new Dictionary<int, float[]>();

        [ProtoMember(16)]
        public Dictionary<int, GCBias> GcBiasByRead = new Dictionary<int, GCBias>();

        [ProtoMember(17)]
        private int _lastBlockEnd;

        [ProtoMember(18)]
        public int[] LengthHistogram = new int[MaxReadLength];

        [ProtoMember(20)]
        public long[] Read1LengthHistogram = new long[MaxReadLength];

        [ProtoMember(21)]
        public long[] Read2LengthHistogram  = new long[MaxReadLength];

        [ProtoMember(22)]
        public Dictionary<int, float[]> NoCallCountByReadAndCycle = new Dictionary<int, float[]>();

        [ProtoMember(23)]
        public int ResolvedClusters;

        [ProtoMember(24)]
        public Coverage SampleCoverage;

        [ProtoMember(25)]
        public long TotalBasesAlignedR1;

        [ProtoMember(26)]
        public long TotalBasesAlignedR2;

        [ProtoMember(27)]
        public long TotalBasesR1;

        [ProtoMember(28)]
        public long TotalBasesR2;

        [ProtoMember(29)]
        public Dictionary<int, float[]> TotalDepthByReadAndCycle = new Dictionary<int, float[]>();

        [ProtoMember(30)]
        public long TotalErrorsR1;

        [ProtoMember(31)]
        public long TotalErrorsR2;

        [ProtoMember(32)]
        public long TotalNoCallsR1;

        [ProtoMember(33)]
        public long TotalNoCallsR2;

        [ProtoMember(34)]
        public long[] QHistogramR1 = new long[MaxBaseQScore];

        [ProtoMember(35)]
        public long[] QHistogramR2 = new long[MaxBaseQScore];

        [ProtoMember(36)]
        public long[] QHistogramAlignedR1 = new long[MaxBaseQScore];

        [ProtoMember(37)]
        public long[] QHistogramAlignedR2 = new long[MaxBaseQScore];

        [ProtoMember(38)]
        private long _coverageHistogramBaseCount;        

        /// <summary>
        /// Adds another instance's counts into this one. When a read number or object is absent
        /// here, the other instance's object itself is stored, not a copy, so later merges write
        /// into an object both instances hold.
        /// </summary>
        public void AggregateFromProcess(SampleChromosomeStatistics processSCS)
        {
            // Null input changes nothing.
            if (processSCS == null) return;
            lock (this)
            {
                // Only the read keys of AlignedDepthByReadAndCycle are walked, and the other
                // per-read dictionaries of processSCS are indexed with the same key. TotalDepth,
                // AlignmentScore, ErrorCount and NoCallCount, plus CoverageByRead and GcBiasByRead
                // when they are non-null, must therefore hold every such key, or the indexer
                // throws KeyNotFoundException.
                foreach (int read in processSCS.AlignedDepthByReadAndCycle.Keys)
                {
                    if (this.AlignedDepthByReadAndCycle.ContainsKey(read))
                    {
                        SampleStatistics.AggregateCounts(AlignedDepthByReadAndCycle[read], processSCS.AlignedDepthByReadAndCycle[read]);
                    }
                    else
                    {
                        this.AlignedDepthByReadAndCycle[read] = processSCS.AlignedDepthByReadAndCycle[read];
                    }
                    if (this.TotalDepthByReadAndCycle.ContainsKey(read))
                    {
                        SampleStatistics.AggregateCounts(TotalDepthByReadAndCycle[read], processSCS.TotalDepthByReadAndCycle[read]);
                    }
                    else
                    {
                        this.TotalDepthByReadAndCycle[read] = processSCS.TotalDepthByReadAndCycle[read];
                    }
                    if (this.AlignmentScoreByRead.ContainsKey(read))
                    {
                        this.AlignmentScoreByRead[read] = this.AlignmentScoreByRead[read] + processSCS.AlignmentScoreByRead[read];  // Duplicate read scores must be added since they're based on counting matched bases
                    }
                    else
                    {
                        this.AlignmentScoreByRead[read] = processSCS.AlignmentScoreByRead[read];
                    }
                    if (this.ErrorCountByReadAndCycle.ContainsKey(read))
                    {
                        SampleStatistics.AggregateCounts(ErrorCountByReadAndCycle[read], processSCS.ErrorCountByReadAndCycle[read]);
                    }
                    else
                    {
                        this.ErrorCountByReadAndCycle[read] = processSCS.ErrorCountByReadAndCycle[read];
                    }
                    if (processSCS.CoverageByRead != null)
                    {
                        // Coverage objects are merged only when both have the same
                        // MaxCoverageLength. Otherwise the incoming object replaces the current
                        // one and the old counts are dropped.
                        if (this.CoverageByRead.ContainsKey(read) && this.CoverageByRead[read].MaxCoverageLength == processSCS.CoverageByRead[read].MaxCoverageLength)
                        {
                            this.CoverageByRead[read].AggregateFromProcess(processSCS.CoverageByRead[read]);
                        }
                        else
                        {
                            this.CoverageByRead[read] = processSCS.CoverageByRead[read];
                        }
                    }
                    if (processSCS.GcBiasByRead != null)
                    {
                        // GC bias entries are merged only when both carry SequenceMetadata with
                        // equal Name. Otherwise the incoming entry replaces the existing one.
                        if (this.GcBiasByRead.ContainsKey(read) && this.GcBiasByRead[read].SequenceMetadata != null && processSCS.GcBiasByRead[read].SequenceMetadata != null &&
                            this.GcBiasByRead[read].SequenceMetadata.Name == processSCS.GcBiasByRead[read].SequenceMetadata.Name)
                        {
                            this.GcBiasByRead[read].AggregateFromProcess(processSCS.GcBiasByRead[read]);
                        }
                        else
                        {
                            this.GcBiasByRead[read] = processSCS.GcBiasByRead[read];
                        }
                    }
                    if (this.NoCallCountByReadAndCycle.ContainsKey(read))
                    {
                        SampleStatistics.AggregateCounts(NoCallCountByReadAndCycle[read], processSCS.NoCallCountByReadAndCycle[read]);
                    }
                    else
                    {
                        this.NoCallCountByReadAndCycle[read] = processSCS.NoCallCountByReadAndCycle[read];
                    }
                }
                // SampleCoverage follows the same rule as CoverageByRead, and a null incoming
                // value leaves the current one untouched.
                if (processSCS.SampleCoverage != null)
                {
                    if (this.SampleCoverage != null && this.SampleCoverage.MaxCoverageLength == processSCS.SampleCoverage.MaxCoverageLength)
                    {
                        this.SampleCoverage.AggregateFromProcess(processSCS.SampleCoverage);
                    }
                    else
                    {
                        this.SampleCoverage = processSCS.SampleCoverage;
                    }
                }                

                
            }
            
            // This code runs outside lock(this). Each counter below is added atomically, but the
            // counters are not updated together as a single step.
            SampleStatistics.AggregateCounts(_coverageHistogram, processSCS._coverageHistogram);
            Interlocked.Add(ref this._coverageHistogramBaseCount, processSCS._coverageHistogramBaseCount);

            SampleStatistics.AggregateCounts(this.LengthHistogram, processSCS.LengthHistogram);

            Interlocked.Add(ref this.ClustersAlignedPf, processSCS.ClustersAlignedPf);
            Interlocked.Add(ref this.ClustersPf, processSCS.ClustersPf);
            Interlocked.Add(ref this.ClustersPfr1, processSCS.ClustersPfr1);
            Interlocked.Add(ref this.ClustersPfr2, processSCS.ClustersPfr2);
            Interlocked.Add(ref this.ClustersRaw, processSCS.ClustersRaw);
            Interlocked.Add(ref this.DistinctReadPairs, processSCS.DistinctReadPairs);
            Interlocked.Add(ref this.ResolvedClusters, processSCS.ResolvedClusters);
            Interlocked.Add(ref this.TotalBasesAlignedR1, processSCS.TotalBasesAlignedR1);
            Interlocked.Add(ref this.TotalBasesAlignedR2, processSCS.TotalBasesAlignedR2);
            Interlocked.Add(ref this.TotalBasesR1, processSCS.TotalBasesR1);
            Interlocked.Add(ref this.TotalBasesR2, processSCS.TotalBasesR2);
            Interlocked.Add(ref this.TotalErrorsR1, processSCS.TotalErrorsR1);
            Interlocked.Add(ref this.TotalErrorsR2, processSCS.TotalErrorsR2);
            Interlocked.Add(ref this.TotalNoCallsR1, processSCS.TotalNoCallsR1);
            Interlocked.Add(ref this.TotalNoCallsR2, processSCS.TotalNoCallsR2);

            lock (this.QHistogramR1)
            {
                // The one lock on QHistogramR1 guards all four quality arrays. The loop length
                // comes from processSCS.QHistogramR1, so all eight arrays must be at least that
                // long.
                for (int i = 0; i < processSCS.QHistogramR1.Length; i++)
                {
                    QHistogramR1[i] += processSCS.QHistogramR1[i];
                    QHistogramR2[i] += processSCS.QHistogramR2[i];
                    QHistogramAlignedR1[i] += processSCS.QHistogramAlignedR1[i];
                    QHistogramAlignedR2[i] += processSCS.QHistogramAlignedR2[i];
                }
            }

            // Each length histogram is guarded by a lock on its own array.
            lock (this.Read1LengthHistogram )
            {
                for (int i = 0; i < processSCS.Read1LengthHistogram .Length; i++)
                {
                    this.Read1LengthHistogram[i] += processSCS.Read1LengthHistogram[i];
                }
            }
            
            lock (this.Read2LengthHistogram )
            {
                for (int i = 0; i < processSCS.Read2LengthHistogram .Length; i++)
                {
                    this.Read2LengthHistogram[i] += processSCS.Read2LengthHistogram[i];
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so later Accumulate or Finish calls keep
        /// changing what the caller holds; baseCount is a snapshot taken at call time.
        /// </summary>
        public Dictionary<long, long> GetCoverageHistogram(out long baseCount)
        {
            baseCount = _coverageHistogramBaseCount;
            return _coverageHistogram;
        }

        /// <summary>
        /// Must run before any block is absorbed; otherwise the length stays 0 and
        /// AbsorbBlockCoverage counts nothing.
        /// </summary>
        public void InitializeCoverageHistogram(int chrLength)
        {
            _chromosomeLength = chrLength;
        }

        /// <summary>
        /// Ends the histogram for this chromosome. With null referenceBases it returns at once and
        /// pending blocks are left in place.
        /// </summary>
        public void FinishCoverageHistogram(List<RegionStatistics> regions, int[] blockRegionIndex, byte[] referenceBases)
        {
            if (referenceBases == null) return;
            // Pads with empty blocks until _lastBlockEnd passes referenceBases.Length, so every
            // reference position lies in some block. For example, a length of 2500 starting from 0
            // adds blocks 0, 1000 and 2000, and the loop stops at 3000.
            while (_lastBlockEnd <= referenceBases.Length)
            {
                SCSCoverageBlock block;
                // An existing block at _lastBlockEnd is kept and stepped over.
                if (_blocks.TryGetValue(_lastBlockEnd, out block))
                    _lastBlockEnd = block.End;
                else
                {
                    block = new SCSCoverageBlock() {Start = _lastBlockEnd};
                    block.End = block.Start + SCSCoverageBlock.BlockSize;
                    block.Coverage = new int[SCSCoverageBlock.BlockSize];
                    _blocks.Add(block.Start, block);
                    _lastBlockEnd = block.End;
                }
            }

            // Blocks are absorbed in ascending start order and then cleared. _lastBlockEnd is not
            // reset, so a later call adds no padding.
            foreach (var block in _blocks.Values)
            {
                AbsorbBlockCoverage(block, regions, blockRegionIndex, referenceBases);
            }
            _blocks.Clear();
        }

        /// <summary>
        /// cycleToPosition gives a 1-based reference position for each cycle, with 0 meaning the
        /// cycle has none. Reads must come in ascending Position order: a block absorbed here is
        /// removed, so a later read landing in it would start a fresh block that is counted a
        /// second time.
        /// </summary>
        public void AccumulateCoverageHistogram(BamAlignment read, int[] cycleToPosition, List<RegionStatistics> regions, int[] blockRegionIndex, byte[] referenceBases)
        {
            // Add new blocks as needed
            int firstIndex = 0;
            int lastCovered = 0;
            foreach (int readPosition in cycleToPosition)
            {
                // Cycles with no reference position create no block.
                if (readPosition == 0)
                    continue;
                int zeroBased = readPosition - 1;
                lastCovered = Math.Max(lastCovered, zeroBased);
                // Rounds down to the containing block start, e.g. position 2501 becomes index
                // 2500, which falls in block 2000.
                int blockStart = zeroBased - zeroBased % SCSCoverageBlock.BlockSize;
                SCSCoverageBlock block;
                if (!_blocks.TryGetValue(blockStart, out block))
                {
                    block = new SCSCoverageBlock() {Start = blockStart};
                    block.End = block.Start + SCSCoverageBlock.BlockSize;
                    block.Coverage = new int[SCSCoverageBlock.BlockSize];
                    _blocks.Add(blockStart, block);
                }
            }

            // Fills gaps up to the read's own block so uncovered stretches are counted at depth 0.
            // For example, with _lastBlockEnd at 0 and Position 3500, blocks 0, 1000 and 2000 are
            // ensured and _lastBlockEnd becomes 3000.
            int readStart = read.Position - read.Position % SCSCoverageBlock.BlockSize;
            while (_lastBlockEnd < readStart)
            {
                SCSCoverageBlock block;
                if (_blocks.TryGetValue(_lastBlockEnd, out block))
                    _lastBlockEnd = block.End;
                else
                {
                    block = new SCSCoverageBlock() {Start = _lastBlockEnd};
                    block.End = block.Start + SCSCoverageBlock.BlockSize;
                    block.Coverage = new int[SCSCoverageBlock.BlockSize];
                    _blocks.Add(block.Start, block);
                    _lastBlockEnd = block.End;
                }
            }

            // Absorb blocks, if possible
            while (firstIndex < _blocks.Count)
            {
                SCSCoverageBlock block = _blocks.Values[firstIndex];
                // A block is absorbed only when End < read.Position. For example, block 0–1000
                // stays pending for a read at 1000 and is absorbed for a read at 1001.
                if (block.End < read.Position)
                {
                    // This block is done, read will start on a later Block.
                    AbsorbBlockCoverage(block, regions, blockRegionIndex, referenceBases);
                    _blocks.RemoveAt(firstIndex);
                }
                else
                {
                    // If the first one starts after this read ends, we have added all needed blocks
                    if (block.Start > lastCovered)
                        return;

                    // Adds one depth for each of the read's positions inside this block; negative
                    // and zero entries are skipped.
                    foreach (int readPosition in cycleToPosition)
                    {
                        if (readPosition <= 0)
                            continue;
                        int blockPosition = readPosition - 1 - block.Start;
                        if (blockPosition >= 0 && blockPosition < block.Coverage.Length)
                            block.Coverage[blockPosition]++;
                    }

                    firstIndex++;
                }
            }
        }

        /// <summary>
        /// Folds one block into the histogram. With null regions every position counts. With a
        /// non-null list only positions inside a region of this chromosome count, so an empty list
        /// counts nothing.
        /// </summary>
        private void AbsorbBlockCoverage(SCSCoverageBlock block, List<RegionStatistics> regions, int[] blockRegionIndex, byte[] referenceBases)
        {
            bool[] skipPosition = null;
            if (regions != null)
            {
                // Find out which positions are reported
                skipPosition = new bool[block.Coverage.Length];
                if (regions.Count > 0)
                {
                    // blockRegionIndex is indexed by million-position bucket to give the first
                    // region to scan, with -1 meaning none; e.g. block.Start 2,345,000 reads entry
                    // 2.
                    int regionBlockStart = block.Start / 1000000;
                    for (int regionIndex = blockRegionIndex[regionBlockStart]; regionIndex != -1 && regionIndex < regions.Count; regionIndex++)
                    {
                        RegionStatistics region = regions[regionIndex];
                        if (region.Chromosome != this.ChromosomeName)
                            continue;
                        // Breaking on the first region that starts past block.End relies on the
                        // regions being ordered by StartPosition from that index on.
                        if (region.StartPosition > block.End)
                            break;
                        if (region.EndPosition < block.Start)
                            continue;
                        // Region ends are inclusive and are mapped by subtracting block.Start
                        // directly; positions outside the block are clipped.
                        for (int position = region.StartPosition; position <= region.EndPosition; position++)
                        {
                            int blockPosition = position - block.Start;
                            if (blockPosition >= 0 && blockPosition < skipPosition.Length)
                                skipPosition[blockPosition] = true;
                        }
                    }
                }
            }

            for (int i = 0; i < block.Coverage.Length; i++)
            {
                int position = block.Start + i;
                // The last padded block can run past the chromosome end, so positions from
                // _chromosomeLength on are dropped. referenceBases must hold at least
                // _chromosomeLength entries.
                if (position >= _chromosomeLength)
                    break;
                if (skipPosition != null && !skipPosition[i])
                    continue;
                long depth = block.Coverage[i];
                char refBase = (char)referenceBases[position];
                if (refBase != 'N' && refBase != 'n') // skip Ns
                {
                    long oldCount;
                    // TryGetValue leaves oldCount at 0 for a depth not seen yet, so the first
                    // position at depth 7 stores 1.
                    _coverageHistogram.TryGetValue(depth, out oldCount);
                    _coverageHistogram[depth] = oldCount + 1;
                    ++_coverageHistogramBaseCount;
                }
            }
        }

        #region Serialization

        [Serializable]
        [ProtoContract]
        private class SCSCoverageBlock
        {
            [ProtoMember(1)]
            public const int BlockSize = 1000;

            [ProtoMember(2)]
            public int[] Coverage;

            [ProtoMember(3)]
            public int End;

            [ProtoMember(4)]
            public int Start;
        }

        #endregion
    }
}
