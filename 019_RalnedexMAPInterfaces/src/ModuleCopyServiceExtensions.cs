using System;
using Dalnero.Instr.UniversalCopyService.Contracts.Types;

namespace Ralnedex.MAP.Interfaces
{
    /// <summary>
    /// The short form in which the modules queue a file with the host's copy service: each copy is
    /// verified and requeued up to RequeueAttempts times; with archive the source is removed once
    /// copied. The host's service copies every file it is given, so AlwaysCopy is the only policy,
    /// and it has no compression.
    /// </summary>
    public static class ModuleCopyServiceExtensions
    {
        public const int RequeueAttempts = 3;

        public static void QueueFileCopy(this IModuleCopyService copyService, string absoluteSourcePath, string relativeDestination,
            CopyPolicy policy = CopyPolicy.AlwaysCopy, bool archive = false, bool compress = false)
        {
            if (policy != CopyPolicy.AlwaysCopy || compress)
            {
                throw new NotSupportedException("The copy service copies every file as it is, with the AlwaysCopy policy.");
            }

            copyService.QueueFileCopy(absoluteSourcePath, relativeDestination, RequeueAttempts, archive, true);
        }
    }
}
