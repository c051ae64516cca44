/*
 * Aligns FASTQ reads with bwa mem and turns the output into sorted, optionally merged,
 * duplicate-flagged and indexed BAM files. GetAlignmentSets scans the base calls folder for R1
 * files, pairs each with its R2 mate, and groups them by a shared merged BAM path into
 * PostAlignmentSet entries. BuildJobQueues turns those sets into command-line UnitOfWork lists,
 * one per stage. Align then runs the lists in a fixed order (reference indexing, alignment,
 * sorting, merging, duplicate flagging, indexing, realignment), deleting each stage's intermediate
 * files once the next stage's output exists unless temp files are retained. The constructor sizes
 * alignment parallelism from available memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ralnedex.Common;
using Ralnedex.SecondaryAnalysis.VariantCalling;
using Isis.Shared;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Holds one job list per pipeline stage; lists are filled by BuildJobQueues and consumed in
    /// order by Align.
    /// </summary>
    public class BwaMemWrapper : BwaWrapperBase
    {
        /// <summary>
        /// Memory budget per bwa mem instance; with 32 GB available this gives (int)(32/6.2) = 5
        /// parallel alignments.
        /// </summary>
        private const double NumGBPerAlignmentInstance = 6.2;
        private const double NumGBPerShortReadAlignmentInstance = 7; // short reads take a bit more because we have to increase the indel prior to support the read length
        /// <summary>
        /// Passed to bwa with -e only when the maximum read length is below 50.
        /// </summary>
        private const int ShortReadBufferSize = 300000;
        private readonly string _bwaExecutable;
        private readonly List<UnitOfWork> _bwaReferenceConversionJobs;
        private readonly List<UnitOfWork> _duplicateRemovalJobs;
        private readonly IndelRealignmentWrapper _indelRealigner;
        private readonly List<UnitOfWork> _indexingJobs;
        private readonly string _logFolder;
        private readonly string _markDuplicatesExecutable;
        private readonly List<UnitOfWork> _mergeBamJobs;
        private readonly string _samtoolsExecutable;
        private readonly List<UnitOfWork> _sortBamJobs;

        /// <summary>
        /// Not readonly because Align clamps it to the number of alignment sets before
        /// BuildJobQueues divides cores by it.
        /// </summary>
        private int _numParallelAlignmentJobs;
        private readonly double _availableMemoryGB;
        private readonly bool _useShortReadBufferSize;

        /// <summary>
        /// Creates the log folder if needed, resolves tool paths from customPaths, and derives the
        /// parallel alignment count from memory sampled once here.
        /// </summary>
        public BwaMemWrapper(AlignmentWrapper.AlignmentParameters alignmentParameters, bool flagDuplicates, IsisConfiguration config, ErrorHandler log, ErrorHandler error,
                             Dictionary<string, string> customPaths)
            : base(alignmentParameters, flagDuplicates, config, log, error, customPaths)
        {

            // The realigner receives the inverse of FilterNonPFReads and its jobs are built later,
            // one PostAlignmentSet at a time, from BuildJobQueues.
            _indelRealigner = new IndelRealignmentWrapper(alignmentParameters.EnableIndelRealignment, config.RetainTempFiles, !config.FilterNonPFReads, alignmentParameters.OutputFolder,
                                                          alignmentParameters.MaximumThreadCount, config, log, error);
            _fastaFilesToBeConverted = new HashSet<string>();
            _logFolder = IsisFilePaths.GetLoggingFolder(alignmentParameters.OutputFolder);
            if (!Directory.Exists(_logFolder))
                Directory.CreateDirectory(_logFolder);
            _bwaExecutable = Utilities.GetExecutablePath("bwa", customPaths);
            _markDuplicatesExecutable = Utilities.GetExecutablePath("MarkDuplicates", customPaths);
            _samtoolsExecutable = Utilities.GetExecutablePath("samtools", customPaths);
            _bwaReferenceConversionJobs = new List<UnitOfWork>();
            _sortBamJobs = new List<UnitOfWork>();
            _mergeBamJobs = new List<UnitOfWork>();
            _duplicateRemovalJobs = new List<UnitOfWork>();
            _indexingJobs = new List<UnitOfWork>();

            _availableMemoryGB = MachineInfo.TotalPhysicalAvailableMemoryGB();
            // Truncation rounds down, and the clamp below keeps at least one instance even when
            // less than 6.2 GB is free.
            _numParallelAlignmentJobs = (int) (_availableMemoryGB/NumGBPerAlignmentInstance);
            if (_numParallelAlignmentJobs < 1)
                _numParallelAlignmentJobs = 1;            

            // Short reads replace the count with the larger per-instance budget; for 32 GB,
            // (int)(32/7) = 4, and bwa is also given the -e buffer option.
            if (alignmentParameters.MaxReadLength < 50)
            {
                _numParallelAlignmentJobs = (int) (_availableMemoryGB/NumGBPerShortReadAlignmentInstance);
                if (_numParallelAlignmentJobs < 1)
                    _numParallelAlignmentJobs = 1;
                _useShortReadBufferSize = true;
            }
        }

        public void Align()
        {
            OnLog("Using the un-piped version of the bwa mem wrapper.");
            List<BwaMemAlignmentSet> alignmentSets;
            Dictionary<string, PostAlignmentSet> postAlignmentSets;
            GetAlignmentSets(out alignmentSets, out postAlignmentSets);
            // Prevents starting more bwa instances than there are alignment jobs; with 5 possible
            // and 2 sets, 2 run, so each gets more threads in BuildJobQueues.
            _numParallelAlignmentJobs = Math.Min(alignmentSets.Count, _numParallelAlignmentJobs);
            OnLog(
                string.Format("Using {0} parallel bwa mem instance{1} ({2:0.0} GB available, {3} alignment job{4})", _numParallelAlignmentJobs, _numParallelAlignmentJobs > 1 ? "s" : "", _availableMemoryGB,
                              alignmentSets.Count, alignmentSets.Count > 1 ? "s" : ""));
            BuildJobQueues(alignmentSets, postAlignmentSets);

            if (_bwaReferenceConversionJobs.Count > 0)
            {
                var refConvertTimer = new Benchmark();
                // Reference indexing runs one job at a time and must finish before alignment,
                // since bwa mem reads the index it builds.
                Utilities.DoWorkParallelThreads(Config, Log, Error, _bwaReferenceConversionJobs, 1, true, true, true);
                OnLog(string.Format(">>>Total reference conversion time: {0}", refConvertTimer.GetElapsedTime()));
            }

            var alignmentTimer = new Benchmark();
            Utilities.DoWorkParallelThreads(Config, Log, Error, _bwaAlignmentJobs, _numParallelAlignmentJobs, true, true, true);
            OnLog(string.Format(">>>Total alignment time: {0}", alignmentTimer.GetElapsedTime()));

            var sortTimer = new Benchmark();
            // Sorting reuses the alignment parallelism because each sort command was given the
            // same per-process thread count.
            Utilities.DoWorkParallelThreads(Config, Log, Error, _sortBamJobs, _numParallelAlignmentJobs, true, true, true);
            OnLog(string.Format(">>>Total BAM sorting time: {0}", sortTimer.GetElapsedTime()));

            // Uncompressed BAMs are removed only after sorting, and CleanUncompressedBamFiles
            // checks that the sort target exists first.
            if (!_alignParameters.RetainTempFiles)
                CleanUncompressedBamFiles(alignmentSets, postAlignmentSets);

            var mergeTimer = new Benchmark();
            // Merge jobs exist only for groups with more than one sorted BAM; single-file groups
            // were sorted straight to their target.
            if (_mergeBamJobs.Count > 0)
            {
                Utilities.DoWorkParallelThreads(Config, Log, Error, _mergeBamJobs, _numProcessorCores, true, true, true);
                OnLog(string.Format(">>>Total BAM merging time: {0}", mergeTimer.GetElapsedTime()));
            }

            if (!_alignParameters.RetainTempFiles)
                CleanSortedBamFiles(postAlignmentSets);

            Benchmark duplicateRemovalTimer;
            // Duplicate jobs exist only for paired-end groups, and they read the merged BAM, so
            // they must follow merging; afterwards the merged input is removed.
            if (_flagDuplicates)
            {
                duplicateRemovalTimer = new Benchmark();
                Utilities.DoWorkParallelThreads(Config, Log, Error, _duplicateRemovalJobs, _numProcessorCores, true, true, true);
                OnLog(string.Format(">>>Total duplicate flagging time: {0}", duplicateRemovalTimer.GetElapsedTime()));
                if (!_alignParameters.RetainTempFiles)
                    CleanMergedBamFiles(postAlignmentSets);
            }

            var indexingTimer = new Benchmark();
            // Indexing reads FinalBamPath, which is complete only after sorting, merging or
            // duplicate flagging, whichever stage writes it.
            Utilities.DoWorkParallelThreads(Config, Log, Error, _indexingJobs, _numProcessorCores, true, true, true);
            OnLog(string.Format(">>>Total BAM indexing time: {0}", indexingTimer.GetElapsedTime()));

            if (_indelRealigner.HasRealignmentJobs)
                _indelRealigner.Realign(postAlignmentSets);
        }

        private void BuildJobQueues(List<BwaMemAlignmentSet> alignmentSets, Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            // Splits the cores evenly across parallel aligners, truncating; 16 cores over 5
            // instances gives 3 threads each.
            int numThreadsPerProcess = (int) ((double) _numProcessorCores/(double) _numParallelAlignmentJobs);
            var bwaCommandLine = new StringBuilder();

            // ensure that the fasta files are all indexed for the aligners used for short read or error correction alignment
            var referenceFilesToBeConverted = _fastaFilesToBeConverted.ToList();
            for (int i = 0; i < referenceFilesToBeConverted.Count; i++)
            {
                string referencePath = referenceFilesToBeConverted[i];
                var fasta = new FileInfo(referencePath);
                // Uses the "is" index algorithm for FASTA files under 10,000,000 bytes and "bwtsw"
                // for larger ones.
                var useIsAlgorithm = fasta.Length < 10000000;

                UnitOfWork job = new UnitOfWork
                {
                    ExecutablePath = _bwaExecutable,
                    LoggingFolder = _logFolder,
                    LoggingStub = string.Format("{0}.{1}", Path.GetFileName(referencePath), i),
                    CommandLine = string.Format("index -a {0} \"{1}\"", useIsAlgorithm ? "is" : "bwtsw", referencePath)
                };

                _bwaReferenceConversionJobs.Add(job);
            }

            // On a cluster a literal placeholder token is written into the commands instead of a
            // numeric thread count.
            string threadCount = Config.UseCluster ? "[NUM_PROCESSORS]" : numThreadsPerProcess.ToString(CultureInfo.InvariantCulture);
            foreach (BwaMemAlignmentSet alignmentSet in alignmentSets)
            {
                // The builder is shared across iterations and with the merge commands below, so it
                // is cleared before each use.
                bwaCommandLine.Length = 0;
                // Builds the read group with both ID and SM set to the sample name, fields
                // separated by ShellTab, and writes output to the uncompressed BAM path.
                bwaCommandLine.AppendFormat("mem -b -M -t {0} -R \"@RG{1}ID:{2}{1}PL:RALNEDEX{1}SM:{2}\" -f \"{3}\" ",
                                            threadCount, ShellTab, alignmentSet.SampleName, alignmentSet.UncompressedBamPath);
                if (_useShortReadBufferSize)
                    bwaCommandLine.AppendFormat("-e {0} ", ShortReadBufferSize);
                // GetAlignmentSets adds every set's reference path as a key here, so the lookup
                // finds an entry for each set it built.
                bwaCommandLine.AppendFormat("\"{0}\" \"{1}\"", indexedFastaPaths[alignmentSet.ReferencePath], alignmentSet.Mate1FastqPath);
                if (alignmentSet.IsPairedEnd)
                    bwaCommandLine.AppendFormat(CultureInfo.InvariantCulture, " \"{0}\"", alignmentSet.Mate2FastqPath);

                UnitOfWork bwaJob = new UnitOfWork
                {
                    ExecutablePath = _bwaExecutable,
                    LoggingFolder = _logFolder,
                    LoggingStub = Path.GetFileName(alignmentSet.UncompressedBamPath),
                    CommandLine = Utilities.MergeCommandLineOptions(bwaCommandLine.ToString(), _alignParameters.AdditionalBwaAlignOptions, false)
                };

                _bwaAlignmentJobs.Add(bwaJob);

                // set up the corresponding sortings
                PostAlignmentSet postAlignmentSet;
                // GetAlignmentSets creates an entry for every merged path it assigns, so a miss
                // means the two collections disagree.
                if (!postAlignmentSets.TryGetValue(alignmentSet.MergedBamPath, out postAlignmentSet))
                    throw new ApplicationException(string.Format("ERROR: Unable to find the merged BAM path ({0}) in the post alignment set map.", alignmentSet.MergedBamPath));

                string finalSortedPath = alignmentSet.SortedBamPath;
                // if we only have one sorted bam then just set this as the target
                // If paired and dedup rename to merged, otherwise final name
                if (postAlignmentSet.SortedBamPaths.Count == 1)
                {
                    // With a single input the sort writes directly where a merge would have: the
                    // merged path when MarkDuplicates will run next, otherwise the final BAM;
                    // MergeIsRequired tells cleanup which file to look for.
                    finalSortedPath = alignmentSet.IsPairedEnd && _flagDuplicates ? postAlignmentSet.MergedBamPath : postAlignmentSet.FinalBamPath;
                    alignmentSet.MergeIsRequired = false;
                }

                UnitOfWork sortJob = new UnitOfWork
                {
                    ExecutablePath = _samtoolsExecutable,
                    LoggingFolder = _logFolder,
                    LoggingStub = Path.GetFileName(finalSortedPath),
                    CommandLine = string.Format("sort -@ {0} \"{1}\" \"{2}\"", threadCount, alignmentSet.UncompressedBamPath, SequencingFiles.FileCommon.GetPathWithoutExtension(finalSortedPath))
                };

                _sortBamJobs.Add(sortJob);
            }

            // build the post alignment jobs
            foreach (KeyValuePair<string, PostAlignmentSet> postAlignmentSetPair in postAlignmentSets)
            {
                PostAlignmentSet postAlignmentSet = postAlignmentSetPair.Value;
                // Only paired-end groups go through MarkDuplicates; single-end groups are written
                // straight to FinalBamPath even when flagging is on.
                bool markDuplicatesAfterMerge = postAlignmentSet.IsPairedEnd && _flagDuplicates;

                if (postAlignmentSet.SortedBamPaths.Count > 1)
                {
                    // The merge writes to the merged path when duplicate flagging follows,
                    // otherwise straight to the final BAM.
                    var finalBamPath = markDuplicatesAfterMerge ? postAlignmentSet.MergedBamPath : postAlignmentSet.FinalBamPath;
                    bwaCommandLine.Length = 0;
                    bwaCommandLine.AppendFormat(CultureInfo.InvariantCulture, "merge -f \"{0}\"", finalBamPath);
                    foreach (var bamPath in postAlignmentSet.SortedBamPaths)
                        bwaCommandLine.AppendFormat(CultureInfo.InvariantCulture, " \"{0}\"", bamPath);
                    UnitOfWork mergeJob = new UnitOfWork
                    {
                        ExecutablePath = _samtoolsExecutable,
                        LoggingFolder = _logFolder,
                        LoggingStub = Path.GetFileName(postAlignmentSet.MergedBamPath),
                        CommandLine = bwaCommandLine.ToString()
                    };

                    _mergeBamJobs.Add(mergeJob);
                }

                if (markDuplicatesAfterMerge)
                {
                    UnitOfWork duplicateRemovalJob = new UnitOfWork
                    {
                        ExecutablePath = _markDuplicatesExecutable,
                        LoggingFolder = _logFolder,
                        LoggingStub = Path.GetFileName(postAlignmentSet.FinalBamPath),
                        CommandLine = string.Format("-i \"{0}\" -o \"{1}\"", postAlignmentSet.MergedBamPath, postAlignmentSet.FinalBamPath)
                    };

                    _duplicateRemovalJobs.Add(duplicateRemovalJob);
                }

                _indelRealigner.BuildIndelRealignmentJobs(postAlignmentSet);

                UnitOfWork indexJob = new UnitOfWork
                {
                    ExecutablePath = _samtoolsExecutable,
                    LoggingFolder = _logFolder,
                    LoggingStub = Path.GetFileName(postAlignmentSet.FinalBamPath + ".bai"),
                    CommandLine = string.Format("index \"{0}\"", postAlignmentSet.FinalBamPath)
                };
                _indexingJobs.Add(indexJob);
            }
        }

        /// <summary>
        /// Runs after duplicate flagging and deletes each group's merged BAM once a final BAM
        /// exists next to it.
        /// </summary>
        private void CleanMergedBamFiles(Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            foreach (KeyValuePair<string, PostAlignmentSet> postAlignmentSetPair in postAlignmentSets)
            {
                PostAlignmentSet postAlignmentSet = postAlignmentSetPair.Value;
                if (File.Exists(postAlignmentSet.FinalBamPath))
                {
                    var finalBam = new FileInfo(postAlignmentSet.FinalBamPath);
                    // don't do this if the final BAM has zero length (valid aligments, no reads) but has a BAM EOF marker
                    if (finalBam.Length != 25 && !String.IsNullOrEmpty(postAlignmentSet.MergedBamPath) && File.Exists(postAlignmentSet.MergedBamPath))
                        File.Delete(postAlignmentSet.MergedBamPath);
                }
            }
        }

        /// <summary>
        /// Deletes each uncompressed bwa output once the file its sort wrote exists; the target
        /// choice must match the one made in BuildJobQueues.
        /// </summary>
        private void CleanUncompressedBamFiles(List<BwaMemAlignmentSet> alignmentSets, Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            foreach (BwaMemAlignmentSet alignmentSet in alignmentSets)
            {
                string targetFile = alignmentSet.SortedBamPath;
                // When no merge was needed the sort wrote to the merged or final path instead of
                // SortedBamPath, using the same paired-and-flagging rule as BuildJobQueues.
                if (!alignmentSet.MergeIsRequired)
                {
                    PostAlignmentSet postAlignmentSet;
                    if (!postAlignmentSets.TryGetValue(alignmentSet.MergedBamPath, out postAlignmentSet))
                        throw new ApplicationException(string.Format("ERROR: Unable to find the merged BAM path ({0}) in the post alignment set map.", alignmentSet.MergedBamPath));

                    var markDuplicatesAfterMerge = postAlignmentSet.IsPairedEnd && _flagDuplicates;
                    targetFile = markDuplicatesAfterMerge ? postAlignmentSet.MergedBamPath : postAlignmentSet.FinalBamPath;
                }

                if (!String.IsNullOrEmpty(targetFile) && File.Exists(targetFile) && File.Exists(alignmentSet.UncompressedBamPath))
                    File.Delete(alignmentSet.UncompressedBamPath);
            }
        }

        private void GetAlignmentSets(out List<BwaMemAlignmentSet> alignmentSets, out Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            alignmentSets = new List<BwaMemAlignmentSet>();
            postAlignmentSets = new Dictionary<string, PostAlignmentSet>();
            var mergedSortedBamPaths = new Dictionary<string, List<string>>();
            var mergedBamReferenceMap = new Dictionary<string, string>();
            var pairedMergedBamPaths = new Dictionary<string, bool>();
            // Every file in the folder is examined; Directory.GetFiles gives no guaranteed order,
            // so the order of sorted paths within a group follows the listing.
            foreach (string fastqPath in Directory.GetFiles(_alignParameters.BaseCallsFolder))
            {
                var filename = Path.GetFileName(fastqPath);
                if (filename == null)
                    continue;

                // only set up for alignment if the file is for a supported sample and is R1 (or unpaired)
                Match R1Match = _fastqR1Regex.Match(filename);
                if (!R1Match.Success)
                    continue;

                var alignmentSet = new BwaMemAlignmentSet {Mate1FastqPath = fastqPath};

                // try to find the second read
                string mate2FastqFilename = filename.Replace("_R1_", "_R2_");
                string mate2FastqPath = Path.Combine(_alignParameters.BaseCallsFolder, mate2FastqFilename);

                if (File.Exists(mate2FastqPath))
                {
                    alignmentSet.IsPairedEnd = true;
                    alignmentSet.Mate2FastqPath = mate2FastqPath;
                }

                int sampleIndex;
                try
                {
                    // Any parse failure is rethrown with the offending text so bad file names stop
                    // the run.
                    sampleIndex = int.Parse(R1Match.Groups[2].Value);
                }
                catch
                {
                    throw new Exception(string.Format("ERROR: Unable to convert the sample index to a number ({0})", R1Match.Groups[2].Value));
                }
                // The sample name is looked up before the index-0 skip, so index 0 must still be a
                // valid position in SampleNames.
                alignmentSet.SampleName = _alignParameters.SampleNames[sampleIndex];

                // skip unaligned fastq files
                if (sampleIndex == 0)
                    continue;

                alignmentSet.ReferencePath = _alignParameters.SampleWholeGenomeReferencePaths[sampleIndex];
                // Each reference is registered before the empty-path check below, so an empty path
                // is added as a key before the exception is thrown.
                indexedFastaPaths[alignmentSet.ReferencePath] = alignmentSet.ReferencePath;
                if (string.IsNullOrEmpty(alignmentSet.ReferencePath))
                    throw new Exception(
                        string.Format("ERROR: Encountered an empty reference path when creating an alignment set for {0}", alignmentSet.Mate1FastqPath));

                // remove .gz and add .bam - temporary unsorted bam files go in output folder
                string finalName = Path.GetFileName(alignmentSet.Mate1FastqPath) ?? String.Empty;
                var tempPath = Path.Combine(_alignParameters.OutputFolder, finalName);
                // Files whose matches give the same two groups share one merged BAM; groups
                // "Sample" and "2" give "<OutputFolder>/Sample_S2.merged.bam".
                var mergedPath = Path.Combine(_alignParameters.OutputFolder, string.Format("{0}_S{1}", R1Match.Groups[1].Value, R1Match.Groups[2].Value));
                alignmentSet.UncompressedBamPath = tempPath.Replace(".fastq.gz", ".uncompressed.bam");
                alignmentSet.SortedBamPath = tempPath.Replace(".fastq.gz", ".sorted.bam");
                alignmentSet.MergedBamPath = string.Format("{0}.merged.bam", mergedPath);

                string existingReference;
                // All files feeding one merged BAM must align to the same reference, otherwise the
                // run stops.
                if (mergedBamReferenceMap.TryGetValue(alignmentSet.MergedBamPath, out existingReference))
                {
                    if (alignmentSet.ReferencePath != existingReference)
                        throw new Exception(string.Format("ERROR: Discovered multiple genome reference paths for final BAM file {0}", alignmentSet.MergedBamPath));
                }
                else
                {
                    mergedBamReferenceMap[alignmentSet.MergedBamPath] = alignmentSet.ReferencePath;
                }

                List<string> sortedBamPaths;
                if (mergedSortedBamPaths.TryGetValue(alignmentSet.MergedBamPath, out sortedBamPaths))
                {
                    sortedBamPaths.Add(alignmentSet.SortedBamPath);
                }
                else
                {
                    sortedBamPaths = new List<string> {alignmentSet.SortedBamPath};
                    mergedSortedBamPaths[alignmentSet.MergedBamPath] = sortedBamPaths;
                    // The paired-end flag of a group comes from its first file; later files in the
                    // group do not change it.
                    pairedMergedBamPaths[alignmentSet.MergedBamPath] = alignmentSet.IsPairedEnd;
                }

                alignmentSets.Add(alignmentSet);
            }

            // VALIDATE COMMON REFERENCES
            CheckReferenceIndexes();

            // once we have all of our alignment sets assigned we need to build the flat list of sorted paths
            // for the post alignment set keyed by the final merged path (.merged.bam).
            foreach (var mergedSortedBamPath in mergedSortedBamPaths)
            {
                // The final name drops ".merged" from the group key, so "Sample_S2.merged.bam"
                // becomes "Sample_S2.bam".
                var postAlignmentSet = new PostAlignmentSet
                {
                    SortedBamPaths = mergedSortedBamPath.Value,
                    MergedBamPath = mergedSortedBamPath.Key,
                    FinalBamPath = mergedSortedBamPath.Key.Replace(".merged.bam", ".bam"),
                    IsPairedEnd = pairedMergedBamPaths[mergedSortedBamPath.Key],
                };
                string existingReference;
                // Both maps receive each merged path in the same loop iteration, so this lookup
                // succeeds for every group built above.
                if (!mergedBamReferenceMap.TryGetValue(postAlignmentSet.MergedBamPath, out existingReference))
                    throw new Exception(string.Format("ERROR: Unable to identify a genomic reference path for merged BAM file {0}", postAlignmentSet.FinalBamPath));
                postAlignmentSet.ReferencePath = existingReference;

                postAlignmentSets[mergedSortedBamPath.Key] = postAlignmentSet;
            }
        }
    }

    /// <summary>
    /// Describes one R1 FASTQ, its optional R2 mate, and the per-file and group output paths
    /// derived for it in GetAlignmentSets.
    /// </summary>
    public class BwaMemAlignmentSet
    {
        public bool IsPairedEnd;
        public string Mate1FastqPath;
        public string Mate2FastqPath;
        public string MergedBamPath;
        public string ReferencePath;
        public string SampleName;
        public string SortedBamPath;
        public string UncompressedBamPath;

        /// <summary>
        /// Starts true and is set false by BuildJobQueues when its group has a single sorted BAM;
        /// CleanUncompressedBamFiles reads it to find the sort output.
        /// </summary>
        public bool MergeIsRequired = true;
    }
}
