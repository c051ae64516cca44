/*
 * Lists the states an analysis can report, from New and Queued through completion, cancellation
 * and copying.
 */
namespace Ralnedex.MAP.Api.Client.Interfaces
{
    public enum AnalysisState
    {
        New,
        Queued,
        Running,
        Stopped,
        Errored,
        Completed,
        CancelPending,
        Cancelled,
        Copying,
        StopCopyPending,
        CopyStopped
    }
}
