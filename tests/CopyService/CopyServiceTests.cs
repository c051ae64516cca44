/*
 * Starts the copy service executable under mono once for the whole Copy service collection, and
 * tests queuing and completing runs against it. CopyServiceStandIn starts the process in its
 * constructor, waits for its first line of output and kills it in Dispose. Each test builds a run
 * folder with two analysis files and queues it with an UploadContract. The contract's single local
 * output channel points into the test's temporary folder. The test then signals completion, or
 * looks at the channel errors, and checks the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalnero.Instr.UniversalCopyService.Contracts.Types;
using Ralnedex.MAP.Common.Module;
using Ralnedex.MAP.Common.Utility;
using Xunit;

namespace SecondaryAnalysis.Tests.CopyService
{
    /// <summary>The test classes that use the copy service stand-in, which share its port.</summary>
    [CollectionDefinition(CopyServiceStandIn.Collection)]
    public class CopyServiceCollection : ICollectionFixture<CopyServiceStandIn>
    {
    }

    /// <summary>Runs the copy service stand-in (UniversalCopyService.exe beside the tests) on localhost:29644.</summary>
    public sealed class CopyServiceStandIn : IDisposable
    {
        /// <summary>
        /// This name ties CopyServiceCollection to the test classes that share the running process.
        /// </summary>
        public const string Collection = "Copy service";

        private readonly Process process;

        public CopyServiceStandIn()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UniversalCopyService.exe");
            // Output is redirected so the reader task can tell when the service has started. Error
            // output is read only when start-up fails.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Set on its first line, or when it ends; its output is read on to the end.
            var started = new ManualResetEventSlim();
            // The reader drains standard output to its end, so a full pipe cannot block the
            // service. It sets started on every line, and once more when the stream closes.
            Task.Run(() =>
            {
                while (process.StandardOutput.ReadLine() != null) started.Set();
                started.Set();
            });
            // Thirty seconds without output fails the fixture. A process that has already exited
            // also fails it, even though its closed output set started.
            if (!started.Wait(TimeSpan.FromSeconds(30)) || process.HasExited)
                throw new InvalidOperationException("The copy service stand-in did not start: " + process.StandardError.ReadToEnd());
        }

        public void Dispose()
        {
            // WaitForExit after Kill makes sure the process is gone before the port can be used
            // again.
            process.Kill();
            process.WaitForExit();
        }
    }

    [Collection(CopyServiceStandIn.Collection)]
    public class CopyServiceTests
    {
        /// <summary>
        /// Describes Run1, which the AnalysisComplete signal ends. Every file under Run1/Analysis,
        /// searched recursively, is always copied to the LocalLan channel FileChannel at
        /// outputRoot/Run1. CopyComplete.txt in the run folder marks the upload as done.
        /// </summary>
        private static UploadContract Contract(string runFolder, string outputRoot)
        {
            return new UploadContract
            {
                RunName = "Run1",
                Signals = new[] { new Signal { Name = "AnalysisComplete" } },
                RunCompletionSignals = new[] { "AnalysisComplete" },
                UploadCompletionSignalFiles = new[] { Path.Combine(runFolder, "CopyComplete.txt") },
                FolderContracts = new[]
                {
                    new FolderContract
                    {
                        // RootFolder is the run folder's parent, so RootFolder plus
                        // RelativeRunFolder leads back to runFolder.
                        RootFolder = Path.GetDirectoryName(runFolder), RelativeRunFolder = "Run1", RelativeDataFolder = "Analysis",
                        SearchRecursively = true,
                        FileContracts = new[]
                        {
                            new FileContract { Category = "data", CopyPolicy = CopyPolicy.AlwaysCopy, FilenameSearchPattern = "*", DestinationOutputChannelNames = new[] { "FileChannel" } }
                        }
                    }
                },
                OutputChannelContracts = new[]
                {
                    new OutputChannelContract { Name = "FileChannel", Type = OutputChannelType.LocalLan, RootFolder = outputRoot, RelativeRunFolder = "Run1" }
                }
            };
        }

        /// <summary>
        /// One file sits in a subfolder, so the tests can check that recursive search keeps the Sub
        /// folder in the output.
        /// </summary>
        private static string MakeRun(string temp)
        {
            var runFolder = Path.Combine(temp, "runs", "Run1");
            Directory.CreateDirectory(Path.Combine(runFolder, "Analysis", "Sub"));
            File.WriteAllText(Path.Combine(runFolder, "Analysis", "S1.vcf"), "variants");
            File.WriteAllText(Path.Combine(runFolder, "Analysis", "Sub", "S1.bam"), "reads");
            return runFolder;
        }

        [Fact]
        public async Task QueuedRunIsCopiedAndCompleted()
        {
            // MakeRun creates this folder, and the finally block deletes it.
            var temp = Path.Combine(Path.GetTempPath(), "ucs" + Guid.NewGuid().ToString("N"));
            try
            {
                var runFolder = MakeRun(temp);
                var output = Directory.CreateDirectory(Path.Combine(temp, "out")).FullName;
                using (var factory = new UniversalCopyServiceFactory())
                {
                    // host later reads the run that ucs queued, so both reach the same running
                    // service.
                    var host = new UCSConnectionManager();
                    var ucs = factory.GetUniversalCopyService(AppDomain.CurrentDomain);
                    var runId = ucs.QueueRunFilesForCopy(Contract(runFolder, output), CancellationToken.None);
                    // The output folder exists, so queuing reports no channel errors.
                    Assert.Null(ucs.ChannelErrors);

                    host.Connect();
                    // The wait runs on its own task, so a hang becomes a failed assertion after 30
                    // seconds instead of a stuck test.
                    var wait = Task.Run(() => host.SendCompleteSignalAndWaitForCompletion(runId, ucs.CurrentCompleteSignals, 1));
                    Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(TimeSpan.FromSeconds(30))));
                    Assert.Equal(RunState.Completed, host.GetUcsRun(runId).RunStats.State);
                    // Both files count as uploaded, including the one in Sub.
                    Assert.Equal(2, host.GetUcsRun(runId).RunStats.NumFilesUploaded);
                    host.Dispose();
                }
                // The output keeps the run and data folder structure below outputRoot.
                Assert.Equal("variants", File.ReadAllText(Path.Combine(output, "Run1", "Analysis", "S1.vcf")));
                Assert.Equal("reads", File.ReadAllText(Path.Combine(output, "Run1", "Analysis", "Sub", "S1.bam")));
                // The completion file named in UploadCompletionSignalFiles is written into the run
                // folder.
                Assert.True(File.Exists(Path.Combine(runFolder, "CopyComplete.txt")));
            }
            finally
            {
                // The folder may be missing if MakeRun never ran.
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
            }
        }

        [Fact]
        public void UnreachableOutputChannelComesBackInChannelErrors()
        {
            var temp = Path.Combine(Path.GetTempPath(), "ucs" + Guid.NewGuid().ToString("N"));
            try
            {
                // This output root is never created, so the channel cannot be reached.
                var missing = Path.Combine(temp, "unmounted");
                var ucs = new UCSConnectionManager();
                ucs.Connect();
                var runId = ucs.QueueRunFilesForCopy(Contract(MakeRun(temp), missing), CancellationToken.None);

                Assert.True(ucs.HasError);
                // Each channel error reads as exception type, " - ", message and a newline.
                Assert.Equal("DirectoryNotFoundException - Output folder '" + missing + "' cannot be reached.\n", ucs.ChannelErrors);
                // Passing the channel errors makes the wait throw UnauthorizedAccessException.
                // Passing null makes it return false, and the run is not completed.
                Assert.Throws<UnauthorizedAccessException>(
                    () => ucs.SendCompleteSignalAndWaitForCompletionOrError(runId, ucs.CurrentCompleteSignals, ucs.ChannelErrors, 1));
                Assert.False(ucs.SendCompleteSignalAndWaitForCompletionOrError(runId, ucs.CurrentCompleteSignals, null, 1));
                Assert.NotEqual(RunState.Completed, ucs.GetUcsRun(runId).RunStats.State);

                ucs.DeleteUcsRun(runId, CancellationToken.None);
                // Once the run is deleted, looking it up fails with an AggregateException.
                Assert.Throws<AggregateException>(() => ucs.GetUcsRun(runId));
                ucs.Dispose();
            }
            finally
            {
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
            }
        }
    }
}
