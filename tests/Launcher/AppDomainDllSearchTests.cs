/*
 * Checks that AnalysisLauncher.AppDomainDllSearch finds an IWorkflow exported under a given name
 * among *Worker.dll files in subfolders of a workflows folder. The test assembly itself carries
 * the TestFlow export and is copied in under different names and folders. The search's answers are
 * checked before anything is installed, with one match, with an unknown name, and with two
 * matches. The temporary workflows folder is deleted in finally.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using RunWorkflow;
using Xunit;
using Launch = Ralnedex.AnalysisLauncher.AnalysisLauncher;

namespace SecondaryAnalysis.Tests.Launcher
{
    /// <summary>A plug-in the search can find once this assembly is copied in as *Worker.dll.</summary>
    [Export("test-flow", typeof(IWorkflow))]
    public class TestFlow : IWorkflow
    {
        /// <summary>
        /// Only the export attribute matters to the search; the members are empty stubs.
        /// </summary>
        public int Run(IWorkflowParameters parameters, out string errorMessage) { errorMessage = null; return 0; }
        public string GetCurrentJobRunFolder() { return null; }
        public string GetCurrentJobStep() { return null; }
        public string GetCurrentJobTime() { return null; }
        public int GetJobProgressPercent() { return 0; }
        public void StopThreads() { }
    }

    public class AppDomainDllSearchTests
    {
        /// <summary>
        /// Copies this test assembly to workflows/folder/fileName, creating the folder, and returns
        /// the copy's full path.
        /// </summary>
        private static string Install(string workflows, string folder, string fileName)
        {
            var dir = Directory.CreateDirectory(Path.Combine(workflows, folder)).FullName;
            var path = Path.Combine(dir, fileName);
            File.Copy(typeof(TestFlow).Assembly.Location, path);
            return path;
        }

        [Fact]
        public void SearchFindsTheExportedWorkflowAndReportsDuplicates()
        {
            var workflows = Path.Combine(Path.GetTempPath(), "wf" + Guid.NewGuid().ToString("N"));
            bool dupes;
            try
            {
                // Before anything is installed the workflows folder does not exist, and the search
                // throws.
                Assert.Throws<Exception>(() => Launch.AppDomainDllSearch("test-flow", workflows, out dupes));

                var found = Install(workflows, "A", "TestWorker.dll");
                // Not a *Worker.dll name, so never loaded.
                Install(workflows, "B", "TestPlugin.dll");
                // Searching for "TEST-FLOW" finds the "test-flow" export, so name matching ignores
                // case.
                Assert.Equal(found, Launch.AppDomainDllSearch("TEST-FLOW", workflows, out dupes));
                Assert.False(dupes);
                // An unknown name gives null, not an exception.
                Assert.Null(Launch.AppDomainDllSearch("other-flow", workflows, out dupes));
                Assert.False(dupes);

                var second = Install(workflows, "C", "TestWorker.dll");
                var both = Launch.AppDomainDllSearch("test-flow", workflows, out dupes);
                Assert.True(dupes);
                // With two matches the result is a comma-separated list of both paths in no fixed
                // order, so it is sorted before comparing.
                Assert.Equal(new[] { found, second }, both.Split(',').OrderBy(p => p));
            }
            finally
            {
                if (Directory.Exists(workflows)) Directory.Delete(workflows, true);
            }
        }
    }
}
