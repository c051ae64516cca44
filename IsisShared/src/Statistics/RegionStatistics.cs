using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Isis.Shared
{
    /// <summary>
    /// Counts for one enrichment region (1-based, inclusive), per read, with the coverage of each
    /// of its positions and the reads each sample put in it. It goes to the BamStats program and
    /// back over protobuf; the variant summary stays in the calling process.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class RegionStatistics
    {
        [ProtoMember(1)]
        public string Chromosome;
        [ProtoMember(2)]
        public int StartPosition;
        [ProtoMember(3)]
        public int EndPosition;
        [ProtoMember(4)]
        public long[] ClustersRaw;
        [ProtoMember(5)]
        public long[] ClustersPF;
        [ProtoMember(6)]
        public long[] BaseCount;
        [ProtoMember(7)]
        public long[] NoCallCount;
        [ProtoMember(8)]
        public long[] AlignedBaseCount;
        [ProtoMember(9)]
        public long[] ErrorCount;
        [ProtoMember(10)]
        public int[] CoverageByPosition;
        [ProtoMember(11)]
        public Dictionary<string, int> ReadsBySample;

        public VariantsForSequence VariantInfo;
    }
}
