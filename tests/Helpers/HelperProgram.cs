using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SecondaryAnalysis.Tests.Helpers
{
    /// <summary>
    /// Runs one of the suite's programs (copied beside the tests) under mono, as the worker does.
    /// </summary>
    public static class HelperProgram
    {
        public static int Run(string exeName, string arguments, out string output, IDictionary<string, string> environment = null)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, arguments))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (environment != null)
                foreach (var variable in environment) start.EnvironmentVariables[variable.Key] = variable.Value;
            using (var process = Process.Start(start))
            {
                // Nothing is typed at a program's prompt: it reads the end of input.
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
