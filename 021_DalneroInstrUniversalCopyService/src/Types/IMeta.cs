/*
 * Declares a string-to-string Meta dictionary interface, marked Obsolete with the error flag so
 * any reference to it fails to compile.
 */
using System.Collections.Generic;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [System.Obsolete("This will be removed shortly, it was a failed attempt at emulating proprietary ServiceStack DTOs", true)]

    public interface IMeta
    {
        // ReSharper disable once InconsistentNaming
        Dictionary<string, string> Meta { get; set; }
    }
}
