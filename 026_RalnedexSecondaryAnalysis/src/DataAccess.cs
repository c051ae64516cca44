namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Where the statistics put their data access files (.daf), relative to the analysis folder:
    /// the by-position files go into DataAccessFilePath (as IsisFilePaths.DafFolder gives it), the
    /// run's error and no-call rates by cycle into OverallByCycleFileName.
    /// </summary>
    public static class DataAccess
    {
        public const string DataAccessFilePath = "DataAccessFiles";
        public const string OverallByCycleFileName = "Overall.ByCycle.daf";
    }
}
