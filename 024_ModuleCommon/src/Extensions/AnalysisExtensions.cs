using System;
using System.Linq;
using Ralnedex.MAP.Api.Model.Model;

namespace ModuleCommon.Extensions
{
    /// <summary>
    /// Analysis Object Extensions
    /// </summary>
    public static class AnalysisExtensions
    {
        public static bool HasGeneNormalization(this Analysis target)
        {
            // False when the analysis or its parameter list is null.
            return target?.Parameters?.Any(q => q.Type == "GeneNormalization") ?? false;
        }

        /// <summary>
        /// Gets the analysis parameter value
        /// </summary>
        /// <param name="analysis">analysis</param>
        /// <param name="parameterType">type of parameter</param>
        /// <param name="library">library</param>
        /// <returns>parameter value string</returns>
        public static string GetAnalysisParameter(this Analysis analysis, string parameterType, Library library)
        {
            // Returns empty when no library or type is given, before the analysis is looked at.
            if (library == null || parameterType == null) {
                return string.Empty;
            }

            // The first match wins. A parameter whose Library is null throws here when its Type
            // matches.
            return analysis?.Parameters?.Where(q => q.Type == parameterType && q.Library.Id == library.Id)
                .FirstOrDefault()?.Value ?? string.Empty;
        }

        /// <summary>
        /// Gets the analysis parameter value
        /// </summary>
        /// <param name="analysis">analysis</param>
        /// <param name="parameterType">type of parameter</param>
        /// <returns>parameter value string</returns>
        public static string GetAnalysisParameter(this Analysis analysis, string parameterType)
        {
            // Ignores library, so it can return a value that belongs to any library.
            return analysis?.Parameters?.Where(
                q => q.Type == parameterType)
                .FirstOrDefault()?.Value ?? string.Empty;
        }

    }
}
