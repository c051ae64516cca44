/*
 * Holds FASTQ-generation settings as a protobuf-serializable object. GetFromIsisConfig copies its
 * four values from an IsisConfiguration.
 */
using System;
using Ralnedex.SecondaryAnalysis.VariantCalling;
using ProtoBuf;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// The ProtoMember numbers are the wire tags. Changing them stops earlier serialized data from
    /// mapping back onto these fields.
    /// </summary>
    [ProtoContract]
    public class FastqConfig
    {
        [ProtoMember(1)]
        public bool ConvertMissingBCLsToNoCalls;

        [ProtoMember(2)]
        public float AdapterTrimmingStringency;

        [ProtoMember(3)]
        public Int32 NMaskShortAdapterReads;

        [ProtoMember(4)]
        public float ReadStitchMinimumMatch;

        /// <summary>
        /// Takes a plain copy of the four settings, so later changes to masterConfig do not show up
        /// here.
        /// </summary>
        public static FastqConfig GetFromIsisConfig(IsisConfiguration masterConfig)
        {
            return new FastqConfig()
            {
                ConvertMissingBCLsToNoCalls = masterConfig.ConvertMissingBCLsToNoCalls,
                AdapterTrimmingStringency = masterConfig.AdapterTrimmingStringency,
                NMaskShortAdapterReads = masterConfig.NMaskShortAdapterReads,
                ReadStitchMinimumMatch = masterConfig.ReadStitchMinimumMatch
            };
        }
    }
}
