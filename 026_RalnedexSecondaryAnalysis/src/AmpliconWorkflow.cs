/*
 * Runs the amplicon alignment stage for a sample sheet. It finds R1 FASTQ files and their R2 mates
 * in the base-calls folder, groups them by sample, and starts one external AlignAmplicons process
 * per FASTQ set, passing its arguments as a protobuf-serialized file. The per-lane uncompressed
 * BAMs are then joined into one BAM per sample with samtools cat, or renamed when a sample has
 * only one part, and are then sorted and indexed with samtools. Hit counts returned by each
 * aligner are summed per sample and can be written as one tab-separated table per manifest. The
 * constructor fills the sample lookups and the manifest reference indices that Align and its
 * helpers read.
 */
namespace Ralnedex.SecondaryAnalysis
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Ralnedex.Common;
    using Isis.Shared;
    using ProtoBuf;
    using SequencingFiles;

    /// <summary>
    /// The samtools job lists are filled inside Align and are never cleared, so a second Align call
    /// on the same instance appends every job again alongside the first set.
    /// </summary>
    public class AmpliconWorkflow
    {
        /// <summary>
        /// A sorted BAM of this many bytes or fewer is treated as holding no data, so
        /// CleanUnsortedBamFiles keeps its unsorted input.
        /// </summary>
        private const int EmptyGzipFileSize = 25;
        public const int NumPaddingBases = 50;
        private readonly List<UnitOfWork> _concatenateBamJobs;
        private readonly IsisConfiguration _config;
        private readonly ErrorHandler _error;
        /// <summary>
        /// Matches names of the form
        /// &lt;name&gt;_S&lt;sample&gt;_L&lt;lane&gt;_R1_&lt;digits&gt;.fastq.gz, ignoring case;
        /// group 1 is the name and group 2 is the sample number.
        /// </summary>
        private readonly Regex _fastqR1Regex;
        private readonly List<UnitOfWork> _indexingJobs;
        private readonly AnalysisInfo _info;
        private readonly ErrorHandler _log;
        private readonly string _logFolder;
        private readonly FastProbeLookup _lookup;
        private readonly AmpliconManifest[] _manifests;
        /// <summary>
        /// Indexed by sample number: sample-sheet sample i uses element i + 1, which is how
        /// LaunchMultiprocessAmpliconAlignerTasks reads it.
        /// </summary>
        private readonly AmpliconManifest[] _manifestsBySample;
        /// <summary>
        /// Caps both the number of concurrent processes and the thread count given to samtools
        /// sort.
        /// </summary>
        private readonly int _numProcessorCores;
        private readonly int _numSamples;
        private readonly string _outputFolder;
        private readonly string _readsFolder;
        private readonly bool _retainTempFiles;
        private readonly List<string> _sampleIDs;
        /// <summary>
        /// Maps a zero-based sample-sheet index to a zero-based index into GenomeInfo.
        /// </summary>
        private readonly Dictionary<int, int> _sampleIndexToGenomeIndex;
        private readonly List<string> _sampleNames;
        private readonly string _samtoolsExecutable;
        private readonly SampleSheet _sheet;
        private readonly List<UnitOfWork> _sortBamJobs;
        /// <summary>
        /// One hit-count table per sample-sheet index, summed across lanes after alignment.
        /// </summary>
        private readonly Dictionary<TranscriptTuple, uint>[] _targetHitsPerSample;
        private readonly bool _isCFTRScreen;
        public bool ForbidAnchoringWithSoftClip { get; set; }
        public int TruSeqAmpliconAlignerMaxIndelSize;
        private List<string> _temporaryFiles;
        public bool StitchReads;
        public bool SoftClipUnalignedEndBases = true;
        public bool SoftClipUnalignedStartBases = true;

        public AmpliconWorkflow(
            SampleSheet sheet,
            AnalysisInfo analysisInfo,
            AmpliconManifest[] manifests,
            AmpliconManifest[] manifestsBySample,
            IsisConfiguration config,
            bool isCFTRScreen,
            ErrorHandler log,
            ErrorHandler error,
            int maximumThreadCount)
        {
            _sheet = sheet;
            _info = analysisInfo;
            _manifests = manifests;
            _manifestsBySample = manifestsBySample;
            _config = config;
            _isCFTRScreen = isCFTRScreen;
            _error = error;
            _log = log;
            _retainTempFiles = _config.RetainTempFiles;
            _readsFolder = analysisInfo.BaseCallsFolder;
            _outputFolder = analysisInfo.AlignmentFolder;
            _temporaryFiles = new List<string>();

            _logFolder = IsisFilePaths.GetLoggingFolder(_outputFolder);
            if (!Directory.Exists(_logFolder))
                Directory.CreateDirectory(_logFolder);

            var assemblyFolder = Utilities.GetAssemblyFolder(typeof(BwaMemWrapper));
            _samtoolsExecutable = Utilities.GetExecutablePath("samtools");
            _fastqR1Regex = new System.Text.RegularExpressions.Regex(@"^([^_]+)_S([^_]+)_L([^_]+)_R1_(\d+).fastq.gz$",
                RegexOptions.Compiled | RegexOptions.IgnoreCase);
            _concatenateBamJobs = new List<UnitOfWork>();
            _sortBamJobs = new List<UnitOfWork>();
            _indexingJobs = new List<UnitOfWork>();
            _numProcessorCores = Environment.ProcessorCount;
            // A maximumThreadCount of zero or less leaves all logical processors in use; for
            // example, 8 on a 16-core machine gives 8.
            if ((maximumThreadCount > 0))
                _numProcessorCores = Math.Min(maximumThreadCount, _numProcessorCores);

            _lookup = new FastProbeLookup(manifests);

            _sampleIndexToGenomeIndex = new Dictionary<int, int>();
            _sampleIDs = new List<string>();
            _sampleNames = new List<string>();
            _numSamples = sheet.Samples.Count;
            for (int i = 0; i < _numSamples; i++)
            {
                SampleSheet.Sample sample = sheet.Samples[i];
                // GenomeNumber is one-based in the sample sheet, so genome 1 becomes index 0.
                _sampleIndexToGenomeIndex[i] = sample.GenomeNumber - 1;
                _sampleIDs.Add(sample.SampleID);
                _sampleNames.Add(sample.Name);
            }

            // Stores the hit counts for sample targets. These are written out to TargetHitsPerSample if requested.
            _targetHitsPerSample = new Dictionary<TranscriptTuple, uint>[_numSamples];
            for (int i = 0; i < _numSamples; i++)
            {
                _targetHitsPerSample[i] = new Dictionary<TranscriptTuple, uint>();
            }

            // This must run after _sampleIndexToGenomeIndex is filled, because it picks each
            // manifest's genome through that map.
            AddReferenceIndices();
        }

        private void AddReferenceIndices()
        {
            // Each AmpliconManifest has a list of ProbeSetTargets which have targets per manifest
            // and are mapped to chromosomes using string Chromosome names. To speed up the processing
            // while aligning (AlignAmpliconsRunner/Worker) we need to compute a ReferenceIndex for
            // the Chromosome strings.
            // 
            // To make this Worker code be quick we want to add the data to the manifests before
            // we create Workers and send them to Process.Start.
            // Reference indexing will be unique for each SampleID
            var refIndices = new Dictionary<string, int>[_info.GenomeInfo.Count]; // one per genome
            for (int j = 0; j < _info.GenomeInfo.Count; j++) // get lookup per genome
            {
                refIndices[j] = new Dictionary<string, int>(); // new dictionary per genome
                int count = 0; // reference index per sequence
                foreach (GenomeMetadata.SequenceMetadata seq in _info.GenomeInfo[j].Sequences)
                {
                    // The index is the sequence's position in the genome's sequence list; for
                    // example, the third sequence gets 2.
                    refIndices[j][seq.Name] = count++;
                }
            }

            for (int i = 1; i < _manifestsBySample.Length; i++)   // first element is null to allow access by indexing byGenome
            {
                ProbeSetTarget[] targetsForManifest = _manifestsBySample[i].Targets;                
                int genomeIdx = _sampleIndexToGenomeIndex[i-1]; // _manifestsBySample[0] is null, so adjust by -1
                Dictionary<string, int> refIndex = refIndices[genomeIdx];
                foreach (ProbeSetTarget t in targetsForManifest)
                {
                    // A target whose chromosome is not a sequence of the sample's genome makes the
                    // dictionary indexer throw KeyNotFoundException, which aborts construction.
                    t.ReferenceIndex = refIndex[t.Chromosome];
                }
            }
        }

        /// <summary>
        /// The order of steps matters. Jobs are built before alignment because every BAM path
        /// follows from the FASTQ names alone. Concatenation must finish before the partial BAMs
        /// are removed, and sorting must finish before the unsorted files are removed and indexing
        /// runs. storeTargetHits is passed to each aligner and, when true, also writes the
        /// per-manifest hit tables at the end.
        /// </summary>
        public void Align(bool storeTargetHits)
        {
            List<AmpliconAlignmentSet> alignmentSets;
            List<AmpliconPostAlignmentSet> postAlignmentSets;
            GetAlignmentSets(out alignmentSets, out postAlignmentSets);
            BuildJobQueues(postAlignmentSets);

            // launch Amplicon Aligners
            Benchmark alignerTime = new Benchmark();
            LaunchMultiprocessAmpliconAlignerTasks(alignmentSets, storeTargetHits);
            OnLog(string.Format(">>>Total alignment time: {0}", alignerTime.GetElapsedTime()));

            // concatenate BAM files
            if (_concatenateBamJobs.Count > 0)
            {
                Benchmark concatenationTime = new Benchmark();
                // Concatenations run in parallel, up to _numProcessorCores at once.
                Utilities.DoWorkParallelThreads(_config, _log, _error, _concatenateBamJobs, _numProcessorCores, true, true, true);
                OnLog(string.Format(">>>Total BAM concatenation time: {0}", concatenationTime.GetElapsedTime()));
            }

            // IF there is only one BAM file, we just need to rename it to remove the "uncompressed" part of the file name.
            foreach (var postAlignmentSet in postAlignmentSets)
            {
                if (postAlignmentSet.UncompressedBamPaths.Count == 1)
                {
                    // MUST wait for BAM file to be unlocked before moving it.
                    Utilities.WaitForFileUnlock(postAlignmentSet.UncompressedBamPaths[0], _error);

                    // File.Move throws when the destination exists, so a leftover concatenated
                    // file is removed first.
                    if (File.Exists(postAlignmentSet.ConcatenatedUncompressedBamPath))
                        File.Delete(postAlignmentSet.ConcatenatedUncompressedBamPath);
                    File.Move(postAlignmentSet.UncompressedBamPaths[0], postAlignmentSet.ConcatenatedUncompressedBamPath);
                }
            }
            
            if (_retainTempFiles == false)
                CleanUncompressedBamFiles(alignmentSets);

            // sort concatenated BAM file
            {
                
                Benchmark sortSamtoolsTime = new Benchmark();
                // Sorting runs one job at a time because each samtools sort already uses
                // _numProcessorCores threads through -@.
                Utilities.DoWorkParallelThreads(_config, _log, _error, _sortBamJobs, 1, true, true, true);
                OnLog(string.Format(">>>Total BAM sorting time: {0}", sortSamtoolsTime.GetElapsedTime()));

                if (_retainTempFiles == false)
                    CleanUnsortedBamFiles(postAlignmentSets);

                // index sorted BAM files
                {
                                        
                    Benchmark indexingTime = new Benchmark();
                    // Indexing reads the sorted BAMs, so it follows sorting; the index jobs
                    // themselves run in parallel.
                    Utilities.DoWorkParallelThreads(_config, _log, _error, _indexingJobs, _numProcessorCores, true, true, true);
                    OnLog(string.Format(">>>Total BAM indexing time: {0}", indexingTime.GetElapsedTime()));
                    if (storeTargetHits)
                        WriteTargetedRnaSeqFiles();
                }
            }
        }

        // Sets up the bin/samtools concat format for inserting sorted pieces.
        // bin/samtools cat -o <out.bam> <in1.bam> <in2.bam> ... <inN.bam>

        // Sets up the bin/samtools sort format for making a single BAM file into one that is mapping sorted.
        // bin/samtools sort -@ <num_threads> <in.bam> <out.prefix>
        // bin/samtools index out.prefix.bam

        private void BuildJobQueues(List<AmpliconPostAlignmentSet> postAlignmentSets)
        {
            // Each post-alignment set gets one sort job and one index job. Only sets with more
            // than one partial BAM get a cat job, because Align renames a lone partial instead.
            var cmdLine = new StringBuilder();
            foreach (var postAlignmentSet in postAlignmentSets)
            {
                // concatenate job (just a file copy if there is only one BAM file)
                if (postAlignmentSet.UncompressedBamPaths.Count > 1)
                {
                    // Resets the shared builder so that the command of an earlier set does not
                    // carry over.
                    cmdLine.Length = 0;
                    // For partials Foo_S3_L001_R1_001.uncompressed.bam and
                    // Foo_S3_L002_R1_001.uncompressed.bam, this builds cat -o with the quoted
                    // Foo_S3.uncompressed.bam path, followed by both quoted partial paths in the
                    // order they were grouped.
                    cmdLine.AppendFormat("cat -o \"{0}\"", postAlignmentSet.ConcatenatedUncompressedBamPath);
                    foreach (string inputBamPath in postAlignmentSet.UncompressedBamPaths)
                    {
                        cmdLine.AppendFormat(" \"{0}\"", inputBamPath);
                    }
                    var concatenateBamsJob = new UnitOfWork
                    {
                        ExecutablePath = _samtoolsExecutable,
                        LoggingFolder = _logFolder,
                        LoggingStub = Path.GetFileName(postAlignmentSet.ConcatenatedUncompressedBamPath),
                        CommandLine = cmdLine.ToString()
                    };
                    _concatenateBamJobs.Add(concatenateBamsJob);
                }
                // sort job
                string sortedBamPath = postAlignmentSet.SortedBamPath;
                // samtools sort writes the sorted BAM named by -o; the path without its extension
                // is the prefix of its temporary files (-T).
                string sortPrefix = FileCommon.GetPathWithoutExtension(sortedBamPath);
                var sortJob = new UnitOfWork
                {
                    ExecutablePath = _samtoolsExecutable,
                    LoggingFolder = _logFolder,
                    LoggingStub = Path.GetFileName(sortedBamPath),
                    CommandLine = string.Format("sort -@ {0} -T \"{2}\" -o \"{3}\" \"{1}\"", _numProcessorCores, postAlignmentSet.ConcatenatedUncompressedBamPath, sortPrefix, sortedBamPath)
                };
                _sortBamJobs.Add(sortJob);

                // index job
                var indexJob = new UnitOfWork
                {
                    ExecutablePath = _samtoolsExecutable,
                    LoggingFolder = _logFolder,
                    LoggingStub = Path.GetFileName(postAlignmentSet.SortedBamPath + ".bai"),
                    CommandLine = string.Format("index \"{0}\"", postAlignmentSet.SortedBamPath)
                };
                _indexingJobs.Add(indexJob);
            }
        }
        /// <summary>
        /// Deletes each per-FASTQ uncompressed BAM only once the per-sample uncompressed BAM
        /// exists. In the single-partial case, the partial was already moved to that path, so its
        /// old path no longer exists and nothing is deleted.
        /// </summary>
        private void CleanUncompressedBamFiles(List<AmpliconAlignmentSet> alignmentSets)
        {
            foreach (AmpliconAlignmentSet alignmentSet in alignmentSets)
            {
                if (!String.IsNullOrEmpty(alignmentSet.ConcatenatedUncompressedBamPath))
                {
                    if (File.Exists(alignmentSet.ConcatenatedUncompressedBamPath) && File.Exists(alignmentSet.UncompressedBamPath))
                    {
                        File.Delete(alignmentSet.UncompressedBamPath);
                    }
                }
            }
        }

        private void CleanUnsortedBamFiles(List<AmpliconPostAlignmentSet> postAlignmentSets)
        {
            foreach (AmpliconPostAlignmentSet postAlignmentSet in postAlignmentSets)
            {
                if (!String.IsNullOrEmpty(postAlignmentSet.SortedBamPath))
                {
                    if (File.Exists(postAlignmentSet.SortedBamPath))
                    {
                        var fi = new FileInfo(postAlignmentSet.SortedBamPath);
                        // Only a sorted BAM larger than EmptyGzipFileSize counts as a finished
                        // sort; otherwise the unsorted input is kept.
                        if (fi.Length > EmptyGzipFileSize)
                        {
                            // file exsists and has data.  must should clean up the unsorted version
                            if (File.Exists(postAlignmentSet.ConcatenatedUncompressedBamPath))
                                File.Delete(postAlignmentSet.ConcatenatedUncompressedBamPath);
                        }
                    }
                }
            }
        }


        #region fastq/bam filename parser

        /// <summary>
        /// Scans the reads folder and builds one AmpliconAlignmentSet for each R1 FASTQ with a
        /// non-zero sample number. It also builds one AmpliconPostAlignmentSet per output BAM,
        /// grouping every lane and part that shares a sample name and number.
        /// </summary>
        private void GetAlignmentSets(out List<AmpliconAlignmentSet> alignmentSets, out List<AmpliconPostAlignmentSet> postAlignmentSets)
        {
            alignmentSets = new List<AmpliconAlignmentSet>();
            postAlignmentSets = new List<AmpliconPostAlignmentSet>();

            Dictionary<string, List<string>> uncompressedPartialBamFiles = new Dictionary<string, List<string>>();

            string[] readsFiles = Directory.GetFiles(_readsFolder);
            // Sorting the listing fixes the order in which a sample's parts are added, and
            // therefore the order in which samtools cat joins them.
            Array.Sort(readsFiles);
            foreach (var fastqFilePath in readsFiles)
            {
                string filename = Path.GetFileName(fastqFilePath);
                Match m = _fastqR1Regex.Match(filename);
                if (m.Success)
                {
                    var req = new AmpliconAlignmentSet
                    {
                        Mate1FastqPath = fastqFilePath
                    };

                    // look for mate pair
                    string mate2Filename = filename.Replace("_R1_", "_R2_");
                    string mate2Path = Path.Combine(_readsFolder, mate2Filename);
                    if (File.Exists(mate2Path))
                    {
                        req.IsPairedEnd = true;
                        req.Mate2FastqPath = mate2Path;
                    }

                    int sampleNumber = 0;
                    try
                    {
                        // A sample field that is not an integer, such as 3a, is reported through
                        // the exception below instead of a FormatException.
                        sampleNumber = int.Parse(m.Groups[2].Value);
                    }
                    catch
                    {
                        throw new Exception(string.Format("ERROR: Unable to convert the sample index to a number ({0})", m.Groups[2].Value));
                    }

                    // Files with sample number 0 get no alignment set. Sample n maps to
                    // sample-sheet index n - 1, and a number beyond the sheet makes the _sampleIDs
                    // lookup throw.
                    if (sampleNumber != 0)
                    {
                        req.SampleIndex = sampleNumber - 1;
                        req.SampleID = _sampleIDs[req.SampleIndex];
                        req.GenomeIndex = _sampleIndexToGenomeIndex[req.SampleIndex];
                        req.SamHeader = CreateSamHeader(_info.GenomeInfo[req.GenomeIndex].Sequences, req.SampleID, true, false);

                        string uncompressedBamFile = Path.Combine(_outputFolder, Path.GetFileName(req.Mate1FastqPath));
                        // For Foo_S3_L001_R1_001.fastq.gz, the partial BAM is
                        // Foo_S3_L001_R1_001.uncompressed.bam, the final BAM is Foo_S3.bam and the
                        // concatenated one is Foo_S3.uncompressed.bam, all in the alignment
                        // folder.
                        string uncompressedPartialBamFile = Path.Combine(_outputFolder, string.Format("{0}_S{1}", m.Groups[1].Value, m.Groups[2].Value));
                        string uncompressedFinalBamFile = string.Format("{0}.bam", uncompressedPartialBamFile);

                        req.UncompressedBamPath = uncompressedBamFile.Replace(".fastq.gz", ".uncompressed.bam");
                        req.ConcatenatedUncompressedBamPath = uncompressedFinalBamFile.Replace(".bam", ".uncompressed.bam");

                        // dictionary lookup for each final bam path, values are the partial alignment set bam paths
                        List<string> uncompressedPartialBamList;
                        // The dictionary is keyed by final BAM path, so every lane of Foo_S3 lands
                        // in one list.
                        if (uncompressedPartialBamFiles.TryGetValue(uncompressedFinalBamFile, out uncompressedPartialBamList))
                        {
                            uncompressedPartialBamList.Add(req.UncompressedBamPath);
                        }
                        else
                        {
                            uncompressedPartialBamList = new List<string>() { req.UncompressedBamPath };
                            uncompressedPartialBamFiles[uncompressedFinalBamFile] = uncompressedPartialBamList;
                        }

                        alignmentSets.Add(req);
                    }
                }
            }

            // Each group becomes one post-alignment set whose sorted BAM is the group's final
            // path.
            foreach (KeyValuePair<string, List<string>> pair in uncompressedPartialBamFiles)
            {
                AmpliconPostAlignmentSet postAlignmentSet = new AmpliconPostAlignmentSet
                {
                    UncompressedBamPaths = pair.Value,
                    SortedBamPath = pair.Key,
                    ConcatenatedUncompressedBamPath = pair.Key.Replace(".bam", ".uncompressed.bam")
                };
                postAlignmentSets.Add(postAlignmentSet);
            }
        }

        public static string CreateSamHeader(List<GenomeMetadata.SequenceMetadata> refIndex, string sampleID, bool isSorted, bool isSortedFileEmpty)
        {
            var builder = new StringBuilder();
            string version = "2.5.43.3";
            builder.AppendFormat("@HD\tVN:1.4\tSO:{0}\n", isSorted ? "coordinate" : "unsorted");
            builder.Append("@PG\tID:Isis\tPN:Isis\t");
            builder.Append("VN:" + version + "\n");
            foreach (GenomeMetadata.SequenceMetadata seq in refIndex)
            {
                builder.AppendFormat("@SQ\tSN:{0}\tLN:{1}", seq.Name, seq.Length, seq.Checksum);
                if (!string.IsNullOrEmpty(seq.Checksum))
                    builder.AppendFormat("\tM5:{0}", seq.Checksum);
                if (!string.IsNullOrEmpty(seq.Build))
                    builder.AppendFormat("\tAS:{0}", seq.Build);
                if (!string.IsNullOrEmpty(seq.Species))
                    builder.AppendFormat("\tSP:{0}", seq.Species);
                builder.Append("\n");
            }
            if (!isSortedFileEmpty) { builder.AppendFormat("@RG\tID:{0}\tPL:RALNEDEX\tSM:{1}\n", sampleID, sampleID); }
            return builder.ToString();
        }
        #endregion

        /// <summary>
        /// Starts one AlignAmplicons process per alignment set, each told to use threadsPerMessage
        /// threads, and runs numProcs / threadsPerMessage of them at once. With 16 cores and 2
        /// sets, each gets 8 threads and 2 run at a time. With 16 cores and 8 sets, 2 is raised to
        /// 4, so 4 run at a time. With 2 cores, each gets min(4, 2) = 2 threads and 1 runs at a
        /// time.
        /// </summary>
        private void LaunchMultiprocessAmpliconAlignerTasks(List<AmpliconAlignmentSet> alignmentSets, bool storeTargetHits)
        {
            int numProcs = _numProcessorCores;
            int threadsPerMessage = numProcs / alignmentSets.Count;
            if (threadsPerMessage <= 4) { threadsPerMessage = Math.Min(4, numProcs); }


            var workUnits = new List<UnitOfWork>();
            var tempFilesTmp = new List<string>();
            string executable = Utilities.GetExecutablePath("AlignAmplicons.exe");
            List<string> outputPaths = new List<string>();
            for (int alignmentSetIdx = 0; alignmentSetIdx < alignmentSets.Count; alignmentSetIdx++)
            {
                AmpliconAlignmentSet alignmentSet = alignmentSets[alignmentSetIdx];
                var arguments = new AlignAmpliconsArguments
                {
                    AlignmentSet = alignmentSet,
                    AmpliconAlignerMaxDistance = _config.AmpliconAlignerMaxDistance,
                    AmpliconAlignerMaxShortReadDistance = _config.AmpliconAlignerMaxShortReadDistance,
                    ForbidAnchoringWithSoftClip = this.ForbidAnchoringWithSoftClip,
                    IsCFTRScreen = _isCFTRScreen,
                    Manifest = _manifestsBySample[alignmentSet.SampleIndex + 1],
                    Sequences = _info.GenomeInfo[alignmentSet.GenomeIndex].Sequences,
                    SoftClipUnalignedEndBases = this.SoftClipUnalignedEndBases,
                    SoftClipUnalignedStartBases = this.SoftClipUnalignedStartBases,
                    StitchReads = this.StitchReads,
                    StoreTargetHits = storeTargetHits,
                    TruSeqAmpliconAlignerMaxIndelSize = this.TruSeqAmpliconAlignerMaxIndelSize
                };

                string argsFile = Path.Combine(_outputFolder, string.Format("AlignAmpliconsArgs.{0}.dat", alignmentSetIdx));
                string outputFile = Path.Combine(_outputFolder, string.Format("AlignAmpliconsOut.{0}.dat", alignmentSetIdx));

                // Deleting an earlier output means a process that writes nothing leaves no file,
                // and its set is skipped when hits are read below.
                if (File.Exists(outputFile)) { File.Delete(outputFile); }

                // serialize args for AlignAmplicons.exe
                using (var file = new FileStream(argsFile, FileMode.Create))
                {
                    // Arguments reach the child process as a protobuf file named by set index, and
                    // the same index names its output file.
                    Serializer.Serialize(file, arguments);
                }

                // construct work unit
                {
                    var unit = new UnitOfWork
                    {
                        ExecutablePath = executable,
                        CommandLine = string.Format(" \"{0}\" \"{1}\" {2}", argsFile, outputFile, threadsPerMessage),
                        LoggingStub = string.Format("AlignAmplicons{0}", alignmentSetIdx),
                        LoggingFolder = _logFolder
                    };

                    // for UNIX systems, we need to prepend the the executable path with path to mono
                    // -- AFTER the CommandLine is set.
                    if (Utilities.IsThisMono())
                    {
                        // Under Mono, mono becomes the program and the aligner path becomes its
                        // first argument.
                        unit.CommandLine = unit.ExecutablePath + " " + unit.CommandLine;
                        unit.ExecutablePath = Utilities.GetMonoPath();
                    }

                    // add unit to work units..
                    workUnits.Add(unit);
                    // save output path for later deserialization
                    outputPaths.Add(outputFile);
                    // add args/output paths to temp files
                    tempFilesTmp.Add(argsFile);
                    tempFilesTmp.Add(outputFile);
                }
            }

            // Here we spawn NUM_PROCS / threadsPerMessage jobs.
            Utilities.DoWorkParallelThreads(_config, _log, _error, workUnits, numProcs / threadsPerMessage, true, true, true);

            // deserialize the aligner target hits per sample.
            for (int i = 0; i < alignmentSets.Count; i++)
            {
                // Sets with no output file add no hits.
                if (!File.Exists(outputPaths[i])) { continue; }
                using (FileStream stream = new FileStream(outputPaths[i], FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The deserialized counts are added to the sample's dictionary, so lanes of
                    // one sample are summed.
                    var laneHits = Serializer.Deserialize<Dictionary<TranscriptTuple, UInt32>>(stream);
                    var sampleHits = _targetHitsPerSample[alignmentSets[i].SampleIndex];
                    foreach (var pair in laneHits)
                    {
                        uint existing;
                        // TryGetValue leaves existing at 0 for a new key, so 120 hits from L001
                        // and 80 from L002 give 200.
                        sampleHits.TryGetValue(pair.Key, out existing);
                        sampleHits[pair.Key] = existing + pair.Value;
                    }
                }
            }


            // delete files from Temporary directory
            if (!_config.RetainTempFiles)
            { Utilities.SafeDelete(tempFilesTmp) ; }
        }

        #region error/log handling

        /// <summary>
        /// The error and log handlers may be null; messages are then dropped.
        /// </summary>
        private void OnError(string message)
        {
            if (_error != null)
                _error(message);
        }

        private void OnLog(string message)
        {
            if (_log != null)
                _log(message);
        }

        #endregion


        /// <summary>
        /// Writes TargetHitsPerSample_M&lt;n&gt;.tsv for each manifest, with n counting from 1. A
        /// sample belongs to a manifest when the file-name part of its ManifestFileName equals
        /// manifest.Name. The first header row holds gene, amplicon and assay labels followed by
        /// sample IDs; the second leaves those three cells empty and lists sample names. Each
        /// target is a row ordered by amplicon ID, with 0 where a sample has no count.
        /// </summary>
        private void WriteTargetedRnaSeqFiles()
        {
            for (int i = 0; i < _manifests.Length; i++)
            {
                AmpliconManifest manifest = _manifests[i];

                string targetHitPath = Path.Combine(_outputFolder, string.Format("TargetHitsPerSample_M{0}.tsv", i+1));

                // search the sample list for samples that match this manifest
                List<int> samplesForManifest = new List<int>();
                for (int sampleIdx = 0; sampleIdx < _sheet.Samples.Count; sampleIdx++)
                {
                    if (Path.GetFileName(_sheet.Samples[sampleIdx].ManifestFileName) == manifest.Name)
                    {
                        samplesForManifest.Add(sampleIdx);
                    }
                }

                List<TranscriptTuple> orderedTranscripts = new List<TranscriptTuple>();
                foreach (ProbeSetTarget target in manifest.Targets)
                {
                    orderedTranscripts.Add(new TranscriptTuple(target.GeneName, target.AssayID, target.AmpliconID));
                }

                // OrderBy is stable, so targets with the same amplicon ID keep their manifest
                // order.
                var sortedTargets = orderedTranscripts.OrderBy(x => x.AmpliconID);

                using(StreamWriter writer = new StreamWriter(targetHitPath))
                {
                    writer.Write("Gene Name\tAmplicon ID\tAssay ID");
                    foreach (int sampleIdx in samplesForManifest)
                    {
                        writer.Write("\t{0}", _sampleIDs[sampleIdx]);
                    }
                    writer.WriteLine();
                    writer.Write("\t\t");
                    foreach (int sampleIdx in samplesForManifest)
                    {
                        writer.Write("\t{0}", _sampleNames[sampleIdx]);
                    }
                    writer.WriteLine();
                    foreach (TranscriptTuple transcript in sortedTargets)
                    {
                        // Row cells follow the header order of gene, amplicon, assay, even though
                        // the tuple is built as gene, assay, amplicon.
                        writer.Write("{0}\t{1}\t{2}", transcript.GeneName, transcript.AmpliconID, transcript.AssayID);
                        foreach (int sampleIdx in samplesForManifest)
                        {
                            uint hitsPerTranscriptPerSample;
                            if (_targetHitsPerSample[sampleIdx].TryGetValue(transcript, out hitsPerTranscriptPerSample))
                            {
                                writer.Write("\t{0}", hitsPerTranscriptPerSample);
                            }
                            else
                            {
                                writer.Write("\t0");
                            }
                        }
                        writer.WriteLine();
                    }
                }
            }
        }
    }
}
