using System;
using System.Collections.Generic;
using ProtoBuf;
using SequencingFiles;

namespace Isis.Shared
{
    /// <summary>
    /// A TruSeq amplicon (or targeted RNA) manifest: its probes, the targets they amplify, and the
    /// intervals where variants may be called. ManifestHelper fills it from the manifest file; the
    /// amplicon workflow adds the pseudogenome layout. It travels to the AlignAmplicons and
    /// BamStats programs inside their protobuf arguments: probes and targets keep their identity
    /// there (AsReference), and after reading, each probe gets back its list of targets and each
    /// target its manifest. The [Intervals] section stays in the calling process.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class AmpliconManifest
    {
        [ProtoMember(1)]
        public string Name;

        public ManifestHeader HeaderSection = new ManifestHeader();

        [ProtoMember(2, AsReference = true)]
        public ProbeSet[] Probes;

        [ProtoMember(3, AsReference = true)]
        public ProbeSetTarget[] Targets;

        /// <summary>
        /// Variant calling intervals of the [Intervals] section by chromosome, made
        /// non-overlapping.
        /// </summary>
        [NonSerialized]
        public Dictionary<string, List<GenomicInterval>> Intervals;

        /// <summary>
        /// "chromosome:position" of each design position to its offset in the manifest's
        /// pseudogenome.
        /// </summary>
        [ProtoMember(4)]
        public Dictionary<string, int> PositionMapping;

        [ProtoMember(5)]
        public int PseudogenomeLength;

        [ProtoAfterDeserialization]
        private void RestoreLinks()
        {
            if (Targets == null) return;
            foreach (ProbeSetTarget target in Targets)
            {
                target.Manifest = this;
                // A target whose two probes are the same is listed once, as the manifest loader does
                if (target.ProbeA != null) target.ProbeA.Targets.Add(target);
                if (target.ProbeB != null && target.ProbeB != target.ProbeA) target.ProbeB.Targets.Add(target);
            }
        }

        /// <summary>
        /// The [Header] section.
        /// </summary>
        [Serializable]
        public class ManifestHeader
        {
            /// <summary>
            /// The manifest's name as the "Manifest" row gives it.
            /// </summary>
            public string Manifest;
        }
    }

    /// <summary>
    /// One probe pair of a manifest ([Probes] row). Read1Tag is the reverse complement of the DLSO
    /// sequence, Read2Tag the ULSO sequence; a read starts with one of them.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class ProbeSet
    {
        [ProtoMember(1)]
        public string LocusID;
        [ProtoMember(2)]
        public string Species;
        [ProtoMember(3)]
        public string BuildID;
        [ProtoMember(4)]
        public string SubmittedSequence;
        [ProtoMember(5)]
        public string Chromosome;
        [ProtoMember(6)]
        public int StartPosition;
        [ProtoMember(7)]
        public int EndPosition;
        [ProtoMember(8)]
        public bool SubmittedSequenceReverseStrand;
        [ProtoMember(9)]
        public string Read1Tag;
        [ProtoMember(10)]
        public string Read2Tag;
        [ProtoMember(11)]
        public bool ReverseStrand;

        /// <summary>
        /// Targets amplified with this probe (as probe A or B); rebuilt, not sent, over protobuf.
        /// </summary>
        [NonSerialized]
        public List<ProbeSetTarget> Targets = new List<ProbeSetTarget>();
    }

    /// <summary>
    /// One amplicon of a manifest ([Targets] row): the two probes around it, its place on the
    /// genome (1-based, inclusive) and its sequences. FullAmpliconSequence is probe B's Read1Tag,
    /// the target sequence and the reverse complement of probe A's Read2Tag.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class ProbeSetTarget
    {
        [ProtoMember(1)]
        public string Name;
        [ProtoMember(2)]
        public int Index;
        [ProtoMember(3, AsReference = true)]
        public ProbeSet ProbeA;
        [ProtoMember(4, AsReference = true)]
        public ProbeSet ProbeB;
        [ProtoMember(5)]
        public string Species;
        [ProtoMember(6)]
        public string Build;
        [ProtoMember(7)]
        public string Chromosome;
        [ProtoMember(8)]
        public int StartPosition;
        [ProtoMember(9)]
        public int EndPosition;
        [ProtoMember(10)]
        public bool ReverseStrand;
        [ProtoMember(11)]
        public string Sequence;
        [ProtoMember(12)]
        public string ReverseSequence;
        [ProtoMember(13)]
        public string FullAmpliconSequence;
        [ProtoMember(14)]
        public string FullReverseSequence;

        /// <summary>
        /// Optional alignment of the target to the reference (M and D operations only).
        /// </summary>
        [NonSerialized]
        public CigarAlignment ReferenceAlignment;

        [ProtoMember(15)]
        private string ReferenceAlignmentCigar
        {
            get { return ReferenceAlignment == null ? null : ReferenceAlignment.ToString(); }
            set { ReferenceAlignment = value == null ? null : new CigarAlignment(value); }
        }

        /// <summary>
        /// Optional soft clipping: reads in this direction ("+" or "-") are clipped back to the
        /// genome positions from SoftClipUpstream to SoftClipDownstream.
        /// </summary>
        [ProtoMember(16)]
        public string SoftClipReadDirection;
        [ProtoMember(17)]
        public int SoftClipUpstream;
        [ProtoMember(18)]
        public int SoftClipDownstream;

        // Targeted RNA manifests
        [ProtoMember(19)]
        public string GeneName;
        [ProtoMember(20)]
        public string AssayID;
        [ProtoMember(21)]
        public string AmpliconID;

        /// <summary>
        /// Index of the target's chromosome in the BAM header; set before alignment.
        /// </summary>
        [ProtoMember(22)]
        public int ReferenceIndex;

        /// <summary>
        /// Where the amplicon starts in the manifest's pseudogenome.
        /// </summary>
        [ProtoMember(23)]
        public int ConcatenatedOffset;

        [NonSerialized]
        public AmpliconManifest Manifest;
    }
}
