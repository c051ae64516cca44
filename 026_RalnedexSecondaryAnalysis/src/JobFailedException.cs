using System;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// A step of the analysis failed in a way the user can act on; the worker reports its message
    /// alone, without the stack trace.
    /// </summary>
    public class JobFailedException : Exception
    {
        public JobFailedException(string message) : base(message)
        {
        }

        public JobFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
