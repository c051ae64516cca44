namespace Ralnedex.MAP.Interfaces
{
    //This copy service is used to copy files during analysis, required returns from ExecuteAnalysis
    public interface IModuleCopyService
    {
        /// <summary>
        /// requeueAttempts bounds how often a failed copy is retried. deleteSource removes the
        /// original after copying, and verifyCopy checks the copy.
        /// </summary>
        void QueueFileCopy(string absoluteSourcePath, string relativeDestination, int requeueAttempts, bool deleteSource, bool verifyCopy);
    }
}
