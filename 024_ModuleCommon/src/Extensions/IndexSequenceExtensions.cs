/*
 * Gives null-tolerant accessors for an index sequence's text and name. A fallback overload reads
 * the sequence text from an analysis parameter, matched by type and library, when no sequence
 * object is given.
 */
using System;
using System.Linq;
using Ralnedex.MAP.Api.Model.Model;

namespace ModuleCommon.Extensions
{
    /// <summary>
    /// Extension object and methods for Index Sequences
    /// </summary>
    public static class IndexSequenceExtensions
    {
        public static string GetSequenceString(this IndexSequence target)
        {
            return target?.Sequence ?? string.Empty;
        }

        public static string GetSequenceName(this IndexSequence target)
        {
            return target?.Name ?? string.Empty;
        }


        /// <summary>
        /// A non-null sequence always wins and its Sequence is returned as is, even when null.
        /// Otherwise the value comes from the first parameter whose Type equals indexSequenceType
        /// and whose Library.Id matches, or is empty.
        /// </summary>
        public static string GetSequenceString(this IndexSequence sequence, Analysis analysis, Library library, string indexSequenceType)
        {
            if (sequence != null)
            {
                return sequence.Sequence;
            }

            if (library == null)
            {
                return string.Empty;
            }

            return analysis?.Parameters?.Where(q => q.Type == indexSequenceType && q.Library.Id == library.Id)
                       .FirstOrDefault()?.Value
                   ?? string.Empty;
        }
    }
}
