using System;

namespace Launcher
{
  internal class AssemblyInfo
  {                
    public const String VersionString = "1.0.0.0";
    public const String ApplicationName = "AnalysisLauncher";
  }
}
