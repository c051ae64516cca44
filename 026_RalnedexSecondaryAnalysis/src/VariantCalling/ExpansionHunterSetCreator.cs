/*
 * Finds BAM files in the alignment folder whose names end in _S{number}.bam, links each one to its
 * sample sheet row and reference genome, and runs ExpansionHunter on those whose genome folder has
 * a disease spec directory. FindExpansions drives the flow: GetExpansionHunterSets scans the
 * folder and builds one ExpansionHunterSet per usable BAM, BuildJobQueues turns each set into a
 * command-line job, and the shared runner executes the jobs in parallel. ExpansionHunterSet
 * derives every BAM-based input and output path from the BAM's path without its extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Isis.Shared;
using static Isis.Shared.SecondaryAnalysisWorkflow;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis.VariantCalling
{
    public sealed class ExpansionHunterWrapper : ToolWrapper
    {
        private readonly List<UnitOfWork> _expansionHunterJobs;
        private readonly Regex            _bamRegex;
        private readonly int              _numParallelExpansionJobs;
        private readonly string           _expansionHunterExecutable;
        private readonly string           _logFolder;
        private readonly string           _outputFolder;
        private readonly SampleSheet      _sampleSheet;

        public ExpansionHunterWrapper(AnalysisInfo analysisInfo, SampleSheet sampleSheet, ErrorHandler error, ErrorHandler log, Dictionary<string, string> customPaths, IsisConfiguration config) : base(error, log, customPaths, config)
        {
            _outputFolder = analysisInfo.AlignmentFolder;
            // The log folder is derived from the alignment folder and created if absent.
            _logFolder    = IsisFilePaths.GetLoggingFolder(_outputFolder);
            if (!Directory.Exists(_logFolder))
            {
                Directory.CreateDirectory(_logFolder);
            }
            _expansionHunterExecutable = Utilities.GetExecutablePath("expansionHunter", customPaths);
            _expansionHunterJobs       = new List<UnitOfWork>();

            // Group 2 captures the sample number, and group 1 allows no underscore, so
            // Tumor_S3.bam matches with number 3 while My_Sample_S3.bam does not. Matching ignores
            // case.
            _bamRegex                 = new Regex(@"^([^_]+)_S(\d+).bam$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // The logical processor count is used directly as the number of concurrent jobs.
            _numParallelExpansionJobs = Environment.ProcessorCount;
            _sampleSheet              = sampleSheet;
        }

        public void FindExpansions()
        {
            // Jobs are built before the count check, so an empty set list leaves the queue empty
            // and only the message below is logged.
            List<ExpansionHunterSet> expansionHunterSets = GetExpansionHunterSets();
            BuildJobQueues(expansionHunterSets);

            if (expansionHunterSets.Count > 0)
            {
                var benchmark = new Benchmark();
                Utilities.DoWorkParallelThreads(Config, Log, Error, _expansionHunterJobs, _numParallelExpansionJobs, true, true, true);
                // Logs the elapsed time measured from just before the parallel run.
                OnLog(string.Format(">>>Total expansion hunter time: {0}", benchmark.GetElapsedTime()));
            }
            else
            {
                OnLog("None of the BAM files were associated with genomes containing the ExpansionHunter disease spec files. ExpansionHunter will not be run. Please check for the existence of the Annotation/ExpansionHunterDiseaseSpec directory in your genome folder.");
            }
        }

        private void BuildJobQueues(List<ExpansionHunterSet> expansionHunterSets)
        {
            var sb = new StringBuilder();

            foreach (ExpansionHunterSet expansionHunterSet in expansionHunterSets)
            {
                // The builder is reused across sets, so it is cleared before each command line.
                sb.Length = 0;
                // These search options are the same for every job; only the paths appended below
                // vary per BAM.
                sb.Append("--generalSearch None --justTheseRegions FMR1 --minRepeats 5 --minPairRepeats 0 --allowRevCompl yes ");
                sb.AppendFormat(" --bamPath \"{0}\"", expansionHunterSet.BamPath);
                sb.AppendFormat(" --refFastaPath \"{0}\"", expansionHunterSet.ReferencePath);
                sb.AppendFormat(" --diseaseSpecsDir \"{0}\"", expansionHunterSet.DiseaseSpecDir);
                sb.AppendFormat(" --outputPath \"{0}\"", expansionHunterSet.OutputVcfPath);
                sb.AppendFormat(" --jsonOutputPath \"{0}\"", expansionHunterSet.OutputJsonPath);
                sb.AppendFormat(" --logPath \"{0}\"", expansionHunterSet.OutputLogPath);

                var expansionHunterJob = new UnitOfWork
                {
                    ExecutablePath = _expansionHunterExecutable,
                    LoggingFolder  = _logFolder,
                    LoggingStub    = expansionHunterSet.OutputLogStub,
                    CommandLine    = sb.ToString()
                };

                _expansionHunterJobs.Add(expansionHunterJob);
            }
        }

        /// <summary>
        /// Returns one set per BAM that matches the name pattern, maps to an existing sheet row and
        /// has a disease spec folder. Other files are skipped without a message, and a sample
        /// number that cannot be parsed throws.
        /// </summary>
        private List<ExpansionHunterSet> GetExpansionHunterSets()
        {
            var expansionHunterSets = new List<ExpansionHunterSet>();

            // NOTE: this iterates through all files in the output directory, not just the files listed in the sample sheet
            foreach (string bamPath in Directory.GetFiles(_outputFolder))
            {
                string fileName = Path.GetFileName(bamPath);
                if (fileName != null)
                {
                    Match bamMatch = _bamRegex.Match(fileName);
                    if (bamMatch.Success)
                    {
                        // The stem keeps the sample name and S number, such as Tumor_S3 for
                        // Tumor_S3.bam, and every derived file name is built from it.
                        string bamPathStub = Path.GetFileNameWithoutExtension(bamPath);
                        if (bamPathStub != null)
                        {
                            // The S number in the file name is 1-based and indexes the sample
                            // sheet directly; a file whose number is 0 or exceeds the sheet's
                            // sample count is skipped.
                            int sampleIndex        = GetSampleIndex(bamMatch);
                            if (sampleIndex < 0 || sampleIndex >= _sampleSheet.Samples.Count)
                            {
                                continue;
                            }
                            // The reference comes from the sheet row chosen by the file's S
                            // number, not from the sample name in the file.
                            string referencePath   = _sampleSheet.Samples[sampleIndex].WholeGenomeFastaPath;
                            string diseaseSpecDir  = GetDiseaseSpecDir(referencePath);
                            if (diseaseSpecDir != null)
                            {
                                string logPath = Path.Combine(_logFolder, String.Format("{0}_ExpansionHunter.log", bamPathStub));
                                // Prefixing the output folder puts the BAM input and the VCF and
                                // JSON outputs side by side, while the log path points into the
                                // log folder.
                                var expansionHunterSet = new ExpansionHunterSet(Path.Combine(_outputFolder, bamPathStub), logPath,
                                    referencePath, diseaseSpecDir);
                                expansionHunterSets.Add(expansionHunterSet);
                            }
                        }
                    }
                }
            }
            return expansionHunterSets;
        }
        
        /// <summary>
        /// Walks three directories up from the FASTA to the genome folder: for
        /// G/Sequence/WholeGenomeFasta/genome.fa that is G, giving
        /// G/Annotation/ExpansionHunterDiseaseSpec. Returns null for an empty path, a path too
        /// shallow to climb or a missing directory, and a null result leaves that BAM out.
        /// </summary>
        private static string GetDiseaseSpecDir(string referencePath)
        {
            if (string.IsNullOrEmpty(referencePath))
            {
                return null;
            }
            string genomeFolder = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(referencePath)));
            if (genomeFolder == null)
            {
                return null;
            }
            string diseaseSpecDir = Path.Combine(genomeFolder, "Annotation", "ExpansionHunterDiseaseSpec");
            return (Directory.Exists(diseaseSpecDir) ? diseaseSpecDir : null);
        }

        /// <summary>
        /// The captured digits are one-based, so S1 gives index 0 and S0 gives -1. A number too
        /// large for int makes int.Parse throw, and the failure is rethrown as ApplicationException
        /// with the digits in the message.
        /// </summary>
        private static int GetSampleIndex(Match bamMatch)
        {
            int sampleIndex;
            try
            {
                sampleIndex = int.Parse(bamMatch.Groups[2].Value);
            }
            catch
            {
                throw new ApplicationException(string.Format("ERROR: Unable to convert the sample index to a number ({0})", bamMatch.Groups[2].Value));
            }

            return sampleIndex - 1;
        }

        private void OnLog(string message)
        {
            // Falls back to the console when no log handler is set.
            if (Log != null)
            {
                Log(message);
            }
            else
            {
                Console.WriteLine(message);
            }
        }

    }

    /// <summary>
    /// Read-only bundle of paths for one ExpansionHunter run. All but the reference, spec and log
    /// paths are built by adding suffixes to the BAM stem: stub /out/Tumor_S3 gives
    /// /out/Tumor_S3.bam, /out/Tumor_S3_ExpansionHunter.vcf and /out/Tumor_S3_ExpansionHunter.json.
    /// </summary>
    public sealed class ExpansionHunterSet
    {
        public readonly string BamPath;
        public readonly string DiseaseSpecDir;
        public readonly string OutputJsonPath;
        public readonly string OutputLogPath;
        public readonly string OutputLogStub;
        public readonly string OutputVcfPath;
        public readonly string ReferencePath;

        public ExpansionHunterSet(string bamPathStub, string logPath, string referencePath, string diseaseSpecDir)
        {
            BamPath        = String.Format("{0}.bam", bamPathStub);
            OutputJsonPath = String.Format("{0}_ExpansionHunter.json", bamPathStub);
            OutputLogPath  = logPath;
            OutputVcfPath  = String.Format("{0}_ExpansionHunter.vcf", bamPathStub);
            // Only the file name is kept, and it ends in ExpansionHunter2.log, so it differs from
            // the --logPath file name for the same BAM.
            OutputLogStub  = Path.GetFileName(String.Format("{0}_ExpansionHunter2.log", bamPathStub));
            DiseaseSpecDir = diseaseSpecDir;
            ReferencePath  = referencePath;
        }
    }
}
