using System.Collections.Generic;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Balanced (AVL) interval tree of AnnotationIntervals, ordered by reference, begin and end,
    /// each node holding the greatest (reference, end) of its subtree. Inserting an interval that
    /// is already there adds its indices to the stored one. Queries return the indices of the
    /// stored intervals that overlap in interval order. CustomPercent has no percentage here and
    /// so takes any overlap.
    /// </summary>
    public class AnnotationIntervalTree
    {
        private AnnotationIntervalNode _root;

        public void Insert(AnnotationInterval interval)
        {
            bool grew;
            _root = Insert(_root, null, interval, out grew);
        }

        public bool Overlaps(AnnotationInterval interval, OverlapBehavior behavior)
        {
            return Find(_root, interval, behavior, null);
        }

        /// <summary>
        /// Adds the indices of every overlapping interval to the list; entries already in it stay.
        /// </summary>
        public void GetAllOverlappingIndices(AnnotationInterval interval, ref List<int> indices, OverlapBehavior behavior)
        {
            Find(_root, interval, behavior, indices);
        }

        /// <summary>
        /// Walks the subtrees that can overlap the key. With no list it stops at the first overlap.
        /// </summary>
        private static bool Find(AnnotationIntervalNode node, AnnotationInterval key, OverlapBehavior behavior, List<int> indices)
        {
            if (node == null || node.KeyStartsAfterNode(key)) return false;
            bool found = Find(node.Left, key, behavior, indices);
            if (found && indices == null) return true;
            if (node.Key.Overlaps(key, behavior, 0.0))
            {
                if (indices == null) return true;
                indices.AddRange(node.Key.Indices);
                found = true;
            }
            if (node.KeyEndsBeforeNode(key)) return found;
            return Find(node.Right, key, behavior, indices) || found;
        }

        private static AnnotationIntervalNode Insert(AnnotationIntervalNode node, AnnotationIntervalNode parent,
            AnnotationInterval key, out bool grew)
        {
            if (node == null)
            {
                grew = true;
                return new AnnotationIntervalNode(key, parent);
            }
            int order = key.CompareTo(node.Key);
            if (order == 0)
            {
                node.Key.Indices.AddRange(key.Indices);
                grew = false;
                return node;
            }

            node.StoreMax(key);
            if (order < 0)
            {
                node.Left = Insert(node.Left, node, key, out grew);
                if (grew) node.Balance--;
            }
            else
            {
                node.Right = Insert(node.Right, node, key, out grew);
                if (grew) node.Balance++;
            }
            if (!grew || node.Balance == 0)
            {
                grew = false;
                return node;
            }
            if (node.Balance == 1 || node.Balance == -1) return node;

            grew = false;
            if (node.Balance < 0)
            {
                if (node.Left.Balance > 0) node.Left = RotateLeft(node.Left);
                return RotateRight(node);
            }
            if (node.Right.Balance < 0) node.Right = RotateRight(node.Right);
            return RotateLeft(node);
        }

        // Balance is the right height minus the left height.
        private static AnnotationIntervalNode RotateRight(AnnotationIntervalNode node)
        {
            AnnotationIntervalNode left = node.Left;
            node.Left = left.Right;
            if (left.Right != null) left.Right.Parent = node;
            left.Right = node;
            left.Parent = node.Parent;
            node.Parent = left;
            node.Balance = node.Balance + 1 - System.Math.Min(left.Balance, 0);
            left.Balance = left.Balance + 1 + System.Math.Max(node.Balance, 0);
            UpdateMax(node);
            UpdateMax(left);
            return left;
        }

        private static AnnotationIntervalNode RotateLeft(AnnotationIntervalNode node)
        {
            AnnotationIntervalNode right = node.Right;
            node.Right = right.Left;
            if (right.Left != null) right.Left.Parent = node;
            right.Left = node;
            right.Parent = node.Parent;
            node.Parent = right;
            node.Balance = node.Balance - 1 - System.Math.Max(right.Balance, 0);
            right.Balance = right.Balance - 1 + System.Math.Min(node.Balance, 0);
            UpdateMax(node);
            UpdateMax(right);
            return right;
        }

        private static void UpdateMax(AnnotationIntervalNode node)
        {
            node.Max = node.Key.End;
            node.MaxReference = node.Key.Reference;
            node.StoreMax(node.Left);
            node.StoreMax(node.Right);
        }
    }
}
