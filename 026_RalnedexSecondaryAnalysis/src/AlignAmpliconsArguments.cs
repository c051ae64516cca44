/*
 * Holds the settings for one amplicon alignment run as a protobuf contract: the alignment set, the
 * manifest, the reference sequences, and flags and limits for read stitching, soft clipping and
 * aligner distances. The numbers in the ProtoMember attributes identify the fields when data is
 * serialized, so renumbering or reusing a tag breaks reading data written with the old numbers.
 */
using System.Collections.Generic;
using ProtoBuf;
using SequencingFiles;


namespace Ralnedex.SecondaryAnalysis
{
    [ProtoContract]
    public class AlignAmpliconsArguments
    {
        [ProtoMember(1)]
        public AmpliconAlignmentSet AlignmentSet;
        [ProtoMember(2)]
        public Isis.Shared.AmpliconManifest Manifest;
        [ProtoMember(3)]
        public List<GenomeMetadata.SequenceMetadata> Sequences;

        [ProtoMember(4)]
        public bool StoreTargetHits;      // if true, stores all target hits
        [ProtoMember(5)]
        public bool StitchReads;
        [ProtoMember(6)]
        public bool SoftClipUnalignedStartBases;
        [ProtoMember(7)]
        public bool SoftClipUnalignedEndBases;
        /// <summary>
        /// Both distance limits are doubles, and the short-read limit is a separate value from the
        /// general one.
        /// </summary>
        [ProtoMember(8)]
        public double AmpliconAlignerMaxDistance;
        [ProtoMember(9)]
        public double AmpliconAlignerMaxShortReadDistance;
        [ProtoMember(10)]
        public bool IsCFTRScreen;
        [ProtoMember(11)]
        public bool ForbidAnchoringWithSoftClip;
        [ProtoMember(12)]
        public int TruSeqAmpliconAlignerMaxIndelSize;
    }
}
