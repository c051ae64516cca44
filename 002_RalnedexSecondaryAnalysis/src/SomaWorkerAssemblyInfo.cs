using System.Runtime.CompilerServices;

namespace Ralnedex.SecondaryAnalysis
{
    public class SomaWorkerAssemblyInfo
    {
        public const string VersionString = "1.1.13.0";
        public SomaWorkerAssemblyInfo()
        {
        }
    }
}
