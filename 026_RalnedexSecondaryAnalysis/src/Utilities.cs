using System;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    public static class Utilities
    {
        public static string GetReverseComplement(string bases)
        {
            return SequenceUtilities.GetReverseComplement(bases);
        }

        public static bool ArrayContains<T>(T[] array, T value)
        {
            return Array.IndexOf(array, value) >= 0;
        }
    }
}
