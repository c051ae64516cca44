/*
 * Container for region enrichment totals and per-region lists, kept as an unpadded set and a
 * padded set and serialized with protobuf. It has no logic, and its ProtoMember numbers fix the
 * serialized field order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Isis.Shared;
using ProtoBuf;

namespace Ralnedex.SecondaryAnalysis
{
    [Serializable]
    [ProtoContract]
    public class RegionEnrichmentStats
    {
        [ProtoMember(1)]
        public int AlignedReadsTotal; // This includes duplicates, the Aligner's CoverageStatistics do not

        [ProtoMember(2)] 
        public int RegionReadsTotal;
        [ProtoMember(3)] 
        public long RegionBasesTotal; //non-padded region reads, based on alignment-start position
        [ProtoMember(4)] 
        public List<RegionStatistics> Regions;
        [ProtoMember(5)] 
        public int RegionPaddingSize;
        /// <summary>
        /// Members 6 to 8 are the padded counterparts of members 2 to 4.
        /// </summary>
        [ProtoMember(6)] 
        public int RegionReadsPaddedTotal;
        [ProtoMember(7)] 
        public long RegionBasesPaddedTotal;
        [ProtoMember(8)] 
        public List<RegionStatistics> RegionsPadded;
    }
}
