using System;
using System.Collections.Generic;

namespace Ralnedex.SecondaryAnalysis
{
    public static class ExceptionUtils
    {
        /// <summary>
        /// One line per exception in the chain, outermost first: type and message, and the stack
        /// trace lines when asked.
        /// </summary>
        public static string[] GetComprehensiveErrorStringArray(Exception ex, bool includeInnerExceptions, bool includeStackTrace)
        {
            var lines = new List<string>();
            for (var e = ex; e != null; e = includeInnerExceptions ? e.InnerException : null)
            {
                lines.Add(string.Format("{0}: {1}", e.GetType().Name, e.Message));
                if (includeStackTrace && e.StackTrace != null)
                    lines.AddRange(e.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
            return lines.ToArray();
        }
    }
}
