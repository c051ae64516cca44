using System.Collections.Generic;

namespace SequencingFiles
{
    /// <summary>
    /// A doubly linked list that can also be reversed in place, as the aligner does to clip a
    /// CIGAR from either end.
    /// </summary>
    public class DoubleLinkedList<T> : LinkedList<T>
    {
        public void Reverse()
        {
            LinkedListNode<T> node = First;
            while (node != null)
            {
                LinkedListNode<T> next = node.Next;
                Remove(node);
                AddFirst(node);
                node = next;
            }
        }
    }
}
