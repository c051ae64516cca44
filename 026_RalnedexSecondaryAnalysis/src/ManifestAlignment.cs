/*
 * Parses a manifest target's CIGAR string, compresses it and throws unless every operation is a
 * match (M) or a deletion (D).
 */
namespace Ralnedex.SecondaryAnalysis
{
    using System;
    using SequencingFiles;

    public static class ManifestAlignment
    {
        static readonly char[] AllowedManifestCigarOps = new char[] {'M', 'D'};

        public static void ValidateTargetAlignment(CigarAlignment al)
        {
            foreach (CigarOp cop in al)
            {
                if (!Utilities.ArrayContains(AllowedManifestCigarOps, cop.Type))
                    throw new Exception(String.Format("ERROR: manifest target alignments do not allow cigar operation '{0}' in alignment '{1}'", cop.Type, al));
            }
        }

        public static CigarAlignment ParseTargetAlignment(string s)
        {
            var al = new CigarAlignment(s);
            // Validation runs on the compressed alignment, so the error message quotes that form.
            al.Compress();
            ValidateTargetAlignment(al);
            return al;
        }
    }
}
