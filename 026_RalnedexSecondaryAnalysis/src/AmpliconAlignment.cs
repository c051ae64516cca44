/*
 * Defines the records that amplicon alignment works with. BamAmpliconAlignment wraps a BAM record
 * together with its amplicon, assay and gene labels, reference coordinates, clipping counts and
 * qualities. AmpliconAlignmentSet is a protobuf contract that names one sample's alignment inputs
 * and outputs. TranscriptTuple groups gene, assay and amplicon names, but its identity rests on
 * AssayID alone.
 */
using System;
using Isis.Shared;
using ProtoBuf;
using SequencingFiles;

using Ralnedex.Common;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Sorting a list of these orders it by single-end alignment quality only, lowest first.
    /// </summary>
    public class BamAmpliconAlignment : IComparable<BamAmpliconAlignment>
    {
        public BamAlignment Alignment;
        public string AmpliconID;
        public string AssayID;
        public string BarcodeIndex;
        public int ClippedReferenceBegin;
        public int EditDistance;
        public string GeneName;
        public int NumClippedPrefixBases;
        public int NumClippedSuffixBases;
        public int PairedEndAlignmentQuality;
        public int Position;
        public int ReferenceBegin;
        public int ReferenceEnd;
        public int SingleEndAlignmentQuality;
        public string Target;
        public ProbeSetTarget ProbeTarget;

        public BamAmpliconAlignment()
        {
            Alignment = new BamAlignment();
        }

        /// <summary>
        /// Alignment is rebuilt through BamAlignment's copy constructor, so the copy holds its own
        /// BamAlignment object. The other fields are assigned directly.
        /// </summary>
        public BamAmpliconAlignment(BamAmpliconAlignment al)
        {
            Alignment = new BamAlignment(al.Alignment);
            AmpliconID = al.AmpliconID;
            AssayID = al.AssayID;
            BarcodeIndex = al.BarcodeIndex;
            ClippedReferenceBegin = al.ClippedReferenceBegin;
            EditDistance = al.EditDistance;
            GeneName = al.GeneName;
            NumClippedPrefixBases = al.NumClippedPrefixBases;
            NumClippedSuffixBases = al.NumClippedSuffixBases;
            PairedEndAlignmentQuality = al.PairedEndAlignmentQuality;
            Position = al.Position;
            ReferenceBegin = al.ReferenceBegin;
            ReferenceEnd = al.ReferenceEnd;
            SingleEndAlignmentQuality = al.SingleEndAlignmentQuality;
            Target = al.Target;
            ProbeTarget = al.ProbeTarget;
        }

        public int CompareTo(BamAmpliconAlignment al)
        {
            // Any instance compares greater than null, so null sorts ahead of every alignment.
            if (al == null)
                return 1;
            return SingleEndAlignmentQuality.CompareTo(al.SingleEndAlignmentQuality);
        }
    }

    /// <summary>
    /// The ProtoMember numbers identify each field in serialized data and must stay stable.
    /// </summary>
    [ProtoContract]
    public class AmpliconAlignmentSet
    {
        [ProtoMember(1)]
        public string ConcatenatedUncompressedBamPath;
        [ProtoMember(2)]
        public int GenomeIndex;
        [ProtoMember(3)]
        public bool IsPairedEnd;
        [ProtoMember(4)]
        public string Mate1FastqPath;
        [ProtoMember(5)]
        public string Mate2FastqPath;
        [ProtoMember(6)]
        public string SamHeader;
        [ProtoMember(7)]
        public string SampleID;
        [ProtoMember(8)]
        public int SampleIndex;
        [ProtoMember(9)]
        public string UncompressedBamPath;
    }



    /// <summary>
    /// Tuple to store key transcript info
    /// </summary>
    public struct TranscriptTuple : IComparable<TranscriptTuple>
    {
        public readonly string AmpliconID;
        public readonly string AssayID;
        public readonly string GeneName;

        public TranscriptTuple(string geneName, string assayID, string ampliconID)
        {
            GeneName = geneName;
            AssayID = assayID;
            AmpliconID = ampliconID;
        }

        /// <summary>
        /// Only AssayID takes part, compared ordinally. Two tuples with the same assay but
        /// different gene or amplicon names compare as 0.
        /// </summary>
        public int CompareTo(TranscriptTuple tt)
        {
            return String.Compare(AssayID, tt.AssayID, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            // is the object valid?
            if (obj == null)
                return false;

            // does the object cast as this type?
            TranscriptTuple castObj = (TranscriptTuple) obj;
            // Equality follows the same rule as CompareTo. In a dictionary or hash set, tuples
            // that share an AssayID collapse into a single entry.
            return AssayID.Equals(castObj.AssayID);
        }

        public override int GetHashCode()
        {
            // Hashing on AssayID alone keeps the hash consistent with Equals.
            return AssayID.GetHashCode();
        }
    }
}
