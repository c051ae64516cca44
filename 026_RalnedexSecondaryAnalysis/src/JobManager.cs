using System;
using System.Diagnostics;
using System.IO;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Runs one UnitOfWork as a process on this machine, its output going to the job's log files.
    /// </summary>
    public class JobManager
    {
        private readonly ErrorHandler _log;
        private readonly ErrorHandler _error;

        /// <summary>
        /// The memory figures are the callers' sizing of the job; a job runs on this machine as it is.
        /// </summary>
        public JobManager(float maximumGigabytesPerProcess, float gigabytesPerJob, ErrorHandler log, ErrorHandler error)
        {
            _log = log ?? Console.WriteLine;
            _error = error ?? _log;
        }

        /// <summary>
        /// Runs the job to its end and sets its ExitCode. A job whose program cannot be started,
        /// or that ends with a non-zero exit code, throws a JobFailedException when throwOnError
        /// is set; otherwise the failure goes to the error handler, and the caller reads ExitCode.
        /// </summary>
        public void ProcessJob(UnitOfWork job, bool logCommandLine, bool logCompletion, bool throwOnError)
        {
            var name = job.LoggingStub ?? Path.GetFileName(job.ExecutablePath);
            if (logCommandLine) _log(string.Format("Running {0}: {1} {2}", name, job.ExecutablePath, job.CommandLine));
            var benchmark = new Benchmark();
            string failure = null;
            try
            {
                if (!string.IsNullOrEmpty(job.LoggingFolder)) Directory.CreateDirectory(job.LoggingFolder);
                using (var stdout = job.OutputLogPath == null ? null : new StreamWriter(job.OutputLogPath))
                using (var stderr = job.ErrorLogPath == null ? null : new StreamWriter(job.ErrorLogPath))
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(job.ExecutablePath, job.CommandLine ?? "")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = stdout != null,
                        RedirectStandardError = stderr != null
                    };
                    process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (stdout) stdout.WriteLine(e.Data); };
                    process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (stderr) stderr.WriteLine(e.Data); };
                    process.Start();
                    if (stdout != null) process.BeginOutputReadLine();
                    if (stderr != null) process.BeginErrorReadLine();
                    process.WaitForExit();
                    job.ExitCode = process.ExitCode;
                }
                if (job.ExitCode != 0)
                    failure = string.Format("{0} failed with exit code {1}{2}", name, job.ExitCode,
                        job.ErrorLogPath == null ? "" : string.Format("; see {0}", job.ErrorLogPath));
            }
            catch (Exception e)
            {
                failure = string.Format("Unable to run {0} ({1}): {2}", name, job.ExecutablePath, e.Message);
            }
            if (logCompletion) _log(string.Format("{0} finished in {1} (exit code {2})", name, benchmark.GetElapsedTime(), job.ExitCode));
            if (failure == null) return;
            if (throwOnError) throw new JobFailedException(failure);
            _error(failure);
        }
    }
}
