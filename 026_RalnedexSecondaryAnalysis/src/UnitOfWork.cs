using System.IO;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// One external program run: what to start, with which arguments, and where its output goes.
    /// Standard output and error are written to LoggingStub.stdout.txt and LoggingStub.stderr.txt
    /// in LoggingFolder; ExitCode holds the program's exit code once it has run.
    /// </summary>
    public class UnitOfWork
    {
        public string ExecutablePath;
        public string CommandLine = "";
        public string LoggingFolder;
        public string LoggingStub;
        public int ExitCode = -1;

        public string OutputLogPath
        {
            get { return LogPath("stdout"); }
        }

        public string ErrorLogPath
        {
            get { return LogPath("stderr"); }
        }

        private string LogPath(string stream)
        {
            if (string.IsNullOrEmpty(LoggingFolder)) return null;
            return Path.Combine(LoggingFolder, string.Format("{0}.{1}.txt", LoggingStub ?? Path.GetFileName(ExecutablePath), stream));
        }
    }
}
