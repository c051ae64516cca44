/*
 * Runs SgeWrapper.exe with ISIS_* and NSLOTS environment variables that make it start bash with a
 * command. The command echoes the core count the wrapper substitutes and exits with 3. The tests
 * check the cores chosen, the exit code passed on, and the cases the wrapper refuses.
 */
using System.Collections.Generic;
using SecondaryAnalysis.Tests.Helpers;
using Xunit;

namespace SecondaryAnalysis.Tests.HelperPrograms
{
    public class SgeWrapperTests
    {
        /// <summary>
        /// slots sets NSLOTS and minCores sets ISIS_MIN_CORES. Every other setting is fixed,
        /// including 2 cores and 4 GB per slot, a maximum of 8 cores and 1.5 GB per extra core.
        /// </summary>
        private static Dictionary<string, string> Environment(string slots, string minCores)
        {
            return new Dictionary<string, string>
            {
                { "ISIS_DRMAA_PATH", "bash" },
                // '=' travels as the record separator, as the submitting side writes it.
                { "ISIS_DRMAA_ARGUMENTS", "-c \"x\u001E[NUM_PROCESSORS]; echo cores $x; exit 3\"" },
                { "ISIS_CLUSTER_CORES_PER_SLOT", "2" }, { "ISIS_CLUSTER_GB_PER_SLOT", "4" },
                { "ISIS_MIN_CORES", minCores }, { "ISIS_MAX_CORES", "8" }, { "ISIS_MIN_GB", "2" }, { "ISIS_EXTRA_GB_PER_CORE", "1.5" },
                { "NSLOTS", slots }
            };
        }

        [Fact]
        public void SgeWrapperRunsTheCommandOnTheCoresItsSlotsAllowAndPassesOnTheExitCode()
        {
            string console;
            // Two slots give 4 cores and 8 GB; 4 cores need 2 + 3 * 1.5 = 6.5 GB, so all 4 are used.
            Assert.Equal(3, HelperProgram.Run("SgeWrapper.exe", "", out console, Environment("2", "1")));
            // Exit code 3 is the command's own, passed on by the wrapper.
            Assert.Contains("cores 4", console);
            Assert.Contains("SgeWrapper: Node: ", console);
        }

        [Fact]
        public void SgeWrapperRefusesMissingSettingsTooFewSlotsAndArguments()
        {
            string console;
            var environment = Environment("1", "3");
            // One slot gives 2 cores, which is below the minimum of 3, so the job stops with 255.
            Assert.Equal(255, HelperProgram.Run("SgeWrapper.exe", "", out console, environment));
            Assert.Contains("Was assigned 1 slots, which does not satisfy the minimum request for cores 3", console);

            environment.Remove("ISIS_DRMAA_PATH");
            // Without the command path, the wrapper exits with 1.
            Assert.Equal(1, HelperProgram.Run("SgeWrapper.exe", "", out console, environment));
            Assert.Contains("requires two environment variables to be set: ISIS_DRMAA_PATH && ISIS_DRMAA_ARGUMENTS", console);

            // Any command-line argument is refused with the usage text and exit code 1.
            Assert.Equal(1, HelperProgram.Run("SgeWrapper.exe", "now", out console, Environment("2", "1")));
            Assert.Contains("USAGE: SgeWrapper.exe", console);

            // A command that cannot be started fails the job instead of passing it.
            environment = Environment("2", "1");
            environment["ISIS_DRMAA_PATH"] = "/nonexistent/program";
            Assert.Equal(255, HelperProgram.Run("SgeWrapper.exe", "", out console, environment));
            Assert.Contains("ERROR: Unable to run command", console);
        }
    }
}
