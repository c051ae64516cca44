/*
 * Runs a local annotation client executable over VCF files, one file at a time. AnnotateVCFFile
 * wraps a single input and output into lists for AnnotateVCFFiles. For each index,
 * AnnotateVCFFiles finds Annotate.exe beside the assembly, asks GetAnnotateJob for a command line,
 * runs it as one job, and deletes partial outputs unless the run exits with 0. GetAnnotateJob
 * reads the Genome and RefMinorAlleleBedPath fields, so set them before annotating if the default
 * version lookup or the minor-allele option is wanted. Failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Isis.Shared;
using System.Security.Cryptography;
using SequencingFiles;
using static SequencingFiles.SampleSheet;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// This class wraps calls to the IAS (Ralnedex Annotation Service) client executable.
    /// </summary>
    class LocalIASWrapper : ToolWrapper
    {
        /// <summary>
        /// Only read when no database version is passed: GetAnnotateJob turns it into a species,
        /// provider and version key for the default version table.
        /// </summary>
        public GenomeMetadata Genome;
        public string RefMinorAlleleBedPath; // path to bed file containing reference allele frequencies

        /// <summary>
        /// Hands the handlers, custom paths and configuration to ToolWrapper; the Log, Error and
        /// Config members used below are not declared in this class.
        /// </summary>
        public LocalIASWrapper(ErrorHandler onError, ErrorHandler onLog, Dictionary<string, string> customPaths, IsisConfiguration config)
            : base(onError, onLog, customPaths, config)
        {
        }

        /// <summary>
        /// Passes null for the annotated VCF list, so only outputPath is produced and no
        /// --outputVCF option is added.
        /// </summary>
        public void AnnotateVCFFile(string inputPath, string outputPath, string logFolder, string annotationSource, string databasePath, string databaseVersion, bool structural)
        {
            List<string> listInputPaths = new List<string> { inputPath };
            List<string> listOutputPaths = new List<string> { outputPath };
            AnnotateVCFFiles(listInputPaths, listOutputPaths, null, logFolder, annotationSource, databasePath, databaseVersion, structural);
        }

        /// <summary>
        /// inputPaths, outputPaths and, when given, outputVCFPaths are matched by index, so the
        /// last two must be at least as long as inputPaths; each file is tried once and a failure
        /// does not stop the rest.
        /// </summary>
        public void AnnotateVCFFiles(List<string> inputPaths, List<string> outputPaths, List<string> outputVCFPaths, string logFolder, string annotationSource, string databasePath, string databaseVersion, bool structural)
        {
            Log.Invoke(">>>IASWrapper start...");

            for (int index = 0; index < inputPaths.Count; ++index)
            {
                bool successful = false;

                try
                {
                    // Build up the annotation executable path and make sure it's getting found.
                    string workerPath = Utilities.GetAssemblyFolder(typeof(BwaAlnWrapperLowMemory));
                    // Checked on every iteration; a missing client throws, the exception is caught
                    // below, and that file's outputs are removed before the next index is tried.
                    string annotationPath = Path.Combine(workerPath, "Annotate.exe");
                    if (!File.Exists(annotationPath))
                        throw new Exception(String.Format("Unable to annotate - annotation client not found at {0}", annotationPath));

                    string outvcfParam = null;
                    if (outputVCFPaths != null)
                    {
                        // A null list leaves outvcfParam null, which GetAnnotateJob treats as no
                        // annotated VCF output.
                        outvcfParam = outputVCFPaths[index];
                    }

                    // Build up the annotation job to run
                    UnitOfWork workToRun = GetAnnotateJob(annotationPath, databaseVersion, inputPaths[index], outputPaths[index], outvcfParam, logFolder, annotationSource, databasePath, structural, null);

                    Utilities.DoWorkParallelThreads(Config, Log, Error, new List<UnitOfWork> { workToRun }, 1, true, true, false);
                    // Exit code 0 is the only success; exit code 1 is not reported through Error
                    // but still counts as a failure, so its outputs are deleted in the finally
                    // block.
                    if (workToRun.ExitCode == 0)
                    {
                        successful = true;
                    }
                    else if (workToRun.ExitCode != 1)
                    {
                        Error.Invoke(String.Format("Error encountered on annotation job (exit code {0}); see output log at {1}", workToRun.ExitCode, workToRun.OutputLogPath));
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from finding the client or building and running the job are
                    // logged and swallowed, leaving successful false.
                    Log(string.Format("Error encountered on annotation job: {0}", e.ToString())); // don't bubble up exception
                }
                finally
                {
                    // Runs after failed exit codes and caught exceptions alike, so a failed file
                    // does not leave its output behind.
                    if (!successful)
                    {
                        Log("Unable to annotate variants - removing partial outputs");
                        if (File.Exists(outputPaths[index]))
                        {
                            Utilities.SafeDelete(outputPaths[index]);
                        }
                        // An empty entry means no annotated VCF was asked for at that index, so
                        // there is nothing extra to delete.
                        if (outputVCFPaths != null && !String.IsNullOrEmpty(outputVCFPaths[index]))
                        {
                            Utilities.SafeDelete(outputVCFPaths[index]);
                        }
                    }
                }
            }

            Log(">>>IASWrapper complete.");
        }

        /// <summary>
        /// gets the job to annotate a vcf file
        /// </summary>
        /// <param name="annotationClientExecutable">IAS Client Executable</param>
        /// <param name="databaseVersion">assembly version of the databases to use for annotation</param>
        /// <param name="inputPath">input vcf path to annotate</param>
        /// <param name="outputPath">output location for the annotation json</param>
        /// <param name="outputVCFPath">output location for the annotated vcf</param>
        /// <param name="logFolder">folder where logging is written</param>
        /// <param name="annotationSource">source name to use for annotation</param>
        /// <param name="databasePath">path to IAS db to use for annotation</param>
        /// <param name="structural">True for processing a vcf with structural calls</param>
        /// <returns>A configured UnitOfWork object ready to run IAS</returns>
        private UnitOfWork GetAnnotateJob(string annotationClientExecutable, string databaseVersion, string inputPath, string outputPath, string outputVCFPath, string logFolder,
            string annotationSource, string databasePath, bool structural, List<string> skipAnnotationForVariantFilter)
        {
            // LoggingStub is the input file name without its last extension, so sample.vcf gives
            // sample.
            UnitOfWork ans = new UnitOfWork
            {
                LoggingFolder = logFolder,
                LoggingStub = Path.GetFileNameWithoutExtension(inputPath),
            };

            // Under Mono the client runs through the Mono executable, so its quoted path is the
            // first argument; otherwise the client runs directly and the command line starts
            // empty.
            if (Utilities.IsThisMono())
            {
                ans.CommandLine = String.Format("\"{0}\"", annotationClientExecutable);
                ans.ExecutablePath = Utilities.GetMonoPath();
            }
            else
            {
                ans.CommandLine = "";
                ans.ExecutablePath = annotationClientExecutable;
            }

            // Each later option is appended with a leading space, so the order of these steps is
            // the order on the command line.
            ans.CommandLine += string.Format(" --input=\"{0}\" --output=\"{1}\"", inputPath, outputPath);

            if (outputVCFPath != null)
            {
                ans.CommandLine += string.Format(" --outputVCF=\"{0}\" ", outputVCFPath);
            }

            if (!String.IsNullOrEmpty(RefMinorAlleleBedPath))
                ans.CommandLine += String.Format(" --refMinorAllele=\"{0}\" ", RefMinorAlleleBedPath);

            if (!String.IsNullOrEmpty(annotationSource))
                ans.CommandLine += String.Format(" --source={0}", annotationSource);

            // With no version passed, the version is looked up from the Genome field's reference,
            // for example Homo_sapiens|UCSC|hg19 gives 72.5 from IASWrapper's case-insensitive
            // table; a failed lookup is printed to the console and leaves the version empty.
            if (String.IsNullOrEmpty(databaseVersion))
            {
                Reference reference;
                try
                {
                    reference = Reference.GetReference(Genome);
                    string key = string.Format("{0}|{1}|{2}", reference.Species, reference.Provider, reference.Version);
                    if (IASWrapper.DefaultIASDatabaseVersions.ContainsKey(key))
                    {
                        databaseVersion = IASWrapper.DefaultIASDatabaseVersions[key];
                    }
                }
                catch (Exception exp)
                {
                    Console.WriteLine("Error identifying annotation reference.  Details:\n{0}", exp.ToString());
                }
            }
            // An empty version, or latest in any letter case, adds no --version option.
            if (!String.IsNullOrEmpty(databaseVersion) && databaseVersion.ToLowerInvariant() != "latest")
                ans.CommandLine += String.Format(" --version={0}", databaseVersion);

            // --database is added every time, even when databasePath is null or empty, which
            // yields an empty quoted value.
            ans.CommandLine += string.Format(" --database=\"{0}\"", databasePath);

            if (structural)
                ans.CommandLine += " --structural";

            return ans;
        }
    }
}
