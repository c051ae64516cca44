/*
 * Every member is a getter: strings for paths and log names, two int checkpoints, a
 * string-to-string configuration map and raw bytes that IWorkflow.Run receives alongside the rest.
 */
using System.Collections.Generic;

namespace RunWorkflow
{
    /// <summary>
    /// What the launcher hands to a workflow's Run.
    /// </summary>
    public interface IWorkflowParameters
    {
        string WorkflowPath { get; }
        string RunFolder { get; }
        string ForceAlignmentDir { get; }
        int StartCheckpoint { get; }
        int StopCheckpoint { get; }
        string LogName { get; }
        string ErrorLogName { get; }
        string WorkflowType { get; }
        Dictionary<string, string> ConfigParameters { get; }
        byte[] SerializedWorkerData { get; }
    }
}
