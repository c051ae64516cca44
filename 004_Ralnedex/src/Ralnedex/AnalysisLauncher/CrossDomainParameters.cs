namespace Ralnedex.AnalysisLauncher
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Deriving from MarshalByRefObject makes the child domain's worker read these values through a
    /// proxy to the launcher's domain instead of a serialized copy.
    /// </summary>
    public sealed class CrossDomainParameters : MarshalByRefObject, RunWorkflow.IWorkflowParameters
    {
        public CrossDomainParameters(string pWorkflowPath, string pRunFolder, string pAlignmentFolder, int pStartCheckpoint, int pStopCheckpoint, string pWorkflowType,
            Dictionary<string, string> pConfigParameters, string pLogName, string pErrorLogName, byte[] serializedWorkerData = null)
        {
            // WorkflowPath is the found dll's full path, or the comma-joined list when duplicates
            // were found.
            WorkflowPath = pWorkflowPath;
            RunFolder = pRunFolder;
            ForceAlignmentDir = pAlignmentFolder;
            StartCheckpoint = pStartCheckpoint;
            StopCheckpoint = pStopCheckpoint;
            WorkflowType = pWorkflowType;
            // The dictionary is kept by reference, not copied.
            ConfigParameters = pConfigParameters;
            LogName = pLogName;
            ErrorLogName = pErrorLogName;
            SerializedWorkerData = serializedWorkerData;
        }

        /// <summary>Absolute path to the workflow .dll containing the desired workflow</summary>
        public string WorkflowPath { get; private set; }

        /// <summary>Desired Run Folder directory</summary>
        public string RunFolder { get; private set; }

        /// <summary>Alignment folder with data to force alignment over.</summary>
        public string ForceAlignmentDir { get; private set; }

        /// <summary>First Checkpoint to processs</summary>
        public int StartCheckpoint { get; private set; }

        /// <summary>Last Checkpoint to processs</summary>
        public int StopCheckpoint { get; private set; }

        /// <summary>Name of the Analysis log in the Logs Folder.</summary>
        public string LogName { get; private set; }

        /// <summary>Name of the error log in the Logs Folder.</summary>
        public string ErrorLogName { get; private set; }

        /// <summary>Mapper algorithm for load that maps algorithm key to plugin.</summary>
        public string WorkflowType { get; private set; }

        /// <summary>Dictionary of parameters required by the workflow.</summary>
        public Dictionary<string, string> ConfigParameters { get; private set; }

        /// <summary>
        /// Optional; null when the caller passes no data.
        /// </summary>
        public byte[] SerializedWorkerData { get; private set; }
    }
}
