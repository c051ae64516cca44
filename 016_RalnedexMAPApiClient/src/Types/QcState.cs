/*
 * Pass or fail outcome that UpdateRunQcState records for a run.
 */
namespace Ralnedex.MAP.Api.Client.Types
{
    public enum QcState
    {
        Pass,
        Fail
    }
}
