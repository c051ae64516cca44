namespace BamStats
{
    public class AssemblyInfo
    {
        // This declaration defines the version of the executable
        public const string VersionString = "2.5.0";
    }
}
