/*
 * Tests cover how Utilities resolves tool paths and how it runs UnitOfWork commands through bash.
 * Units run one at a time or on parallel threads, with exit codes recorded and stdout and stderr
 * written into the logging folder under each unit's stub. The same failing unit runs twice: once
 * the failure throws JobFailedException, and with other arguments it goes to the error callback
 * instead.
 */
using System.Collections.Generic;
using System.IO;
using Ralnedex.SecondaryAnalysis;
using Xunit;

namespace SecondaryAnalysis.Tests.Analysis
{
    public class UtilitiesTests
    {
        [Fact]
        public void ExecutablePathComesFromCustomPathsThenAssemblyFolderThenPath()
        {
            var custom = new Dictionary<string, string> { { "samtools", "/opt/tools/samtools" } };
            // A custom path for the name is returned as given.
            Assert.Equal("/opt/tools/samtools", Utilities.GetExecutablePath("samtools", custom));

            var assemblyFolder = Utilities.GetAssemblyFolder(typeof(Utilities));
            // Without a custom entry, a file in the assembly's own folder is found there.
            Assert.Equal(Path.Combine(assemblyFolder, "Ralnedex.SecondaryAnalysis.dll"), Utilities.GetExecutablePath("Ralnedex.SecondaryAnalysis.dll"));

            var bash = Utilities.GetExecutablePath("bash");
            // A tool found through PATH comes back as a rooted path to an existing file; the path
            // doubles as the failure message.
            Assert.True(Path.IsPathRooted(bash) && File.Exists(bash), bash);

            // An unresolved name falls back to a path in the assembly folder rather than failing.
            Assert.Equal(Path.Combine(assemblyFolder, "NoSuchTool.exe"), Utilities.GetExecutablePath("NoSuchTool.exe", custom));
        }

        [Fact]
        public void UnitOfWorkRunsTheCommandAndKeepsItsOutputAndExitCode()
        {
            var logFolder = Path.Combine(Path.GetTempPath(), "uow-" + Path.GetRandomFileName());
            // One line goes to stdout and one to stderr, so each log file can be checked on its
            // own.
            var ok = new UnitOfWork { ExecutablePath = "bash", CommandLine = "-c \"echo aligned; echo warning >&2\"", LoggingFolder = logFolder, LoggingStub = "ok" };
            var failing = new UnitOfWork { ExecutablePath = "bash", CommandLine = "-c \"echo broken >&2; exit 3\"", LoggingFolder = logFolder, LoggingStub = "failing" };
            var log = new List<string>();

            Utilities.DoWorkSingleThread(IsisConfiguration.GetConfiguration(), log.Add, log.Add, ok);
            Assert.Equal(0, ok.ExitCode);
            Assert.Equal("aligned", File.ReadAllText(ok.OutputLogPath).Trim());
            // Standard error lands in "<stub>.stderr.txt" in the logging folder.
            Assert.Equal("warning", File.ReadAllText(Path.Combine(logFolder, "ok.stderr.txt")).Trim());

            // One failing unit among two makes the whole parallel run throw, and its exit code 3
            // is still recorded.
            var e = Assert.Throws<JobFailedException>(() => Utilities.DoWorkParallelThreads(IsisConfiguration.GetConfiguration(), log.Add, log.Add, new List<UnitOfWork> { ok, failing }, 2));
            Assert.Equal(3, failing.ExitCode);
            Assert.Contains("failing failed with exit code 3", e.Message);
            Assert.Equal("broken", File.ReadAllText(failing.ErrorLogPath).Trim());

            var errors = new List<string>();
            // With these extra arguments the same failure goes to the error callback instead of
            // being thrown, and the exit code is still set.
            Utilities.DoWorkParallelThreads(IsisConfiguration.GetConfiguration(), log.Add, errors.Add, new List<UnitOfWork> { failing }, 1, true, true, false);
            Assert.Equal(3, failing.ExitCode);
            Assert.Contains(errors, m => m.StartsWith("failing failed with exit code 3"));

            var missing = new UnitOfWork { ExecutablePath = Path.Combine(logFolder, "missing-tool"), LoggingFolder = logFolder, LoggingStub = "missing" };
            // An executable that does not exist fails with JobFailedException naming the unit's
            // stub.
            Assert.Contains("Unable to run missing", Assert.Throws<JobFailedException>(() => Utilities.DoWorkSingleThread(IsisConfiguration.GetConfiguration(), log.Add, log.Add, missing)).Message);
        }
    }
}
