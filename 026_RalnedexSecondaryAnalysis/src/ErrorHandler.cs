using System;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Receives one log or error line; the workers, wrappers and tools hand these to each other.
    /// </summary>
    public delegate void ErrorHandler(string message);

    public delegate void HandleThreadExceptionDelegate(Exception e);
}
