/*
 * Runs an analysis worker through an AnalysisLauncher and watches it from the calling thread. The
 * launcher gets the Isis config settings, and the workflow subscribes to its finished and error
 * events before starting it. A loop then checks once a second and sends each new job step as a
 * Running status.
 */
using Ralnedex.AnalysisLauncher;
using Ralnedex.MAP.Api.Client.Interfaces;
using BaseAnalysisWorkflow.Utilities;

namespace IsisWorkflow
{
    public abstract class IsisWorkflow : BaseAnalysisWorkflow.BaseAnalysisWorkflow
    {
        private AnalysisLauncher _launcher;

        public IsisWorkflow(string name) : base(name)
        {
        }

        protected IsisWorkflow(string name, string analysisWorkerName) : base(name, analysisWorkerName)
        {
        }

        protected override bool LaunchAnalysis(int startCheckpoint, int stopCheckpoint, string logName, string errorLogName)
        {
            var configSettings = ConfigHelper.GetIsisConfigSettings(WorkflowDirectory, GenomeInstallDirectory);
            _launcher = new AnalysisLauncher();
            _launcher.PrepWorkerToRun(RunFolder, AnalysisFolder, WorkflowDirectory, AnalysisWorkerName, startCheckpoint, stopCheckpoint, configSettings, logName, errorLogName);
            // Subscribing before Start means events raised early in the run are still handled.
            _launcher.Finished += LauncherFinished;
            _launcher.Error += LauncherErrored;
            
            _launcher.Start("Analysis " + RunFolder);
            var curStatus = string.Empty;
            // WaitOne(0) tests each event without blocking, so the loop ends as soon as any one
            // exit condition holds.
            while (!IsisCompleteEvent.WaitOne(0) && !IsisErroredEvent.WaitOne(0) && _launcher.IsRunning() && !CancellationToken.IsCancellationRequested)
            {
                var status = _launcher.GetCurrentJobStep();
                // Only a changed step text is reported, so an unchanged step is not re-sent every
                // second.
                if (curStatus != status)
                {
                    curStatus = status;
                    Connection.ReportStatus(Analysis.Id, AnalysisState.Running, $"{status}");
                    Logger.Debug("Isis status: " + status);
                }
                System.Threading.Thread.Sleep(1000);
            }
            // Cancellation stops the launcher and returns false; every other exit from the loop
            // returns true.
            if (CancellationToken.IsCancellationRequested)
            {
                _launcher.Stop();
                Logger.Debug("Isis cancelled");
                return false;
            }
            return true;
        }
    }
}
