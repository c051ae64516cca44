using System.Collections.Generic;

using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
public static class CigarAlignmentUtil
{
    private struct CigarAlignmentEdit
    {
        public readonly CigarOp Op;
        public readonly uint Start;

        public CigarAlignmentEdit(uint initStart, CigarOp initOp)
        {
            Start = initStart;
            Op = initOp;
        }
    }

    /// <summary>
    /// Copies each D op of deletionAlignment into editAlignment. A deletion's position is counted
    /// along read-span ops of deletionAlignment and matched against reference-span ops of
    /// editAlignment. Example: deletions 5M2D5M and edits 10M give 5M2D5M.
    /// </summary>
    public static CigarAlignment AddDeletionsToAlignment(CigarAlignment editAlignment, CigarAlignment deletionAlignment)
    {
        ManifestAlignment.ValidateTargetAlignment(deletionAlignment);

        var deletionLocations = new List<CigarAlignmentEdit>();

        uint deletionPosition = 0;
        foreach (CigarOp deletionOp in deletionAlignment)
        {
            if (deletionOp.Type == 'D')
            {
                deletionLocations.Add(new CigarAlignmentEdit(deletionPosition, deletionOp));
            }
            if (deletionOp.IsReadSpan())
            {
                deletionPosition += deletionOp.Length;
            }
        }
        var result = new CigarAlignment();

        uint editPosition = 0;
        List<CigarAlignmentEdit>.Enumerator deletionLocationEnum = deletionLocations.GetEnumerator();
        bool deletionLocationStillValid = deletionLocationEnum.MoveNext();
        foreach (CigarOp editOp in editAlignment)
        {
            CigarOp remainingOp = editOp.DeepCopy();
            uint editEnd = editPosition + (remainingOp.IsReferenceSpan() ? remainingOp.Length : 0);

            // process deletion ops while the next one is before the end of the current edit cigar op
            while (deletionLocationStillValid)
            {
                uint deletionStart = deletionLocationEnum.Current.Start;
                // A deletion landing exactly on the end of this op is left for the next op, so it
                // goes before that op. Deletions beyond the end of the last op are not added.
                if (editEnd <= deletionStart)
                    break;

                // there is a valid overlap betwee operation and deletion locations, handle it (we skip processing if the deletion is before the start of the remaining edit op, this can happen if multiple deletions exist at the same spot)
                if (editPosition <= deletionStart)
                {
                    // Zero when the deletion sits at the start of the remaining op; Compress then
                    // runs over the whole result once all ops are added.
                    uint subOpLength = deletionStart - editPosition;
                    result.Add(new CigarOp(remainingOp.Type, subOpLength));
                    result.Add(deletionLocationEnum.Current.Op.DeepCopy());
                    remainingOp.Length -= subOpLength;
                    editPosition += subOpLength;
                }

                deletionLocationStillValid = deletionLocationEnum.MoveNext();
            }

            result.Add(remainingOp);
            editPosition = editEnd;
        }

        result.Compress();
        return result;
    }        
}
}
