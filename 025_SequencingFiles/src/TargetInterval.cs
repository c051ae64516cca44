using System;
using System.Collections.Generic;

namespace SequencingFiles
{
    /// <summary>
    /// A target region on one reference sequence, from Begin to End. Intervals sort by reference
    /// index, then Begin, then End, so that overlapping neighbours can be merged in one pass.
    /// </summary>
    public class TargetInterval : IComparable<TargetInterval>
    {
        public string ReferenceName;
        public int ReferenceIndex;
        public int Begin;
        public int End;

        public TargetInterval(string referenceName, int referenceIndex, int begin, int end)
        {
            ReferenceName = referenceName;
            ReferenceIndex = referenceIndex;
            Begin = begin;
            End = end;
        }

        /// <summary>
        /// True when both lie on the same reference and share at least one position.
        /// </summary>
        public bool Overlaps(TargetInterval other)
        {
            return ReferenceIndex == other.ReferenceIndex && Begin <= other.End && other.Begin <= End;
        }

        public int CompareTo(TargetInterval other)
        {
            if (ReferenceIndex != other.ReferenceIndex) return ReferenceIndex.CompareTo(other.ReferenceIndex);
            return Begin != other.Begin ? Begin.CompareTo(other.Begin) : End.CompareTo(other.End);
        }
    }

    /// <summary>
    /// The target intervals of one manifest, with the genome they lie on.
    /// </summary>
    public class IntervalSet
    {
        public string ManifestName;
        public int GenomeIndex;
        public string ReferencePath;
        public List<TargetInterval> TargetIntervals = new List<TargetInterval>();
    }
}
