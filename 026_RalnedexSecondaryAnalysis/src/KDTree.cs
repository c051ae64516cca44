using System;
using Ralnedex.Common;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
// interval key with reference name for approximate matching and custom overlap strategy
public struct AnnotationInterval : IEquatable<AnnotationInterval>
{
    /// <summary>
    /// Begin and End are both inclusive. Equality and hashing use Reference, Begin and End, never
    /// Indices. Copying the struct shares the Indices list; the copy constructor gives a separate
    /// one.
    /// </summary>
    public readonly int Begin;
    public readonly int End;
    public System.Collections.Generic.List<int> Indices;
    public readonly string Reference;

    public AnnotationInterval(string reference, int begin, int end, int id = -1)
    {
        Reference = reference;
        Begin = begin;
        End = end;
        // Indices starts with the given id, -1 when none is passed, and ToString reports that
        // first entry.
        Indices = new System.Collections.Generic.List<int> { id };
    }

    public AnnotationInterval(AnnotationInterval interval)
    {
        Reference = interval.Reference;
        Begin = interval.Begin;
        End = interval.End;
        Indices = new System.Collections.Generic.List<int>(interval.Indices);
    }

    public int CompareTo(AnnotationInterval interval)
    {
        if (Reference == interval.Reference)
        {
            if (Begin != interval.Begin)
                return Begin.CompareTo(interval.Begin);
            return End.CompareTo(interval.End);
        }

        return String.Compare(Reference, interval.Reference, StringComparison.Ordinal);
    }

    public override string ToString()
    {
        return string.Format("{0}: {1} - {2} (index: {3})", Reference, Begin, End, Indices[0]);
    }

    public bool Overlaps(AnnotationInterval readInterval, OverlapBehavior oBehavior, double customPercent)
    {
        // don't overlap on different sequences
        if (Reference != readInterval.Reference)
            return false;

        switch (oBehavior)
        {
            case OverlapBehavior.Any:
                // This test is inclusive: [1,5] and [5,9] overlap because they share position 5.
                if (End < readInterval.Begin || Begin > readInterval.End)
                    return false;
                break;
            case OverlapBehavior.Perfect:
                if ((readInterval.Begin != Begin) || (readInterval.End != End))
                    return false;
                break;
            // customPercent is a fraction, and both intervals must reach it. Example: [100,199]
            // and [150,249] overlap by 50 of 100 bases each, a ratio of 0.5, which fails at 0.6.
            // Disjoint intervals give a zero or negative overlap, so they fail any non-negative
            // threshold.
            case OverlapBehavior.CustomPercent:
                // get min and max
                int maxBegin = Begin < readInterval.Begin ? readInterval.Begin : Begin;
                int minEnd = End < readInterval.End ? End : readInterval.End;
                // add one since the interval is inclusive, but differences are exclusive
                int overlap = minEnd - maxBegin + 1;
                double ratioRef = (double)overlap / (double)(End - Begin + 1);
                double ratioRead = (double)overlap / (double)(readInterval.End - readInterval.Begin + 1);
                if (Math.Min(ratioRef, ratioRead) < customPercent)
                    return false;
                break;
            default:
                throw new ApplicationException(String.Format("ERROR: Encountered an unsupported overlap behavior: {0}", oBehavior));
        }

        return true;
    }

    public bool Equals(AnnotationInterval other)
    {
        return Begin == other.Begin && End == other.End && String.Equals(this.Reference, other.Reference);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        return obj is AnnotationInterval && Equals((AnnotationInterval)obj);
    }

    public override int GetHashCode()
    {
        int hashCode = Begin;
        hashCode = (hashCode * 397) ^ End;
        hashCode = (hashCode * 397) ^ Reference.GetHashCode();
        return hashCode;
    }

    public static bool operator ==(AnnotationInterval left, AnnotationInterval right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(AnnotationInterval left, AnnotationInterval right)
    {
        return !left.Equals(right);
    }
}

/// <summary>
/// Node for internal binary tree
/// </summary>
public class AnnotationIntervalNode
{
    public int Balance;
    public AnnotationInterval Key;
    public AnnotationIntervalNode Left;
    /// <summary>
    /// Max and MaxReference hold the greatest (reference, end) pair in this subtree. A reference
    /// that sorts later by ordinal order wins regardless of its end.
    /// </summary>
    public int Max;         // max end position
    public string MaxReference;
    public AnnotationIntervalNode Parent;
    public AnnotationIntervalNode Right;

    /// <summary>
    /// Class constructor
    /// </summary>
    /// <param name="key">Value of key to be stored in this node</param>
    public AnnotationIntervalNode(AnnotationInterval key, AnnotationIntervalNode parent)
    {
        // The key is copied so that the node owns its own Indices list.
        Key = new AnnotationInterval(key);
        Left = null;
        Parent = parent;
        Right = null;
        Balance = 0;
        Max = key.End;
        MaxReference = key.Reference;
    }

    /// <summary>
    /// This method compares existing max value with given key
    /// and sets it based on maximum left and right values
    /// </summary>
    public void StoreMax(AnnotationInterval interval)
    {
        // Ordinal reference order matches CompareTo, so the stored pair stays the largest under
        // the same order used for keys.
        if ((interval.Reference == MaxReference && interval.End > Max)
            || (String.Compare(interval.Reference, MaxReference, StringComparison.Ordinal) > 0))
        {
            MaxReference = interval.Reference;
            Max = interval.End;
        }
    }

    /// <summary>
    /// This method compares two nodes and sets max value between them
    /// in this node
    /// </summary>
    /// <param name="node">Node</param>
    public void StoreMax(AnnotationIntervalNode node)
    {
        if (node == null) return;
        if ( (node.MaxReference == MaxReference && node.Max > Max)
            || (String.Compare(node.MaxReference, MaxReference, StringComparison.Ordinal) > 0))
        {
            MaxReference = node.MaxReference;
            Max = node.Max;
        }
    }

    // return true if the current node greater than the search key.
    // see GetOverlappingSegments for how this implementation ensures that all overlapping segments are found.
    public bool IsGreaterThan(AnnotationInterval keyInterval)
    {
        // True when something in this subtree may still reach the key's Begin, either on the same
        // reference or on a reference that sorts after it.
        if (keyInterval.Reference == MaxReference && Max >= keyInterval.Begin)
            return true;
        return String.CompareOrdinal(MaxReference, keyInterval.Reference) > 0;
    }

    // return true if the search key doesn't overlap any segments in this node or any of its children.
    // see GetOverlappingSegments for how this implementation ensures that all overlapping segments are found.
    public bool KeyEndsBeforeNode(AnnotationInterval keyInterval)
    {
        // Keys to the right begin at or after this node's key in CompareTo order, so a search key
        // ending before Key.Begin misses them too.
        if (keyInterval.Reference == Key.Reference && keyInterval.End < Key.Begin)
            return true;
        return String.CompareOrdinal(keyInterval.Reference, Key.Reference) < 0;
    }

    // return true if the search key doesn't overlap any segments in this node or any of its children.
    // see GetOverlappingSegments for how this implementation ensures that all overlapping segments are found.
    public bool KeyStartsAfterNode(AnnotationInterval keyInterval)
    {
        // Max is the furthest end in the subtree, so a key starting beyond it overlaps nothing
        // here.
        if (keyInterval.Reference == MaxReference && keyInterval.Begin > Max)
            return true;
        return String.CompareOrdinal(keyInterval.Reference, MaxReference) > 0;
    }
}
}
