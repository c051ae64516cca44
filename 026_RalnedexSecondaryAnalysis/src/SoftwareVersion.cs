/*
 * Finds version strings for external tools and annotation sources, either by running the tool and
 * parsing its console output or by scanning header lines of a VCF or log file. GetVersion(name)
 * resets the shared Version field to "NA", picks a private parser by the lower-cased name, and
 * returns whatever that parser left in Version. The overloads that take file paths store FilePath
 * or LogFilePath on the instance before dispatching, and those values persist for later calls.
 * RunCommand swallows start and read failures, so a tool that cannot run yields "NA" rather than
 * an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ralnedex.SecondaryAnalysis.Alignment;
using Ralnedex.SecondaryAnalysis;
using Ralnedex.Common;

namespace Ralnedex.SecondaryAnalysis
{
    public class SoftwareVersion
    {
        /// <summary>
        /// Version holds the latest lookup's result. FilePath and LogFilePath are read only by the
        /// file-based parsers and persist between calls.
        /// </summary>
        protected string Name = null;
        protected string Version = null;
        protected string LogFilePath = null;
        protected string FilePath = null;

        protected ErrorHandler _error;
        protected ErrorHandler _log;
        /// <summary>
        /// Passed with each tool name to Utilities.GetExecutablePath.
        /// </summary>
        protected Dictionary<string, string> CustomExecutablePaths;

        public SoftwareVersion(Dictionary<string, string> customPaths)
        {
            this.CustomExecutablePaths = customPaths;
        }
        /// <summary>
        /// Runs a lookup at once. The return value is discarded, but the result remains in Version.
        /// Throws for an empty or unknown name.
        /// </summary>
        public SoftwareVersion(string name, ErrorHandler log, ErrorHandler error, Dictionary<string, string> customPaths)
        {
            this.Name = name;
            this._log = log;
            this._error = error;
            this.CustomExecutablePaths = customPaths;
            GetVersion();
        }

        public string GetVersion()
        {
            return GetVersion(this.Name);
        }
        /// <summary>
        /// Tries each log path in turn and returns the first result other than "NA"; only the
        /// annotation dataset parser reads LogFilePath. An empty array returns "NA" without
        /// checking name, and LogFilePath is left at the last path tried.
        /// </summary>
        public string GetVersion(string name, string[] logFilePaths)
        {
            // A "none" lookup resets Version and returns "NA", which serves as the not-found
            // marker.
            string defaultVersion = GetVersion("none");
            foreach (string path in logFilePaths)
            {
                this.LogFilePath = path;
                string tempVersion = GetVersion(name);
                if (tempVersion != defaultVersion) return tempVersion;
            }
            return defaultVersion;
        }

        /// <summary>
        /// FilePath stays set after return, so later lookups on this instance read the same file.
        /// Both branches below return the same value.
        /// </summary>
        public string GetVersion(string name, string filePath)
        {
            string defaultVersion = GetVersion("none");
            FilePath = filePath;
            string version = GetVersion(name);

            if (version != defaultVersion) return version;
            else return defaultVersion;
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower. "none" gives "NA", an empty or unknown
        /// name throws, and "somatic" and "somaticvariantcaller" share one parser.
        /// </summary>
        public string GetVersion(string name)
        {
            // Reset first so a parser that finds nothing leaves "NA" rather than the previous
            // lookup's value.
            Version = "NA";

            if (string.IsNullOrEmpty(name))
            {
                throw new Exception("Software name is required to retrieve version.");
            }

            switch (name.ToLower())
            {
                case "bwa": GetVersionBwa(); break;
                case "isaac": GetVersionIsaac(); break;
                case "gatk": GetVersionGatk(); break;
                case "somatic":
                case "somaticvariantcaller": GetVersionSomaticVariantCaller(); break;
                case "starling": GetVersionStarling(); break;
                case "samtools": GetVersionSamtools(); break;
                case "markduplicates": GetVersionMarkDuplicates(); break;
                case "picard": GetVersionPicard(); break;
                case "ias": GetVersionIAS(); break;
                case "annotationdataset": GetVersionAnnotationDataset(); break;
                case "annotationuri": GetVersionAnnotationUri(); break;
                case "ampliconsmithwaterman": GetVersionAmpliconSmithWaterman(); break;

                case "none": break;
                default: throw new Exception(string.Format("Unknown software name '{0}'.", name));
            }

            return Version;
        }


        /// <summary>
        /// Leaves Version at "NA"; no lookup is made.
        /// </summary>
        private void GetVersionAmpliconSmithWaterman()
        {
            Version = "NA";
        }



        private void GetVersionBwa()
        {
            string executable = Utilities.GetExecutablePath("bwa", CustomExecutablePaths);
            // Runs bwa with no arguments. Both stdout and stderr are captured, because RunCommand
            // reads stderr by default.
            string output = RunCommand(executable, "", true);
            if (!string.IsNullOrEmpty(output))
            {
                using (StringReader reader = new StringReader(output))
                {
                    string line = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith(@"Version"))
                        {
                            // Only a line of exactly two space-separated tokens is used, e.g.
                            // "Version: X" gives "X" with quotes removed; other lines keep the
                            // scan going.
                            string[] lineSplit = line.Split(' ');
                            if (lineSplit.Length == 2)
                            {

                                Version = lineSplit[1];

                                Version = Version.Replace("\"", string.Empty).Trim();
                                break;
                            }                            
                        }
                    }
                }
            }            
        }

        private void GetVersionIsaac()
        {
            string executable = Utilities.GetExecutablePath("isaac-align", CustomExecutablePaths);
            string output = RunCommand(executable, "", true);
            if (!string.IsNullOrEmpty(output))
            {
                using (StringReader reader = new StringReader(output))
                {
                    string line = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("Version:"))
                        {
                            // Takes the last space-separated token, then the part after its last
                            // hyphen, e.g. "Version: a-b-c" gives "c".
                            Version = line.Split(' ').Last().Split('-').Last();
                            break;
                        }
                    }
                }
            }
        }

        private void GetVersionGatk()
        {
            string javaPath = Utilities.GetJavaExecutable();
            // The GATK jar is looked for in a GATK folder beside the assembly holding GatkWrapper,
            // then run under Java with a 2 GB heap and no tool arguments.
            string executablePath = Path.Combine(Utilities.GetAssemblyFolder(typeof(GatkWrapper)), "GATK", "GenomeAnalysisTK.jar");
            string arguments = string.Join(" ", new string[] { "-Xmx2g", "-jar", executablePath });
            string output = RunCommand(javaPath, arguments, true);
            if (!string.IsNullOrEmpty(output))
            {
                using (StringReader reader = new StringReader(output))
                {
                    string line = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("The Genome Analysis Toolkit (GATK)"))
                        {
                            string[] lineSplit = line.Split(' ');
                            // Takes the sixth space-separated token with commas removed; a
                            // matching line with fewer tokens is passed over.
                            if (lineSplit.Length > 5)
                            {
                                Version = lineSplit[5];
                                Version = Version.Replace(",", string.Empty).Trim();
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void GetVersionStarling()
        {
            string executable = Utilities.GetExecutablePath("starling2", CustomExecutablePaths);
            // Only stderr is captured for starling2. Contains is case-sensitive, so the marker
            // must be lower-case "version:", and the value is the text after the last colon.
            string output = RunCommand(executable, "", false);
            if (!string.IsNullOrEmpty(output))
            {
                using (StringReader reader = new StringReader(output))
                {
                    string line = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Contains("version:"))
                        {
                            Version = line.Split(':').Last().Trim();
                            break;
                        }
                    }
                }
            }
        }

        private void GetVersionSamtools()
        {
            string executable = Utilities.GetExecutablePath("samtools", CustomExecutablePaths);
            string output = RunCommand(executable, "", true);
            if (!string.IsNullOrEmpty(output))
            {
                using (StringReader reader = new StringReader(output))
                {
                    string line = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith(@"Version:"))
                        {
                            string[] lineSplit = line.Split(' ');
                            // Two tokens give the second; three give the second and third joined
                            // by a space. Any other count ends the scan with "NA".
                            if (lineSplit.Length == 2)
                            {
                                Version = lineSplit[1];
                                break;
                            }
                            else if (lineSplit.Length == 3)
                            {
                                Version = string.Join(" ", new string[] { lineSplit[1], lineSplit[2] });
                                break;
                            }
                            break;
                        }
                    }
                }
            }
        }

        private void GetVersionMarkDuplicates()
        {
            string executable = Utilities.GetExecutablePath("MarkDuplicates", CustomExecutablePaths);
            string output = RunCommand(executable, "", true);
            if (!string.IsNullOrEmpty(output))
            {
                using (StringReader reader = new StringReader(output))
                {
                    string line = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("Mark Duplicates"))
                        {
                            string[] parts = line.Split(' ');
                            // Takes the third token from the end, e.g. "Mark Duplicates a b c d"
                            // gives "b"; lines of three or fewer tokens give "NA".
                            if (parts.Length > 3)
                                Version = parts[parts.Length - 3];
                            break;
                        }
                    }
                }
            }
        }

        private void GetVersionPicard()
        {
            string javaPath = Utilities.GetJavaExecutable();
            // Picard is run the same way as GATK, using CalculateHsMetrics.jar from a picard
            // folder beside the assembly holding PicardWrapper.
            string executablePath = Path.Combine(Utilities.GetAssemblyFolder(typeof(PicardWrapper)), "picard", "CalculateHsMetrics.jar");
            string arguments = string.Join(" ", new string[] { "-Xmx2g", "-jar", executablePath });
            string output = RunCommand(javaPath, arguments, true);
            if (!string.IsNullOrEmpty(output))
            {
                using (StringReader reader = new StringReader(output))
                {
                    string line = null;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith("Version:"))
                        {
                            Version = line.Split(' ').Last().Trim();
                            break;
                        }
                    }
                }
            }
        }

        private void GetVersionSomaticVariantCaller()
        {
            //Hope for the best - check the vcf header.
            if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
            {
                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing.
                using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader fileReader = new StreamReader(fs))
                {
                    string line = null;
                    while ((line = fileReader.ReadLine()) != null)
                    {
                        // The value is the last space-separated token of the source header line.
                        if (line.StartsWith("##source=CallSomaticVariants"))
                        {
                            Version = line.Split(' ').Last().Trim();
                            break;
                        }
                    }
                }
            }
            else
            {
                // With no VCF file available, the executable is run directly. Under Mono, the Mono
                // runtime is run with the executable as its argument.
                Console.WriteLine("Cannot find VCF file. Will try Somatic Variant Caller executable.");
                string output = null;
                string executable = Utilities.GetExecutablePath(@"CallSomaticVariants.exe", CustomExecutablePaths);
                string arguments = "";
                if (Utilities.IsThisMono())
                {
                    arguments = "\"" + executable + "\"";
                    executable = Utilities.GetMonoPath();
                }

                output = RunCommand(executable, arguments, true);

                // Every line is scanned without a break, so the last line containing "Version:"
                // wins, and any trailing periods are removed. output is never null, since
                // RunCommand starts from an empty string.
                foreach (string line in output.Split('\n'))
                {
                    if (line.Contains("Version:"))
                    {
                        Version = line.Split(' ').Last().Trim();
                        if (Version.EndsWith("."))
                        {
                            Version = Version.TrimEnd('.');
                        }
                    }
                }

            }

        }

        private void GetVersionIAS()
        {
            // Reads only FilePath. When the file is missing, a message is printed and Version
            // stays "NA".
            if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
            {

                using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader fileReader = new StreamReader(fs))
                {
                    string line = null;
                    while ((line = fileReader.ReadLine()) != null)
                    {
                        if (line.StartsWith("##annotationserviceversion"))
                        {
                            Version = line.Split('=').Last().Trim();
                            break;
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("Cannot find VCF file.");
            }
        }

        private void GetVersionAnnotationDataset()
        {
            // LogFilePath is tried first; FilePath is used only when no log file exists.
            if (!string.IsNullOrEmpty(LogFilePath) && File.Exists(LogFilePath))
            {
                {

                    using (FileStream fs = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader fileReader = new StreamReader(fs))
                    {
                        string line = null;
                        while ((line = fileReader.ReadLine()) != null)
                        {
                            if (line.Contains("VEP version"))
                            {
                                // example line: "... [INFO] This script has been tested with version 75 of the Ensembl API only. VEP version = 75 ..."
                                Version = line.Split(' ').Last().Trim();
                                break;
                            }
                        }
                    }
                }
            }
            else if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
            {
                {
                    using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader fileReader = new StreamReader(fs))
                    {
                        string line = null;
                        while ((line = fileReader.ReadLine()) != null)
                        {
                            if (line.StartsWith("##annotationcollectionversion"))
                            {
                                // The value is the text after the last '=' of the header line.
                                Version = line.Split('=').Last().Trim();
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("Cannot find log or VCF file.");
            }
        }


        /// <summary>
        /// Reads the annotation service URI from the VCF header. The value is the text after the
        /// last '=', so a URI containing '=' yields only its tail.
        /// </summary>
        private void GetVersionAnnotationUri()
        {
            if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
            {

                using (FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader fileReader = new StreamReader(fs))
                {
                    string line = null;
                    while ((line = fileReader.ReadLine()) != null)
                    {
                        if (line.StartsWith("##annotationserviceuri"))
                        {
                            Version = line.Split('=').Last().Trim();
                            break;
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("Cannot find VCF file.");
            }
        }


        /// <summary>
        /// Starts the executable hidden and without a shell. It reads stdout fully, then stderr
        /// fully, joins them in that order, and waits for exit. Any exception, such as a missing
        /// executable, is caught, and whatever was read so far is returned, or an empty string if
        /// nothing was.
        /// </summary>
        private string RunCommand(string executable, string arguments, bool getStandardOutput, bool getStandardError = true)
        {
            ProcessStartInfo procStartInfo = new ProcessStartInfo()
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                RedirectStandardOutput = getStandardOutput,
                RedirectStandardError = getStandardError,
                FileName = executable,
                Arguments = arguments
            };

            string output = "";

            try
            {
                using (Process proc = Process.Start(procStartInfo))
                {


                    if (getStandardOutput)
                    {
                        output += proc.StandardOutput.ReadToEnd();
                    }

                    if (getStandardError)
                    {
                        output += proc.StandardError.ReadToEnd();
                    }

                    proc.WaitForExit();
                }
            }
            catch { }

            return output;
        }
    }
}
