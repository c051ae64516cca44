/*
 * Aligns FASTQ files to per-sample references with bwa in separate file-based stages, then sorts,
 * merges, duplicate-flags, indexes and indel-realigns the resulting BAMs. GetAlignmentSets pairs
 * R1 and R2 files into per-lane sets and groups lanes by their shared merged BAM path.
 * CalculateJobParallelism sizes threads from those counts, BuildJobQueues fills one job list per
 * stage, and Align issues the lists in dependency order. Between stages, Align deletes each
 * stage's intermediate files once the next output exists, unless temp files are retained. The job
 * lists and parallelism fields are shared state, so these steps must run in this order within one
 * Align call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    public class BwaAlnWrapperLowMemory : BwaWrapperBase
    {
        private readonly string _bwaExecutable;
        /// <summary>
        /// One queue per pipeline stage. BuildJobQueues fills them and Align issues them stage by
        /// stage.
        /// </summary>
        private readonly List<UnitOfWork> _bwaReferenceConversionJobs;
        private readonly List<UnitOfWork> _duplicateRemovalJobs;
        private readonly IndelRealignmentWrapper _indelRealigner;
        private readonly List<UnitOfWork> _indexingJobs;
        private readonly string _LogFolder;
        private readonly string _markDuplicatesExecutable;
        private readonly List<UnitOfWork> _mergeBamJobs;
        private readonly string _samtoolsExecutable;
        private readonly List<UnitOfWork> _sortBamJobs;
        private readonly bool _useFastAlignment;
        private int _jobThreadsPerAlignment;
        private int _jobThreadsPerSet;
        /// <summary>
        /// Counted in GetAlignmentSets as one per kept R1 file plus one more for each paired set,
        /// which matches the number of aln jobs queued.
        /// </summary>
        private int _numAlignmentJobs;
        private int _numParallelSampeInstances;
        private int _numParallelAlnInstances;

        public BwaAlnWrapperLowMemory(AlignmentWrapper.AlignmentParameters alignmentParameters, bool flagDuplicates, IsisConfiguration config, Ralnedex.SecondaryAnalysis.ErrorHandler log, Ralnedex.SecondaryAnalysis.ErrorHandler error, Dictionary<string, string> customPaths)
            : base(alignmentParameters, flagDuplicates, config, log, error, customPaths)
        {
            // The realigner gets jobs for each BAM group in BuildJobQueues and is run last in
            // Align.
            _indelRealigner = new IndelRealignmentWrapper(alignmentParameters.EnableIndelRealignment, config.RetainTempFiles, !config.FilterNonPFReads, alignmentParameters.OutputFolder, alignmentParameters.MaximumThreadCount, config, log, error);
            // Starts empty here; BuildJobQueues queues one bwa index job for each entry it holds.
            _fastaFilesToBeConverted = new HashSet<string>();

            // Every job in this wrapper logs into this one folder, which is created up front.
            _LogFolder = IsisFilePaths.GetLoggingFolder(alignmentParameters.OutputFolder);
            if (!Directory.Exists(_LogFolder))
                Directory.CreateDirectory(_LogFolder);

            Utilities.GetAssemblyFolder(typeof(BwaAlnWrapperLowMemory));
            _bwaExecutable = Utilities.GetExecutablePath("bwa-0.6.1", customPaths);
            _markDuplicatesExecutable = Utilities.GetExecutablePath("MarkDuplicates", customPaths);
            _samtoolsExecutable = Utilities.GetExecutablePath("samtools", customPaths);

            _bwaReferenceConversionJobs = new List<UnitOfWork>();
            _sortBamJobs = new List<UnitOfWork>();
            _mergeBamJobs = new List<UnitOfWork>();
            _duplicateRemovalJobs = new List<UnitOfWork>();
            _indexingJobs = new List<UnitOfWork>();

            _useFastAlignment = _alignParameters.UseFastAlignment;
        }

        /// <summary>
        /// Stages are issued in the order their files depend on: reference index, aln (.sai),
        /// sampe/samse (uncompressed BAM), sort, merge, MarkDuplicates, samtools index, then
        /// realignment.
        /// </summary>
        public void Align()
        {
            OnLog("Using the un-piped version of the bwa aln wrapper.");
            List<BwaAlignmentLowMemSet> alignmentSets;
            Dictionary<string, PostAlignmentSet> postAlignmentSets;
            GetAlignmentSets(out alignmentSets, out postAlignmentSets);

            // Must follow GetAlignmentSets, which counts the aln jobs. Must precede
            // BuildJobQueues, which reads the parallelism fields for thread flags and the sampe
            // buffer size.
            CalculateJobParallelism(alignmentSets.Count);
            BuildJobQueues(alignmentSets, postAlignmentSets);

            if (_bwaReferenceConversionJobs.Count > 0)
            {
                Benchmark indexBenchmark = new Benchmark();
                // Reference indexing is queued with a parallelism of one.
                Utilities.DoWorkParallelThreads(Config, Log, Error, _bwaReferenceConversionJobs, 1);
                OnLog(string.Format(">>>Total reference conversion time: {0}", indexBenchmark.GetElapsedTime()));
            }

            Benchmark alnBenchmark = new Benchmark();
            // Aln and sampe use their own instance counts from CalculateJobParallelism; the later
            // samtools stages use the core count.
            Utilities.DoWorkParallelThreads(Config, Log, Error, _bwaAlignmentJobs, _numParallelAlnInstances);
            OnLog(string.Format(">>>Total alignment time: {0}", alnBenchmark.GetElapsedTime()));

            Benchmark sampeBenchmark = new Benchmark();
            Utilities.DoWorkParallelThreads(Config, Log, Error, _bwaBamJobs, _numParallelSampeInstances);
            OnLog(string.Format(">>>Total paired-end resolution time: {0}", sampeBenchmark.GetElapsedTime()));

            if (!_alignParameters.RetainTempFiles)
                CleanSaiFiles(alignmentSets);

            Benchmark sortBamBenchmark = new Benchmark();
            Utilities.DoWorkParallelThreads(Config, Log, Error, _sortBamJobs, _numProcessorCores);
            OnLog(string.Format(">>>Total BAM sorting time: {0}", sortBamBenchmark.GetElapsedTime()));

            if (!_alignParameters.RetainTempFiles)
                CleanUncompressedBamFiles(alignmentSets, postAlignmentSets);

            Benchmark mergeBenchmark = new Benchmark();
            // This queue is empty when every group has a single lane, because sort then wrote
            // straight to the merged or final path.
            if (_mergeBamJobs.Count > 0)
            {
                Utilities.DoWorkParallelThreads(Config, Log, Error, _mergeBamJobs, _numProcessorCores);
                OnLog(string.Format(">>>Total BAM merging time: {0}", mergeBenchmark.GetElapsedTime()));
            }
            if (!_alignParameters.RetainTempFiles)
                CleanSortedBamFiles(postAlignmentSets);

            if (_flagDuplicates)
            {
                Benchmark markDebug = new Benchmark();
                Utilities.DoWorkParallelThreads(Config, Log, Error, _duplicateRemovalJobs, _numProcessorCores);
                OnLog(string.Format(">>>Total duplicate flagging time: {0}", markDebug.GetElapsedTime()));

                if (!_alignParameters.RetainTempFiles)
                    CleanMergedBamFiles(postAlignmentSets);
            }

            Benchmark indexingBenchmark = new Benchmark();
            Utilities.DoWorkParallelThreads(Config, Log, Error, _indexingJobs, _numProcessorCores);
            OnLog(string.Format(">>>Total BAM indexing time: {0}", indexingBenchmark.GetElapsedTime()));

            _indelRealigner.Realign(postAlignmentSets);
        }

        /// <summary>
        /// Turns alignment sets and groups into command lines for each stage queue. One
        /// StringBuilder is reused and cleared before each command.
        /// </summary>
        private void BuildJobQueues(List<BwaAlignmentLowMemSet> alignmentSets, Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            StringBuilder argumentBuilder = new StringBuilder();

            // Index all of the unique reference genomes
            List<string> fastaPaths = new List<string>(_fastaFilesToBeConverted);
            for(int i = 0; i < fastaPaths.Count; i++)
            {
                string fastaPath = fastaPaths[i];
                FileInfo fastaInfo = new FileInfo(fastaPath);
                // References under 10,000,000 bytes use the "is" algorithm and larger ones use
                // "bwtsw": a 5 MB FASTA gets "index -a is" and a 3 GB one gets "index -a bwtsw".
                // The loop index in the logging stub keeps stubs distinct when two FASTA files
                // share a name.
                bool algortihmIs = fastaInfo.Length < 10000000;

                UnitOfWork indexingJob = new UnitOfWork
                {
                    ExecutablePath = _bwaExecutable,
                    LoggingFolder = _LogFolder,
                    LoggingStub = string.Format("{0}.{1}", Path.GetFileName(fastaPath), i),
                    CommandLine = string.Format("index -a {0} \"{1}\"", algortihmIs ? "is" : "bwtsw", fastaPath),
                };
                _bwaReferenceConversionJobs.Add(indexingJob);
            }

            // Set up alignment and SAM file generation jobs
            string qualityTrimString = "";
            // When trimming is zero or below, the option string stays empty and no -q flag is
            // passed.
            if (_alignParameters.BWAQualityTrimming > 0)
                qualityTrimString = string.Format("-q {0}", _alignParameters.BWAQualityTrimming);

            // Computed once from the parallel sampe count, so every sampe and samse job gets the
            // same -T value.
            int numBufferBits = GetNumBufferBits(_alignParameters.TotalReadLength, _numParallelSampeInstances);

            foreach (BwaAlignmentLowMemSet alignmentSet in alignmentSets)
            {
                // Set up alignment jobs
                argumentBuilder.Length = 0;
                // On a cluster the literal token [NUM_PROCESSORS] is written instead of a number;
                // locally each aln job gets the per-alignment thread count.
                string threadCountString = Config.UseCluster ? "[NUM_PROCESSORS]" : _jobThreadsPerAlignment.ToString(CultureInfo.InvariantCulture);
                argumentBuilder.AppendFormat("aln -t {0} {1} -f \"{2}\" ", threadCountString, qualityTrimString, alignmentSet.Mate1SaiPath);
                if (_useFastAlignment)
                    argumentBuilder.Append("-k 1 ");
                // GetAlignmentSets seeds each indexedFastaPaths entry with the reference path
                // itself.
                argumentBuilder.AppendFormat("\"{0}\" \"{1}\"", indexedFastaPaths[alignmentSet.ReferencePath], alignmentSet.Mate1FastqPath);
                UnitOfWork unitOfWork1 = new UnitOfWork
                {
                    ExecutablePath = _bwaExecutable,
                    LoggingFolder = _LogFolder,
                    LoggingStub = Path.GetFileName(alignmentSet.Mate1SaiPath),
                    CommandLine = Utilities.MergeCommandLineOptions(argumentBuilder.ToString(), _alignParameters.AdditionalBwaAlignOptions),
                };
                _bwaAlignmentJobs.Add(unitOfWork1);

                // Paired sets get a second aln job that writes the R2 .sai file.
                if (alignmentSet.IsPairedEnd)
                {
                    argumentBuilder.Length = 0;
                    argumentBuilder.AppendFormat("aln -t {0} {1} -f \"{2}\" ", threadCountString, qualityTrimString, alignmentSet.Mate2SaiPath);
                    if (_useFastAlignment)
                        argumentBuilder.Append("-k 1 ");
                    argumentBuilder.AppendFormat("\"{0}\" \"{1}\"", indexedFastaPaths[alignmentSet.ReferencePath], alignmentSet.Mate2FastqPath);
                    UnitOfWork unitOfWork2 = new UnitOfWork
                    {
                        ExecutablePath = _bwaExecutable,
                        LoggingFolder = _LogFolder,
                        LoggingStub = Path.GetFileName(alignmentSet.Mate2SaiPath),
                        CommandLine = Utilities.MergeCommandLineOptions(argumentBuilder.ToString(), _alignParameters.AdditionalBwaAlignOptions),
                    };
                    _bwaAlignmentJobs.Add(unitOfWork2);
                }

                // Set up SAM to BAM jobs
                string jobThreadsString = Config.UseCluster ? "[NUM_PROCESSORS]" : _jobThreadsPerSet.ToString(CultureInfo.InvariantCulture);

                if (alignmentSet.IsPairedEnd)
                {
                    argumentBuilder.Length = 0;
                    // The read group uses the escaped sample name for both ID and SM. Fast mode
                    // adds -s here, just as it adds -k 1 to aln.
                    argumentBuilder.AppendFormat("sampe -b -t {0} -r \"@RG\\tID:{1}\\tPL:RALNEDEX\\tSM:{1}\" -f \"{2}\" ",
                        jobThreadsString, alignmentSet.SampleName, alignmentSet.UncompressedBamPath);
                    if (_useFastAlignment)
                        argumentBuilder.Append("-s ");
                    argumentBuilder.AppendFormat("-T {0} ", numBufferBits);

                    argumentBuilder.AppendFormat("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\"",indexedFastaPaths[alignmentSet.ReferencePath],
                        alignmentSet.Mate1SaiPath, alignmentSet.Mate2SaiPath, alignmentSet.Mate1FastqPath, alignmentSet.Mate2FastqPath);
                    UnitOfWork unitOfWork3 = new UnitOfWork
                    {
                        ExecutablePath = _bwaExecutable,
                        LoggingFolder = _LogFolder,
                        LoggingStub = Path.GetFileName(alignmentSet.UncompressedBamPath),
                        CommandLine = Utilities.MergeCommandLineOptions(argumentBuilder.ToString(), _alignParameters.AdditionalBwaSamOptions),
                    };
                    _bwaBamJobs.Add(unitOfWork3);
                }
                else
                {
                    UnitOfWork unitOfWork4 = new UnitOfWork
                    {
                        ExecutablePath = _bwaExecutable,
                        LoggingFolder = _LogFolder,
                        LoggingStub = Path.GetFileName(alignmentSet.UncompressedBamPath),
                    };
                    argumentBuilder.Length = 0;

                    argumentBuilder.AppendFormat("samse -b -t {0} -r \"@RG\\tID:{1}\\tPL:RALNEDEX\\tSM:{1}\" -f \"{2}\" \"{3}\" \"{4}\" \"{5}\"",
                        jobThreadsString, alignmentSet.SampleName, alignmentSet.UncompressedBamPath, indexedFastaPaths[alignmentSet.ReferencePath], alignmentSet.Mate1SaiPath, alignmentSet.Mate1FastqPath);

                    // Sampe always gets -T, but samse gets it only when not running on Mono.
                    if (!Utilities.IsThisMono())
                        argumentBuilder.AppendFormat(" -T {0} ", numBufferBits);
                    unitOfWork4.CommandLine = Utilities.MergeCommandLineOptions(argumentBuilder.ToString(), _alignParameters.AdditionalBwaSamOptions);

                    _bwaBamJobs.Add(unitOfWork4);
                }

                // Set up sorting jobs
                PostAlignmentSet postAlignmentSet;
                // GetAlignmentSets registers every set's merged path, so a miss here means the two
                // maps disagree, and the build stops.
                if (!postAlignmentSets.TryGetValue(alignmentSet.MergedBamPath, out postAlignmentSet))
                    throw new ApplicationException(string.Format("ERROR: Unable to find the merged BAM path ({0}) in the post alignment set map.", alignmentSet.MergedBamPath));

                string sortedBamPath = alignmentSet.SortedBamPath;
                // With one lane in the group there is nothing to merge, so sort writes straight to
                // the next stage's input. That is the merged BAM when MarkDuplicates will run
                // (paired and flagging), otherwise the final BAM. Clearing MergeIsRequired tells
                // CleanUncompressedBamFiles to check that path.
                if (postAlignmentSet.SortedBamPaths.Count == 1)
                {
                    bool paperedEndProcessingRequired = alignmentSet.IsPairedEnd && _flagDuplicates;
                    sortedBamPath = paperedEndProcessingRequired ? postAlignmentSet.MergedBamPath : postAlignmentSet.FinalBamPath;
                    alignmentSet.MergeIsRequired = false;
                }
                // samtools sort is given an output prefix with the extension stripped, so
                // Tumor_S3.bam is passed as Tumor_S3.
                UnitOfWork unitOfWork5 = new UnitOfWork
                {
                    ExecutablePath = _samtoolsExecutable,
                    LoggingFolder = _LogFolder,
                    LoggingStub = Path.GetFileName(sortedBamPath),
                    CommandLine = string.Format("sort \"{0}\" \"{1}\"", alignmentSet.UncompressedBamPath, FileCommon.GetPathWithoutExtension(sortedBamPath)),
                };
                _sortBamJobs.Add(unitOfWork5);
            }

            // Set up merging jobs
            foreach (KeyValuePair<string, PostAlignmentSet> entry in postAlignmentSets)
            {
                PostAlignmentSet postAlignmentSet = entry.Value;
                bool paperedEndProcessingRequired = postAlignmentSet.IsPairedEnd && _flagDuplicates;

                // Groups with two or more lanes merge their sorted BAMs. Output goes to the merged
                // BAM when duplicates will be flagged and to the final BAM otherwise; -f
                // overwrites an existing output.
                if (postAlignmentSet.SortedBamPaths.Count > 1)
                {
                    // We need to merge the BAM files produced in the alignment lanes.
                    string mergedBamPath = paperedEndProcessingRequired ? postAlignmentSet.MergedBamPath : postAlignmentSet.FinalBamPath;

                    argumentBuilder.Length = 0;
                    argumentBuilder.AppendFormat("merge -f \"{0}\"", mergedBamPath);
                    foreach (string sortedBamPath in postAlignmentSet.SortedBamPaths)
                        argumentBuilder.AppendFormat(" \"{0}\"", sortedBamPath);
                    UnitOfWork unitOfWork = new UnitOfWork
                    {
                        ExecutablePath = _samtoolsExecutable,
                        LoggingFolder = _LogFolder,
                        LoggingStub = Path.GetFileName(postAlignmentSet.MergedBamPath),
                        CommandLine = argumentBuilder.ToString(),
                    };
                    _mergeBamJobs.Add(unitOfWork);
                }

                // Set up duplicate removal jobs
                if (paperedEndProcessingRequired)
                {
                    // MarkDuplicates reads the merged BAM and writes the final BAM. Only paired
                    // groups with flagging on get this job, so single-end groups never pass
                    // through it.
                    UnitOfWork unitOfWork = new UnitOfWork
                    {
                        ExecutablePath = _markDuplicatesExecutable,
                        LoggingFolder = _LogFolder,
                        LoggingStub = Path.GetFileName(postAlignmentSet.FinalBamPath),
                        CommandLine = string.Format("-i \"{0}\" -o \"{1}\"", postAlignmentSet.MergedBamPath, postAlignmentSet.FinalBamPath),
                    };
                    _duplicateRemovalJobs.Add(unitOfWork);
                }

                // Set up indel realignment
                _indelRealigner.BuildIndelRealignmentJobs(postAlignmentSet);

                // Set up BAM Index jobs
                UnitOfWork unitOfWork7 = new UnitOfWork
                {
                    ExecutablePath = _samtoolsExecutable,
                    LoggingFolder = _LogFolder,
                    LoggingStub = Path.GetFileName(postAlignmentSet.FinalBamPath + ".bai"),
                    CommandLine = string.Format("index \"{0}\"", postAlignmentSet.FinalBamPath),
                };
                // Each group's final BAM gets a samtools index job, whichever stage produced that
                // BAM.
                _indexingJobs.Add(unitOfWork7);
            }
        }

        /// <summary>
        /// Instance counts divide the cores by the threads per job, with a floor of one. For
        /// example, 16 cores and 4 threads per aln job give 4 parallel aln instances. If threads
        /// per job exceeded the cores, integer division would give 0 and Math.Max raises it to 1.
        /// </summary>
        private void CalculateJobParallelism(int numAlignmentSets)
        {
            _jobThreadsPerAlignment = GetThreadsPerJob(_numAlignmentJobs);
            _jobThreadsPerSet = GetThreadsPerJob(numAlignmentSets);
            _numParallelAlnInstances = Math.Max(1, _numProcessorCores / _jobThreadsPerAlignment);
            _numParallelSampeInstances = Math.Max(1, _numProcessorCores / _jobThreadsPerSet);
        }

        /// <summary>
        /// Runs after MarkDuplicates. A merged BAM is removed only when its final BAM exists, so
        /// input is kept if the final output is missing.
        /// </summary>
        private void CleanMergedBamFiles(Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            foreach (KeyValuePair<string, PostAlignmentSet> entry in postAlignmentSets)
            {
                PostAlignmentSet postAlignmentSet = entry.Value;
                if (File.Exists(postAlignmentSet.FinalBamPath))
                {
                    FileInfo info = new FileInfo(postAlignmentSet.FinalBamPath);

                    // Dropping zero read records from a BAM by the MarkDuplicates app can result in a 25 byte file, instead of the expected empty file.
                    // This is believed to be caused by duplication of the 3 null bytes that typically terminate the BGZIP compression of the BAM file.
                    // So, we want to preserve both the final BAM and the merged BAM if this is identified.
                    if (info.Length != 25)
                    {
                        if(!string.IsNullOrEmpty(postAlignmentSet.MergedBamPath) && File.Exists(postAlignmentSet.MergedBamPath))
                            File.Delete(postAlignmentSet.MergedBamPath);
                    }
                }
            }
        }

        /// <summary>
        /// A set's .sai files are deleted only once its uncompressed BAM exists. Single-end sets
        /// have a null Mate2SaiPath, for which File.Exists returns false.
        /// </summary>
        private void CleanSaiFiles(List<BwaAlignmentLowMemSet> alignmentSets)
        {
            foreach (BwaAlignmentLowMemSet alignmentSet in alignmentSets)
            {
                if (!string.IsNullOrEmpty(alignmentSet.UncompressedBamPath) && File.Exists(alignmentSet.UncompressedBamPath))
                {
                    if (File.Exists(alignmentSet.Mate1SaiPath))
                        File.Delete(alignmentSet.Mate1SaiPath);
                    if (File.Exists(alignmentSet.Mate2SaiPath))
                        File.Delete(alignmentSet.Mate2SaiPath);
                }
            }
        }

        /// <summary>
        /// The uncompressed BAM is deleted only once the sort output exists. For a lane that was
        /// alone in its group, sort wrote to the merged or final BAM, so the choice made in
        /// BuildJobQueues is repeated here.
        /// </summary>
        private void CleanUncompressedBamFiles(List<BwaAlignmentLowMemSet> alignmentSets, Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            foreach (BwaAlignmentLowMemSet alignmentSet in alignmentSets)
            {
                string targetBamPath = alignmentSet.SortedBamPath;

                if (!alignmentSet.MergeIsRequired)
                {
                    PostAlignmentSet set;
                    if (!postAlignmentSets.TryGetValue(alignmentSet.MergedBamPath, out set))
                        throw new ApplicationException(string.Format("ERROR: Unable to find the merged BAM path ({0}) in the post alignment set map.", alignmentSet.MergedBamPath));

                    bool paperedEndProcessingRequired = set.IsPairedEnd && _flagDuplicates;
                    targetBamPath = paperedEndProcessingRequired ? set.MergedBamPath : set.FinalBamPath;
                }

                if (!string.IsNullOrEmpty(targetBamPath) && File.Exists(targetBamPath) && File.Exists(alignmentSet.UncompressedBamPath))
                    File.Delete(alignmentSet.UncompressedBamPath);
            }
        }

        /// <summary>
        /// Scans the top level of the base calls folder for files matching _fastqR1Regex and
        /// derives per-lane output paths. Lanes with the same BAM prefix share one merged BAM and
        /// become one PostAlignmentSet.
        /// </summary>
        private void GetAlignmentSets(out List<BwaAlignmentLowMemSet> alignmentSets, out Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            alignmentSets = new List<BwaAlignmentLowMemSet>();
            postAlignmentSets = new Dictionary<string, PostAlignmentSet>();
            Dictionary<string, List<string>> sortedPaths = new Dictionary<string, List<string>>();
            Dictionary<string, string> referencePaths = new Dictionary<string, string>();
            Dictionary<string, bool> pairedEndStatuses = new Dictionary<string, bool>();

            string[] baseCallFiles = Directory.GetFiles(_alignParameters.BaseCallsFolder);
            foreach (string filePath in baseCallFiles)
            {
                string fileName = Path.GetFileName(filePath);
                if (fileName == null)
                    continue;

                Match fastqR1Match = _fastqR1Regex.Match(fileName);
                if (!fastqR1Match.Success)
                    continue;

                BwaAlignmentLowMemSet alignmentSet = new BwaAlignmentLowMemSet { Mate1FastqPath = filePath };

                // Mate 2 is found by swapping "_R1_" for "_R2_" in the name; if that file is
                // absent, the set stays single-end.
                string expectedMate2FileName = fileName.Replace("_R1_", "_R2_");
                string mate2FilePath = Path.Combine(_alignParameters.BaseCallsFolder, expectedMate2FileName);
                if (File.Exists(mate2FilePath))
                {
                    alignmentSet.IsPairedEnd = true;
                    alignmentSet.Mate2FastqPath = mate2FilePath;
                }

                int sampleIndex;
                try
                {
                    // Group 2 of the match indexes SampleNames and the reference list, and a
                    // non-numeric value throws.
                    sampleIndex = int.Parse(fastqR1Match.Groups[2].Value);
                }
                catch
                {
                    throw new Exception(string.Format("ERROR: Unable to convert the sample index to a number ({0})", fastqR1Match.Groups[2].Value));
                }

                // Indices past the end of the sample list are logged and skipped rather than
                // failing.
                if (sampleIndex >= _alignParameters.SampleNames.Length)
                {
                    OnLog(string.Format("Ignoring unexpected FASTQ file {0}", filePath));
                    continue;
                }

                alignmentSet.SampleName = EscapeSampleNameForReadgroup(_alignParameters.SampleNames[sampleIndex]);

                // Unmapped samples are not processed by BWA aln.
                if (sampleIndex == 0)
                    continue;

                alignmentSet.ReferencePath = _alignParameters.SampleWholeGenomeReferencePaths[sampleIndex];
                indexedFastaPaths[alignmentSet.ReferencePath] = alignmentSet.ReferencePath;
                if (string.IsNullOrEmpty(alignmentSet.ReferencePath))
                    throw new Exception(string.Format("ERROR: Encountered an empty reference path when creating an alignment set for {0}", alignmentSet.Mate1FastqPath));

                string fastqPrefix = Path.GetFileName(alignmentSet.Mate1FastqPath) ?? string.Empty; //consistent with cross manifest prefix
                string saiPathPrefix = Path.Combine(_alignParameters.OutputFolder, fastqPrefix);
                // Lane files keep the FASTQ name, while the merged BAM is named by sample. If
                // group 1 is Tumor and group 2 is 3, lane Tumor_S3_L001_R1_001.fastq.gz gets
                // Tumor_S3_L001_R1_001.sai, .uncompressed.bam and .sorted.bam, and all of its
                // lanes share Tumor_S3.merged.bam.
                string bamPathPrefix = Path.Combine(_alignParameters.OutputFolder, string.Format("{0}_S{1}", fastqR1Match.Groups[1].Value, fastqR1Match.Groups[2].Value));

                alignmentSet.Mate1SaiPath = saiPathPrefix.Replace(".fastq.gz", ".sai");
                alignmentSet.UncompressedBamPath = saiPathPrefix.Replace(".fastq.gz", ".uncompressed.bam");
                alignmentSet.MergedBamPath = string.Format("{0}.merged.bam", bamPathPrefix);
                alignmentSet.SortedBamPath = saiPathPrefix.Replace(".fastq.gz", ".sorted.bam");

                _numAlignmentJobs++;

                string bamReferencePath;
                if (referencePaths.TryGetValue(alignmentSet.MergedBamPath, out bamReferencePath))
                {
                    // Make sure there is only one genome reference per BAM file
                    if (alignmentSet.ReferencePath != bamReferencePath)
                        throw new Exception(string.Format("ERROR: Discovered multiple genome reference paths for final BAM file {0}", alignmentSet.MergedBamPath));
                }
                else
                    referencePaths[alignmentSet.MergedBamPath] = alignmentSet.ReferencePath;

                List<string> sortedPathList;
                // The first lane seen for a merged BAM fixes the group's paired-end status, and
                // later lanes only add their sorted BAM path.
                if (sortedPaths.TryGetValue(alignmentSet.MergedBamPath, out sortedPathList))
                    sortedPathList.Add(alignmentSet.SortedBamPath);
                else
                {
                    sortedPathList = new List<string> { alignmentSet.SortedBamPath };
                    sortedPaths[alignmentSet.MergedBamPath] = sortedPathList;
                    pairedEndStatuses[alignmentSet.MergedBamPath] = alignmentSet.IsPairedEnd;
                }

                if (alignmentSet.IsPairedEnd)
                {
                    // The R2 .sai path comes from the R1 one, and this second increment counts the
                    // R2 aln job.
                    alignmentSet.Mate2SaiPath = alignmentSet.Mate1SaiPath.Replace("_R1_", "_R2_");
                    _numAlignmentJobs++;
                }

                alignmentSets.Add(alignmentSet);
            }

            // Called only after every set is collected, when indexedFastaPaths holds every
            // reference in use.
            CheckReferenceIndexes();

            foreach (KeyValuePair<string, List<string>> sortedPath in sortedPaths)
            {
                // FinalBamPath drops ".merged" from the group key, so Tumor_S3.merged.bam gives
                // Tumor_S3.bam.
                var set = new PostAlignmentSet
                {
                    SortedBamPaths = sortedPath.Value,
                    MergedBamPath = sortedPath.Key,
                    FinalBamPath = sortedPath.Key.Replace(".merged.bam", ".bam"),
                    IsPairedEnd = pairedEndStatuses[sortedPath.Key],
                };

                string combinedReferencePath;
                if (!referencePaths.TryGetValue(set.MergedBamPath, out combinedReferencePath))
                    throw new Exception(string.Format("ERROR: Unable to identify a genomic reference path for merged BAM file {0}", set.FinalBamPath));

                set.ReferencePath = combinedReferencePath;

                postAlignmentSets[sortedPath.Key] = set;
            }
        }

        /// <summary>
        /// Starts at 2^18 reads, and when running locally lowers the exponent until the estimate
        /// fits this instance's memory share. For example, 16 GB available and 2 instances give 7
        /// GiB after the reserve, and 300-base reads need about 1.14e9 bytes at 18, so 18 is kept.
        /// On a cluster, 18 is used unchanged.
        /// </summary>
        private int GetNumBufferBits(int totalReadLength, int numParallelSampeInstances)
        {
            int numBufferBits = 18;

            if (!Config.UseCluster)
            {
                // bwa sampe can use a lot of memory for processing each set asynchronously.	
                // Reduce the bufferSize to reduce the memory footprint. The default bufferSize is 2^18 reads
                ulong maxMemory = (ulong)Math.Max(0.0, (MachineInfo.TotalPhysicalAvailableMemoryGB() / numParallelSampeInstances) * 1024 * 1024 * 1024 - (1024 * 1024 * 1024));
                // If even 2^16 does not fit, the loop's last decrement leaves 15, which is what is
                // returned.
                for (; numBufferBits >= 16; numBufferBits--)
                {
                    ulong calculatedMemoryUsage = GetSampeMemoryUsage(numBufferBits, totalReadLength);
                    if (calculatedMemoryUsage < maxMemory)
                        break;
                }
            }
            OnLog(string.Format("Setting the bwa sampe buffer size to 2^{0} reads.", numBufferBits));
            return numBufferBits;
        }

        /// <summary>
        /// Estimate is 2^bits times read length times 14, plus a fixed 38,797,312 bytes. For 18
        /// bits and 300 bases that is 78,643,200 × 14 + 38,797,312 = 1,139,802,112 bytes.
        /// </summary>
        private static ulong GetSampeMemoryUsage(int numBufferBits, int totalReadLength)
        {
            double bufferSize = Math.Pow(2, numBufferBits) * totalReadLength;
            ulong estimatedMemoryUsage = (ulong)(bufferSize * 14 + 38797312);
            return estimatedMemoryUsage;
        }
    }

    /// <summary>
    /// Holds one lane's FASTQ inputs and the .sai, uncompressed, sorted and merged BAM paths that
    /// GetAlignmentSets derives from them.
    /// </summary>
    public class BwaAlignmentLowMemSet
    {
        /// <summary>
        /// Starts true; BuildJobQueues clears it when the lane is alone in its group, which tells
        /// cleanup where sort wrote.
        /// </summary>
        public bool MergeIsRequired = true;

        /// <summary>
        /// Stays false, with null Mate2 paths, when no R2 file was found.
        /// </summary>
        public bool IsPairedEnd;
        public string Mate1FastqPath;
        public string Mate1SaiPath;
        public string Mate2FastqPath;
        public string Mate2SaiPath;
        public string MergedBamPath;
        public string ReferencePath;
        public string SampleName;
        public string SortedBamPath;
        public string UncompressedBamPath;
    }
}
