namespace RunWorkflow
{
    /// <summary>
    /// A workflow plug-in: the launcher finds it by its [Export(name, typeof(IWorkflow))] attribute
    /// and runs it in a child domain.
    /// </summary>
    public interface IWorkflow
    {
        int Run(IWorkflowParameters parameters, out string errorMessage);
        string GetCurrentJobRunFolder();
        string GetCurrentJobStep();
        string GetCurrentJobTime();
        int GetJobProgressPercent();
        void StopThreads();
    }
}
