/*
 * Acts as a launcher run on an SGE node: it reads its whole configuration from environment
 * variables, checks that each required value parses, and sizes a processor count from the slots
 * the scheduler granted (NSLOTS) and the configured cores and memory per slot. That count replaces
 * the [NUM_PROCESSORS] macro in the argument string. Record-separator characters are turned back
 * into '=', and then the configured program is started in the working directory. The wrapper waits
 * for the program and passes on any non-zero exit code. GetNumSlotsOnNode separately reads a
 * queue's slot limit from qstat output.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO;
using Ralnedex.Shared.Version;
using System.Text.RegularExpressions;
using System.Globalization;
using Ralnedex.SecondaryAnalysis;

namespace SgeWrapper
{
    class SgeWrapperMain
    {
        static void Main(string[] args)
        {
            //any cmd-line options => usage
            if (args.Length > 0)
            {
                // Any argument at all prints only the executable's file name as usage and ends
                // with exit code 1, before any environment variable is read.
                Console.WriteLine("USAGE: {0}", Path.GetFileName(Environment.GetCommandLineArgs()[0]));
                Environment.Exit(1);
            }

            // take over all work for launching secondary analysis process via DRMAA
            string isisDrmaaPath = Environment.GetEnvironmentVariable("ISIS_DRMAA_PATH");
            string isisDrmaaArgs = Environment.GetEnvironmentVariable("ISIS_DRMAA_ARGUMENTS");

            // Only an unset variable is rejected here; an empty string passes this check.
            if ((null == isisDrmaaPath) || (null == isisDrmaaArgs))
            {
                Console.WriteLine("ERROR: The SGE wrapper requires two environment variables to be set: ISIS_DRMAA_PATH && ISIS_DRMAA_ARGUMENTS");
                Environment.Exit(1);
            }

            //working directory: from env var, else curdir
            string isisWorkingDirectory = Environment.GetEnvironmentVariable("ISIS_WORKING_DIRECTORY");
            if (isisWorkingDirectory == null)
                isisWorkingDirectory = Environment.CurrentDirectory;

            Console.WriteLine("SgeWrapper: Working Directory = " + isisWorkingDirectory);

            //get any extra SGE settings
            string extraCommand = "";
            try
            {
                // The value is only logged; if the variable is unset, concatenation with null
                // prints an empty option string.
                extraCommand = Environment.GetEnvironmentVariable("ISIS_SGE_COMMAND");
            }
            catch (Exception)
            {
                Console.WriteLine("SgeWrapper: Failed to get SGE options");
            }


            Console.WriteLine("SgeWrapper: SGE options = " + extraCommand);

            // these env vars are set by the Pipeline as a check to prevent user error and/or mismatched configurations:
            //
            // ISIS_CLUSTER_CORES_PER_SLOT -> (i.e. coresPerNode / maxSlotCountPerNode)
            // ISIS_CLUSTER_GB_PER_SLOT    -> (i.e. ramPerNode / maxSlotCountPerNode)
            int genomeTkClusterCoresPerSlot = 1;
            float genomeTkClusterGbPerSlot = 4.0f;

            int minCores    = 1;
            int maxCores    = 1;
            float minGb     = 4.0f;
            float extraGbPerCore = 0.0f;

            try
            {
                // An unset variable makes int.Parse receive null and throw, so a missing value and
                // a malformed value both end the process with -1.
                genomeTkClusterCoresPerSlot = int.Parse(Environment.GetEnvironmentVariable("ISIS_CLUSTER_CORES_PER_SLOT"));
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to parse integer from ISIS_CLUSTER_CORES_PER_SLOT");
                Environment.Exit(-1);
            }
            try
            {
                genomeTkClusterGbPerSlot = float.Parse(Environment.GetEnvironmentVariable("ISIS_CLUSTER_GB_PER_SLOT"));
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to parse float from ISIS_CLUSTER_GB_PER_SLOT");
                Environment.Exit(-1);
            }
            try
            {
                minCores = int.Parse(Environment.GetEnvironmentVariable("ISIS_MIN_CORES"));
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to parse int from ISIS_MIN_CORES");
                Environment.Exit(-1);
            }
            try
            {
                maxCores = int.Parse(Environment.GetEnvironmentVariable("ISIS_MAX_CORES"));
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to parse int from ISIS_MAX_CORES");
                Environment.Exit(-1);
            }
            try
            {
                minGb = float.Parse(Environment.GetEnvironmentVariable("ISIS_MIN_GB"));
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to parse float from ISIS_MIN_GB");
                Environment.Exit(-1);
            }
            try
            {
                extraGbPerCore = float.Parse(Environment.GetEnvironmentVariable("ISIS_EXTRA_GB_PER_CORE"));
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to parse float from ISIS_EXTRA_GB_PER_CORE");
                Environment.Exit(-1);
            }


            const string numProcessorsMacro = "[NUM_PROCESSORS]";

            string hostname = Environment.MachineName;
            int selectedNumProcessors = 1;

            // Sizing runs only when the arguments contain the macro and NSLOTS parses; otherwise
            // the macro, if present, becomes 1.
            bool nProcessors = isisDrmaaArgs.Contains(numProcessorsMacro);

            int numSlots;
            string slotsStr = Environment.GetEnvironmentVariable("NSLOTS");
            // On failure TryParse sets numSlots to 0, which is the slot count logged before
            // launch.
            if (!int.TryParse(slotsStr, out numSlots))
            {
                nProcessors = false;
            }

            if (nProcessors)
            {
                int numCores = numSlots * genomeTkClusterCoresPerSlot;    // total number of cores for this node

                float totalMemory = ((float)numSlots * genomeTkClusterGbPerSlot);  // total memory in GB for this node/slot allotment

                // An allocation below the minimum cores or minimum memory is fatal rather than run
                // with fewer resources.
                if (numCores < minCores)
                {
                    Console.WriteLine("Was assigned " + numSlots + " slots, which does not satisfy the minimum request for cores " + minCores);
                    Environment.Exit(-1);
                }
                if (totalMemory < minGb)
                {
                    Console.WriteLine("Was assigned " + totalMemory + ", which does not satisfy minimum request for memory");
                    Environment.Exit(-1);
                }

                // Picks the largest core count in [minCores, maxCores] that fits both the granted
                // cores and the memory budget, where each core above the minimum costs
                // extraGbPerCore. For example, 4 slots at 2 cores and 4 GB each give 8 cores and
                // 16 GB. With minCores 1, maxCores 16, minGb 4 and extraGbPerCore 2, i=7 needs
                // exactly 16 GB and i=8 needs 18 GB, so 7 is selected.
                for (int i = minCores; i <= maxCores; i++)
                {
                    if (i > numCores) break;

                    //calc memory:
                    float memGb = minGb + (i - minCores) * extraGbPerCore;
                    if (memGb > totalMemory)
                        break;
                    selectedNumProcessors = i;
                }
            }
            // Invariant culture keeps the number free of locale-specific digits; without the macro
            // this Replace changes nothing.
            isisDrmaaArgs = isisDrmaaArgs.Replace(numProcessorsMacro, selectedNumProcessors.ToString(CultureInfo.InvariantCulture));

            // no '=' char allowed as part of the ENV var value, hence it is converted to a RecordSeparatorChar
            // before submitting the job -- we revert that here.
            {
                isisDrmaaArgs = isisDrmaaArgs.Replace('\x1E', '=');
            }


            // fire off primary process:
            Console.WriteLine("SgeWrapper: Node: {0}, Allocated # of slots: {1}", hostname, numSlots);
            Console.WriteLine("SgeWrapper: Node: {0}, Allocated # of processors: {1}", hostname, selectedNumProcessors);
            Console.WriteLine("SgeWrapper: Running {0} {1}", isisDrmaaPath, isisDrmaaArgs);
            // Created just before launch; its GetElapsedTime result is printed only when the
            // wrapper reaches the end of Main.
            Benchmark benchmark = new Benchmark();

            //run process:
            try
            {
                Process cmdRun = new Process();
                {
                    cmdRun.StartInfo.UseShellExecute = false;
                    cmdRun.StartInfo.FileName = isisDrmaaPath;
                    cmdRun.StartInfo.Arguments = isisDrmaaArgs;
                    cmdRun.StartInfo.CreateNoWindow = true;
                    cmdRun.StartInfo.WorkingDirectory = isisWorkingDirectory;
                }
                // Output is not redirected, so the child writes to the wrapper's console, and
                // WaitForExit blocks until the child ends.
                cmdRun.Start();
                cmdRun.WaitForExit();
                if (cmdRun.ExitCode != 0)
                {
                    Console.WriteLine("Command {0} returned non-zero exit code of {1}",
                        cmdRun.StartInfo.FileName + cmdRun.StartInfo.Arguments, cmdRun.ExitCode);
                    // The wrapper exits with the child's own code, so the scheduler sees the
                    // child's failure status.
                    Environment.Exit(cmdRun.ExitCode);
                }
            }
            catch (Exception ex)
            {
                // A launch failure is reported and ends the process with a non-zero exit code.
                Console.WriteLine("ERROR: Unable to run command: {0}", ex.Message);
                // Reached when Start fails, for example if the program path cannot be found;
                // Environment.Exit calls in the try block do not throw, so they never land here.
                Environment.Exit(-1);
            }

            //fin:
            Console.Write("SgeWrapper: Elapsed Time: {0}", benchmark.GetElapsedTime());
        }

        /// <summary>
        /// Runs "qstat -f -q queue@host" and returns the last slash-separated number in the third
        /// whitespace-separated field of the first output line containing "BIP". It returns 1 if no
        /// such line appears.
        /// </summary>
        private static int GetNumSlotsOnNode(string queueName, string hostName)
        {
            int numSlots = 1;

            Process p = new Process();
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.FileName = "qstat";
                p.StartInfo.Arguments = string.Format("-f -q {0}@{1}", queueName, hostName);
            }

            p.Start();
            // All output is read before WaitForExit, so a full stdout pipe cannot leave qstat
            // blocked while this method waits for it to exit.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            {
                // Parse Output line by line:
                byte[] byteArray = Encoding.ASCII.GetBytes(output);
                // The output is turned back into a stream only so StreamReader.ReadLine can split
                // it into lines; ASCII encoding replaces any non-ASCII character with '?'.
                using (MemoryStream strStream = new MemoryStream(byteArray))
                {
                    using (StreamReader reader = new StreamReader(strStream))
                    {
                        while (true)
                        {
                            string line = reader.ReadLine();
                            if (line == null)
                            {
                                break;
                            }

                            // Only the first line containing "BIP" is used; the loop breaks after
                            // parsing it.
                            if (!line.Contains("BIP"))
                            {
                                // don't care about this line -- go on to the next one (if there is one):
                                continue;
                            }

                            // e.g.
                            //default.q@bigserver    BIP   0/20/20        10.51    linux-x64
                            string[] tokens = System.Text.RegularExpressions.Regex.Split(line, @"\s+");
                            string slotsString = tokens[2];

                            string[] splitArray = slotsString.Split('/');
                            // Taking the last element means a field such as "0/20/20" yields "20",
                            // the queue's slot limit.
                            string slotsLimitString = splitArray[splitArray.Length - 1];

                            // If the limit is not a valid integer, TryParse sets numSlots to 0
                            // instead of leaving the default of 1.
                            int.TryParse(slotsLimitString, out numSlots);
                            break;
                        }
                    }
                }
            }

            return numSlots;
        }

    }
}
