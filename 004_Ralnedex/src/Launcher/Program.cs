/*
 * Command-line entry point: given a run folder and a workflow type, it reads optional key/value
 * settings from a tab-separated file beside the program and passes them to
 * AnalysisLauncher.AnalyzeRun, whose return value becomes the exit code; any exception from that
 * call is reported and gives exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Launcher
{
    internal class Program
    {
        /// <summary>
        /// AnalysisLauncher.exe runFolder workflowType: runs the workflow plug-in found under
        /// Workflows beside this exe, with the settings of IsisConfigSettings.tsv beside it.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("{0} {1}\nUsage: {0}.exe <runFolder> <workflowType>", AssemblyInfo.ApplicationName, AssemblyInfo.VersionString);
                return 1;
            }
            var currentPath = AppDomain.CurrentDomain.BaseDirectory;
            var configSettings = new Dictionary<string, string>();
            var settingsPath = Path.Combine(currentPath, "IsisConfigSettings.tsv");
            if (File.Exists(settingsPath))
            {
                foreach (var line in File.ReadAllLines(settingsPath))
                {
                    // Only spaces are trimmed before the tab split, so a line without a tab maps
                    // its key to an empty value, and a repeated key keeps its last value.
                    var pair = line.Trim(' ').Split('\t');
                    configSettings[pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : string.Empty;
                }
            }
            try
            {
                return Ralnedex.AnalysisLauncher.AnalysisLauncher.AnalyzeRun(args[0], null, currentPath, args[1], -1, -1,
                    configSettings, "AnalysisLog.txt", "AnalysisError.txt");
            }
            catch (Exception e)
            {
                // Walks the inner-exception chain, printing the outermost message first.
                for (var ex = e; ex != null; ex = ex.InnerException)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                return 1;
            }
        }
    }
}
