/*
 * Lists run lifecycle states taken by UpdateRunState, from New through sequencing and primary
 * analysis outcomes.
 */
namespace Ralnedex.MAP.Api.Client.Types
{
    // ReSharper disable once UnusedMember.Global
    public enum RunState
    {
        New,
        Running,
        Stopped,
        Errored,
        SequencingCompleted,
        PrimaryAnalysisCompleted,
        PrimaryAnalysisErrored
    }
}
