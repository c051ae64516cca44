/*
 * Queues and runs indel realignment of finished BAM files with one of two external toolchains,
 * chosen by the mode passed to the constructor. Callers first call BuildIndelRealignmentJobs once
 * per post-alignment set, which appends command-line jobs to shared per-stage lists, then call
 * Realign once to run those lists in a fixed order. The RealignIndels path realigns each BAM as a
 * single job, renames the output over the original and re-indexes it. The GATK path extracts
 * unaligned reads, finds and realigns indel targets one reference sequence at a time, concatenates
 * the per-sequence BAMs in chunked stages back into the original path, and re-indexes. Temporary
 * files are removed at the end unless retention was requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Handles indel realignment, given a set of post alignment data sets
    /// </summary>
    public class IndelRealignmentWrapper : ToolWrapper
    {
        #region Members

        /// <summary>
        /// Heap size in GB passed as -Xmx to each GATK target discovery job.
        /// </summary>
        private const double IndelTargetDiscoveryMemGB = 8d;
        /// <summary>
        /// Heap size in GB passed as -Xmx to each GATK realignment job; RealignGATK also uses it,
        /// plus 1.5 GB of headroom, to cap how many Java jobs run at once.
        /// </summary>
        private const double IndelRealignmentMemGB = 8d;

        private readonly string _extractUnalignedReadsPath;
        private readonly string _gatkJarPath;
        private readonly string _samtoolsPath;
        private readonly string _javaPath;
        /// <summary>
        /// Set once in the constructor; every build and run method returns early for None or
        /// INVALID and otherwise branches on IndelRealignerIsis versus the GATK path.
        /// </summary>
        private Isis.Shared.IndelRealignment AlignmentMode;
        /// <summary>
        /// Per-sequence target discovery jobs, created only in GATK mode and left null otherwise.
        /// </summary>
        private readonly System.Collections.Generic.List<UnitOfWork> _indelDiscoveryJobs;
        /// <summary>
        /// In GATK mode this holds one job per sequence per set; in RealignIndels mode it holds one
        /// job per set.
        /// </summary>
        private readonly System.Collections.Generic.List<UnitOfWork> _indelRealignmentJobs;
        private readonly System.Collections.Generic.List<UnitOfWork> _unalignedReadExtractionJobs;
        /// <summary>
        /// samtools index jobs, one per set, run last so the .bai matches the final BAM at
        /// FinalBamPath.
        /// </summary>
        private readonly System.Collections.Generic.List<UnitOfWork> _indexingJobs;
        /// <summary>
        /// Concatenation stages: entry k holds the k-th chunk job of every set, so chunk k of all
        /// sets runs in parallel, and stage k+1 starts only after stage k, whose output it
        /// consumes.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Collections.Generic.List<UnitOfWork>> _realignedBamConcatenationJobs;
        /// <summary>
        /// Filled only by the RealignIndels builder; each entry moves a realigned output over the
        /// original FinalBamPath.
        /// </summary>
        private System.Collections.Generic.List<RenameJob> BamRenameJobs = new System.Collections.Generic.List<RenameJob>();
        private readonly string _LogFolder;
        /// <summary>
        /// Parallelism limit: the machine's core count, lowered to maxThreadCount when that is
        /// positive.
        /// </summary>
        private readonly int _processorCoreCount;

        private readonly bool _retainTempFiles;
        /// <summary>
        /// Indexed like _realignedBamConcatenationJobs: entry k lists the intermediate chunk BAMs
        /// consumed by stage k, deleted as soon as stage k finishes.
        /// </summary>
        private System.Collections.Generic.List<List<string>> realignedBamTempFiles;
        private readonly bool _keepFilteredReads;

        #region ISIS Realignment Attributes

        private readonly string RealignIndelsPath;

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Returns true if there are indel discovery or realignment jobs present.
        /// </summary>
        public bool HasRealignmentJobs
        {
            get
            {
                // The job lists stay null when the mode is None or INVALID, and discovery jobs
                // exist only in GATK mode, hence the null checks.
                return (_indelDiscoveryJobs != null && _indelDiscoveryJobs.Count > 0) ||
                       (_indelRealignmentJobs != null && _indelRealignmentJobs.Count > 0);
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="IndelRealignmentWrapper" /> class.
        /// </summary>
        /// <param name="alignmentMode">The indel realignment mode.</param>
        /// <param name="retainTempFiles">Whether temporary files are kept.</param>
        /// <param name="keepFilteredReads">Whether filtered reads are kept when extracting unaligned reads.</param>
        /// <param name="outputFolder">The output folder.</param>
        /// <param name="maxThreadCount">The maximum number of concurrent processses to run during realignment</param>
        /// <param name="config">The configuration.</param>
        /// <param name="log">The log method.</param>
        /// <param name="error">The error method.</param>
        public IndelRealignmentWrapper(Isis.Shared.IndelRealignment alignmentMode, bool retainTempFiles, bool keepFilteredReads, string outputFolder, int maxThreadCount,IsisConfiguration config, ErrorHandler log, ErrorHandler error)
            : base(error, log, null, config)
        {
            AlignmentMode = alignmentMode;
            _retainTempFiles = retainTempFiles;
            _keepFilteredReads = keepFilteredReads;
            // For None or INVALID the constructor returns before creating any list or resolving
            // any tool, so later methods must check the mode before touching these fields.
            if (alignmentMode == Isis.Shared.IndelRealignment.None || alignmentMode == Isis.Shared.IndelRealignment.INVALID)
            {
                //  No need for work folders, executables, etc. Everything is set to null.
                return;
            }
            // Every job writes its log under this folder, so it is created up front if missing.
            _LogFolder = IsisFilePaths.GetLoggingFolder(outputFolder);
            if (!Directory.Exists(_LogFolder))
            {
                Directory.CreateDirectory(_LogFolder);
            }
            // The assembly folder is used only to locate the GATK jar expected beside this
            // assembly.
            string assemblyFolder = Utilities.GetAssemblyFolder(typeof(IndelRealignmentWrapper));
            _samtoolsPath = Utilities.GetExecutablePath("samtools", CustomExecutablePaths);
            _indelRealignmentJobs = new System.Collections.Generic.List<UnitOfWork>();
            _indexingJobs = new System.Collections.Generic.List<UnitOfWork>();
            if (AlignmentMode == Isis.Shared.IndelRealignment.IndelRealignerIsis)
            {
                RealignIndelsPath = Utilities.GetExecutablePath("RealignIndels", CustomExecutablePaths);
            }
            else
            {                
                _extractUnalignedReadsPath = Utilities.GetExecutablePath("ExtractUnalignedReads", CustomExecutablePaths);
                _javaPath = Utilities.GetJavaExecutable();
                _gatkJarPath = System.IO.Path.Combine(assemblyFolder, "GATK", "GenomeAnalysisTK.jar");
                // Throws during construction when the jar is missing, so no GATK jobs are ever
                // built without it.
                if (File.Exists(_gatkJarPath) == false)
                {
                    throw new FileNotFoundException(string.Format("ERROR: Could not find the GATK jar file ({0}).", _gatkJarPath));
                }

                _indelDiscoveryJobs = new System.Collections.Generic.List<UnitOfWork>();

                _realignedBamConcatenationJobs = new System.Collections.Generic.List<System.Collections.Generic.List<UnitOfWork>>();
                realignedBamTempFiles = new System.Collections.Generic.List<List<string>>();
                
                _unalignedReadExtractionJobs = new System.Collections.Generic.List<UnitOfWork>();
            }
            // Example: on 16 cores, maxThreadCount 4 gives 4, while maxThreadCount 0 or below
            // keeps all 16.
            _processorCoreCount = Environment.ProcessorCount;
            if (maxThreadCount > 0)
            {
                _processorCoreCount = Math.Min(_processorCoreCount, maxThreadCount);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the indel realignment jobs for a post alignment set
        /// </summary>
        public void BuildIndelRealignmentJobs(PostAlignmentSet postAlignmentSet)
        {
            // Nothing is queued in None or INVALID mode.
            if (AlignmentMode == IndelRealignment.None || AlignmentMode == IndelRealignment.INVALID)
            {
                return;
            }

            // Without a reference path this set gets no jobs at all; the method only reports it
            // through the error handler and returns.
            if (postAlignmentSet.ReferencePath == null)
            {
                OnError(string.Format("INDEL realignment will not occur since a reference path was not specified for {0}", postAlignmentSet.FinalBamPath));
                return;
            }
            if (AlignmentMode == IndelRealignment.IndelRealignerIsis)
            {
                BuildIndelRealignmentJobsIsis(postAlignmentSet);
            }
            else
            {
                BuildIndelRealignmentJobsGATK(postAlignmentSet);
            }
        }

        /// <summary>
        /// Queues three things for one set: a RealignIndels run writing &lt;stem&gt;.realigned.bam
        /// next to the input, a samtools index of FinalBamPath, and a rename of the realigned
        /// output onto FinalBamPath. RealignIsis runs them as realign, rename, then index, so the
        /// index is built on the renamed file. Example: /run/S1.bam is realigned into
        /// /run/S1.realigned.bam, which is then moved back to /run/S1.bam.
        /// </summary>
        private void BuildIndelRealignmentJobsIsis(PostAlignmentSet postAlignmentSet)
        {
            

            string bamDir = Path.GetDirectoryName(postAlignmentSet.FinalBamPath);
            string bamName = Path.GetFileNameWithoutExtension(postAlignmentSet.FinalBamPath);
            string outputBam = Path.Combine(bamDir, string.Format("{0}.realigned.bam",bamName));
            //Setup parameters
            StringBuilder sb = new StringBuilder();
            string executablePath = RealignIndelsPath;
            // Under Mono the job launches the Mono runtime and passes the RealignIndels path as
            // its first argument.
            if (Utilities.IsThisMono())
            {
                executablePath = Utilities.GetMonoPath();
                sb.AppendFormat("\"{0}\" ",RealignIndelsPath);
            }
           
            sb.AppendFormat("-r \"{0}\" -w \"{1}\"  ", postAlignmentSet.FinalBamPath,outputBam);
            sb.AppendFormat("-g \"{0}\" ",postAlignmentSet.ReferencePath);
            UnitOfWork indelRealignmentJob = new UnitOfWork
            {
                ExecutablePath = executablePath,
                LoggingFolder = _LogFolder,
                LoggingStub = string.Format("IndelRealignment.{0}", bamName),
                CommandLine = sb.ToString()
            };
            _indelRealignmentJobs.Add(indelRealignmentJob);
            //Index job
           UnitOfWork indexingJob = new UnitOfWork
            {
                ExecutablePath =  _samtoolsPath,
                LoggingFolder = _LogFolder,
                LoggingStub = Path.GetFileName(postAlignmentSet.FinalBamPath + ".bai"),
                CommandLine = string.Format("index \"{0}\"", postAlignmentSet.FinalBamPath),
            };
            _indexingJobs.Add(indexingJob);
            //Rename outputs
            RenameJob rename = new RenameJob(outputBam, postAlignmentSet.FinalBamPath);
            BamRenameJobs.Add(rename);

        }
        /// <summary>
        /// Reads the sequence list from GenomeSize.xml beside the reference and queues, for each
        /// sequence, a discovery job and a realignment job limited to it with -L, then one
        /// unaligned-read extraction job, chunked concatenation jobs and one index job.
        /// Intermediate names derive from the BAM stem: /run/S1.bam with sequence chr1 gives
        /// S1_chr1.intervals and S1_chr1_realigned.bam in /run.
        /// </summary>
        private void BuildIndelRealignmentJobsGATK(PostAlignmentSet postAlignmentSet)
        {
            
            string referenceDir = SequenceUtilities.GetAnnotationFolder(Path.GetDirectoryName(postAlignmentSet.ReferencePath)); // knownableIndelFolder is same as genome annot folder
           
            //Does known indels VCF exist
            string knownableIndelsVCF = null;
            // This is only a candidate path; -known is added only if the file exists at the moment
            // the jobs are built.
            if (referenceDir!= null)
            {
                knownableIndelsVCF = Path.Combine(referenceDir, "known_indels.vcf");

            }

            StringBuilder sb = new StringBuilder();
            GenomeMetadata metadata = new GenomeMetadata();
            // The order of sequences read here fixes the order in which realigned BAMs are
            // concatenated back together.
            metadata.Deserialize(System.IO.Path.Combine(Path.GetDirectoryName(postAlignmentSet.ReferencePath), "GenomeSize.xml"));

            // Perform Indel discovery
            string realignmentBamDir = Path.GetDirectoryName(postAlignmentSet.FinalBamPath);


            // Unaligned reads go to <stem>_unaligned.bam and are appended to the last
            // concatenation chunk so they end up in the final BAM.
            string unalignedBam = Path.Combine(realignmentBamDir, Path.GetFileNameWithoutExtension(postAlignmentSet.FinalBamPath) + "_unaligned.bam");

            // Setup the discovery jobs
            foreach (GenomeMetadata.SequenceMetadata sequenceMetadata in metadata.Sequences)
            {
                // The builder is shared by all iterations, so it is cleared before each command.
                sb.Clear();
                string intervalsFile = Path.Combine(realignmentBamDir, Path.GetFileNameWithoutExtension(postAlignmentSet.FinalBamPath) + "_" + sequenceMetadata.Name + ".intervals");

                UnitOfWork discoveryJob = new UnitOfWork
                {
                    ExecutablePath = _javaPath,
                    LoggingFolder = _LogFolder,
                    LoggingStub = string.Format("indelDiscovery.{0}", Path.GetFileName(intervalsFile))
                };

                // With 8d this renders as -Xmx8g; the configured temp folder serves as the Java
                // temp directory.
                sb.AppendFormat(" -Djava.io.tmpdir=\"{0}\" -Xmx{1}g -jar \"{2}\" -et NO_ET", Config.TempFolder, IndelTargetDiscoveryMemGB, _gatkJarPath);

                sb.AppendFormat(" -T RealignerTargetCreator");
                sb.AppendFormat(" -R \"{0}\"", postAlignmentSet.ReferencePath);
                sb.AppendFormat(" -I \"{0}\"", postAlignmentSet.FinalBamPath);
                sb.AppendFormat(" -o \"{0}\"", intervalsFile);
                // -L limits discovery to one sequence, so each job writes its own intervals file
                // and jobs for different sequences can run in parallel.
                sb.AppendFormat(" -L {0}", sequenceMetadata.Name);

               

                if (knownableIndelsVCF != null && System.IO.File.Exists(knownableIndelsVCF))
                {
                    sb.AppendFormat(" -known \"{0}\"", knownableIndelsVCF);
                }
                discoveryJob.CommandLine = sb.ToString();

                _indelDiscoveryJobs.Add(discoveryJob);
            }

           

           



            // Setup the re-alignment jobs
            // Launch a job for every BAM Chunk per sequence.


            foreach (GenomeMetadata.SequenceMetadata sequenceMetadata in metadata.Sequences)
            {
                sb.Clear();
                // Built with the same naming as the discovery loop, so each realignment job reads
                // exactly the intervals file its sequence's discovery job wrote.
                string intervalsFile = Path.Combine(realignmentBamDir, Path.GetFileNameWithoutExtension(postAlignmentSet.FinalBamPath) + "_" + sequenceMetadata.Name + ".intervals");
              
                UnitOfWork realignmentJob = new UnitOfWork
                {
                    ExecutablePath = _javaPath,
                    LoggingFolder = _LogFolder,
                    LoggingStub = string.Format("IndelRealignment.{0}", Path.GetFileName(intervalsFile))                             
                };


                sb.AppendFormat(" -Djava.io.tmpdir=\"{0}\" -Xmx{1}g -jar \"{2}\" -et NO_ET", Config.TempFolder, IndelRealignmentMemGB, _gatkJarPath);      

                sb.AppendFormat(" -T IndelRealigner");
                sb.AppendFormat(" -R \"{0}\"", postAlignmentSet.ReferencePath);
                sb.AppendFormat(" -I \"{0}\"", postAlignmentSet.FinalBamPath);            
                sb.AppendFormat(" -targetIntervals \"{0}\"", intervalsFile);
                sb.AppendFormat(" -L {0}", sequenceMetadata.Name);
                // The concatenation loop rebuilds this same per-sequence name to gather the
                // outputs.
                string outputBamPath = Path.Combine(Path.GetDirectoryName(postAlignmentSet.FinalBamPath), Path.GetFileNameWithoutExtension(postAlignmentSet.FinalBamPath) + "_" + sequenceMetadata.Name + "_realigned.bam");
                sb.AppendFormat(" -o \"{0}\"", outputBamPath);
                realignmentJob.CommandLine = sb.ToString();
                // File.Exists returns false for null, so when no annotation folder was found
                // -known is simply omitted.
                if (File.Exists(knownableIndelsVCF))
                {
                    realignmentJob.CommandLine = realignmentJob.CommandLine + " -known \"" + knownableIndelsVCF + "\"";
                }

                _indelRealignmentJobs.Add(realignmentJob);
            }
            //Extract unaligned
            UnitOfWork extractUnalignedReadsJob = new UnitOfWork
            {
                ExecutablePath = _extractUnalignedReadsPath,
                LoggingFolder = _LogFolder,
                LoggingStub = Path.GetFileName(unalignedBam),
                CommandLine = string.Format("-i \"{0}\" -o \"{1}\"", postAlignmentSet.FinalBamPath, unalignedBam)
            };
            // -k is added only when filtered reads are to be kept.
            if (_keepFilteredReads)
            {
                extractUnalignedReadsJob.CommandLine += " -k";
            }
            _unalignedReadExtractionJobs.Add(extractUnalignedReadsJob);           
            //Concatenate realign

            int BamChunking = 50;

            string outputBamConcatinationInPath = null;
            int sum = 0;
            // Example with 120 sequences and chunks of 50: i=0 writes S1.0.bam from sequences
            // 0–49; i=50 writes S1.50.bam from S1.0.bam plus sequences 50–99; i=100 is last (150
            // >= 120) and writes FinalBamPath from S1.50.bam, sequences 100–119 and the unaligned
            // BAM. With zero sequences the body never runs and no concatenation job is queued.
            for (int i = 0; i < metadata.Sequences.Count; i += BamChunking)
            {
                bool isLast = (i + BamChunking >= metadata.Sequences.Count);
                sb.Clear();

                string finalInputBamPath = postAlignmentSet.FinalBamPath;                  

                // Non-last chunks write to <stem>.<i>.bam beside the input; only the last chunk
                // writes FinalBamPath.
                if (!isLast)
                {
                    string dir = Path.GetDirectoryName(postAlignmentSet.FinalBamPath);
                    string justPath = Path.GetFileNameWithoutExtension(postAlignmentSet.FinalBamPath);
                    finalInputBamPath = Path.Combine(dir, string.Format("{0}.{1}.bam", justPath, i));// Merge back into our same input dir for chunks that don't dump back to the main input path
                }
                else
                {
                    finalInputBamPath = postAlignmentSet.FinalBamPath;
                }
                
               
                    UnitOfWork realignedBamConcatenationJob = new UnitOfWork
                    {
                        ExecutablePath = _samtoolsPath,
                        LoggingFolder = _LogFolder,
                        LoggingStub = string.Format("BAMConcatenation{0}-{1}", Path.GetFileName(postAlignmentSet.FinalBamPath), i)

                    };
                // samtools cat takes the output after -o, followed by the inputs in the order they
                // should appear.
                sb.AppendFormat(" cat -o \"{0}\"", finalInputBamPath);
                if (outputBamConcatinationInPath != null) // We can't provide a null as first merge path or things will go badly
                {
                    sb.AppendFormat(" \"{0}\"", outputBamConcatinationInPath);// Allow for a chunk to be added on to it and consumed

                }


              
                
                // Appends at most BamChunking per-sequence realigned BAMs, in GenomeSize.xml
                // order, after the previous chunk's output.
                for (int k = i; k < Math.Min(metadata.Sequences.Count, i + BamChunking); k++)//Limit concatenating
                {
                    GenomeMetadata.SequenceMetadata selectedGenomeSequence = metadata.Sequences[k];
                    string outputBamPath = Path.Combine(Path.GetDirectoryName(postAlignmentSet.FinalBamPath), Path.GetFileNameWithoutExtension(postAlignmentSet.FinalBamPath) + "_" + selectedGenomeSequence.Name + "_realigned.bam");


                    sb.AppendFormat(" \"{0}\"", outputBamPath);
                }

                //Cleanup previous chunks usage once in our allocated bucket since we know the inputs are no longer needed
                while (realignedBamTempFiles.Count <= sum)
                {
                    realignedBamTempFiles.Add(new List<string>());
                }
                // The previous chunk's output is consumed by this stage, so it is queued for
                // deletion after stage sum; the first chunk has nothing to delete.
                if (outputBamConcatinationInPath != null)
                {
                    realignedBamTempFiles[sum].Add(outputBamConcatinationInPath);
                }

                // Chains the chunks: this chunk's output becomes the first input of the next one.
                outputBamConcatinationInPath = finalInputBamPath;


                // Only the last chunk appends the unaligned reads, so they appear once, at the end
                // of the final BAM.
                if (isLast)
                {
                    sb.AppendFormat(" \"{0}\"", unalignedBam);
                }
                realignedBamConcatenationJob.CommandLine = sb.ToString();

                // Stage lists are shared across all sets, so chunk k of set A and chunk k of set B
                // land in the same stage and run together.
                while (_realignedBamConcatenationJobs.Count <= sum)
                {
                    _realignedBamConcatenationJobs.Add(new List<UnitOfWork>());
                }
                _realignedBamConcatenationJobs[sum].Add(realignedBamConcatenationJob);// Add a merge stage


                // sum counts this set's chunks and doubles as the stage index for the next chunk.
                sum++;


            }

        
            //Indexing and rename jobs
            UnitOfWork indexingJob = new UnitOfWork
            {
                ExecutablePath =  _samtoolsPath,
                LoggingFolder = _LogFolder,
                LoggingStub = Path.GetFileName(postAlignmentSet.FinalBamPath + ".bai"),
                CommandLine = string.Format("index \"{0}\"", postAlignmentSet.FinalBamPath),
            };



            // Indexing is queued after concatenation, so it runs on the rebuilt FinalBamPath.
            _indexingJobs.Add(indexingJob);
        }

        /// <summary>
        /// Removes the per-sequence intervals and realigned BAM files and the unaligned BAM created during realignment.
        /// DANGER - This removes a lot of files, only use as a last resort
        /// </summary>
        /// <param name="postAlignmentSets"></param>
        private void CleanRealignmentFiles(Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            // Sets without a reference got no jobs and are skipped; for the rest, every
            // per-sequence name is rebuilt from GenomeSize.xml the same way the GATK builder built
            // it.
            foreach (KeyValuePair<string, PostAlignmentSet> kvp in postAlignmentSets)
            {
                PostAlignmentSet postAlignmentSet = kvp.Value;
                if (postAlignmentSet.ReferencePath == null)
                {
                    continue;
                }
                
                
                GenomeMetadata genomeMetadataTmp = new GenomeMetadata();
                genomeMetadataTmp.Deserialize(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(postAlignmentSet.ReferencePath), "GenomeSize.xml"));
                foreach (GenomeMetadata.SequenceMetadata sequenceMetadata in genomeMetadataTmp.Sequences)
                {
                    // Per sequence, the intervals file, the realigned BAM and its .bai are
                    // deleted.
                    foreach (string postFix in new string[] { ".intervals", "_realigned.bam", "_realigned.bai" })
                    {
                        string file = Path.Combine(Path.GetDirectoryName(postAlignmentSet.FinalBamPath), Path.GetFileNameWithoutExtension(postAlignmentSet.FinalBamPath) + "_" + sequenceMetadata.Name + postFix);
                        Utilities.SafeDelete(file);
                    }
                }
                string unalignedBam = Path.Combine(Path.GetDirectoryName(postAlignmentSet.FinalBamPath), Path.GetFileNameWithoutExtension(postAlignmentSet.FinalBamPath) + "_unaligned.bam");

                Utilities.SafeDelete(unalignedBam);
                


            }

        }


        /// <summary>
        /// Realigns a set of post alignment BAM files
        /// </summary>
        /// <param name="postAlignmentSets"></param>
        public void Realign(Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {

            // Must be called after BuildIndelRealignmentJobs for every set, since it only runs the
            // queued lists; in None or INVALID mode it does nothing.
            if (AlignmentMode == Isis.Shared.IndelRealignment.None || AlignmentMode == Isis.Shared.IndelRealignment.INVALID)
            {
                return;
            }
            if (AlignmentMode == Isis.Shared.IndelRealignment.IndelRealignerIsis)
            {
                RealignIsis(postAlignmentSets);
            }
            else
            {
                RealignGATK(postAlignmentSets);
            }
         
        }

        /// <summary>
        /// Runs realignment, then the renames, then indexing, then optional cleanup; each step
        /// depends on the files the previous one left behind.
        /// </summary>
        private void RealignIsis(Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            Benchmark benchmark = new Benchmark();
            // RealignIndels jobs are limited only by core count, unlike the memory-based cap in
            // the GATK path.
            int maxThreadConutMem = _processorCoreCount;
            Console.WriteLine("Launch up to {0} indel realignment jobs in parallel", maxThreadConutMem);
            Utilities.DoWorkParallelThreads(Config, Log, Error, _indelRealignmentJobs, maxThreadConutMem);
            OnLog(string.Format(">>>Total indel re-alignment time: {0}", benchmark.GetElapsedTime()));
            //Rename jobs:
            foreach (RenameJob rename in BamRenameJobs)
            {
                OnLog(string.Format("Move {0} to {1}", rename.SourcePath, rename.TargetPath));
                // File.Move throws when the target exists, so the original BAM is deleted first
                // and then replaced by the realigned output.
                if (File.Exists(rename.TargetPath))
                {
                    File.Delete(rename.TargetPath);
                }
                File.Move(rename.SourcePath, rename.TargetPath);
            }

            // Re-index BAMs            
            benchmark = new Benchmark();
            // Indexing follows the renames so each .bai describes the realigned BAM now at
            // FinalBamPath.
            Utilities.DoWorkParallelThreads(Config, Log, Error, _indexingJobs, _processorCoreCount);
            OnLog(string.Format(">>>Total BAM indexing time: {0}", benchmark.GetElapsedTime()));
            if (!_retainTempFiles)
            {
                CleanRealignmentFiles(postAlignmentSets);
            }
        }

        private void RealignGATK(Dictionary<string, PostAlignmentSet> postAlignmentSets)
        {
            Benchmark extractUnalignedReadsJobBenchmark = new Benchmark();
            // Extraction runs first because it reads FinalBamPath, which this method later deletes
            // or moves aside.
            Utilities.DoWorkParallelThreads(Config, Log, Error, _unalignedReadExtractionJobs, _processorCoreCount);

            OnLog(string.Format(">>>Total unaligned read extraction time: {0}", extractUnalignedReadsJobBenchmark.GetElapsedTime()));


            Benchmark indelDiscoveryBenchmark = new Benchmark();

            // Do a coarse job of limiting the number of parallel jobs to conserve memory

            int maxThreadCountMem = _processorCoreCount;
            // Example: with 64 GB, (64 - 1) / (8 + 1.5) = 6.63, truncated to 6, so 16 cores still
            // run only 6 jobs; with 8 GB the result is 0, which the next line raises to 1.
            maxThreadCountMem = Math.Min(maxThreadCountMem, (int) ((MachineInfo.TotalPhysicalMemoryGB() - 1.0)/(IndelRealignmentMemGB + 1.5)));
            maxThreadCountMem = Math.Max(maxThreadCountMem, 1);

            Console.WriteLine("Launch up to {0} indel discovery jobs in parallel", maxThreadCountMem);
            // Discovery must finish before realignment because each realignment job reads the
            // intervals file its discovery job writes.
            Utilities.DoWorkParallelThreads(Config, Log, Error, _indelDiscoveryJobs, maxThreadCountMem);
                 
            OnLog(string.Format(">>>Total indel discovery time: {0}", indelDiscoveryBenchmark.GetElapsedTime()));

            Benchmark benchmark = new Benchmark();
            maxThreadCountMem = _processorCoreCount;
            // Recomputed with the same memory formula for the realignment stage.
            maxThreadCountMem = Math.Min(maxThreadCountMem, (int)((MachineInfo.TotalPhysicalMemoryGB() - 1.0) / (IndelRealignmentMemGB + 1.5)));
            maxThreadCountMem = Math.Max(maxThreadCountMem, 1);
            
            Console.WriteLine("Launch up to {0} indel realignment jobs in parallel", maxThreadCountMem);
            Utilities.DoWorkParallelThreads(Config, Log, Error, _indelRealignmentJobs, maxThreadCountMem);
            OnLog(string.Format(">>>Total indel re-alignment time: {0}", benchmark.GetElapsedTime()));
           
            // After realignment the original BAM is no longer read, and it must be cleared because
            // the last concatenation chunk writes FinalBamPath; it is renamed to .orig when temp
            // files are kept, otherwise deleted.
            foreach (PostAlignmentSet postAlignmentSet in postAlignmentSets.Values)
            {
               if (postAlignmentSet.ReferencePath == null)
                {
                    continue;
                }
               if (_retainTempFiles == true)
                {
                    File.Move(postAlignmentSet.FinalBamPath, postAlignmentSet.FinalBamPath + ".orig");
                    // The .bai must exist here, since File.Move throws when its source is missing.
                    File.Move(postAlignmentSet.FinalBamPath + ".bai", postAlignmentSet.FinalBamPath + ".bai.orig");
                }
                else
                {
                    File.Delete(postAlignmentSet.FinalBamPath);
                    File.Delete(postAlignmentSet.FinalBamPath + ".bai");
                }
            }

            // Concatenate final sequence-based BAMs
            Benchmark realignmentConcatenationBenchmark = new Benchmark();
            // Stages run strictly in order, each call running one stage's jobs in parallel, so
            // chunk k+1 always sees chunk k's finished output before that output is deleted.
            for (int i = 0; i < _realignedBamConcatenationJobs.Count; i++)
            {
                Utilities.DoWorkParallelThreads(Config, Log, Error, _realignedBamConcatenationJobs[i], _processorCoreCount);

                //Remove out temp header bams now that we have concatenated them
                Utilities.SafeDelete(realignedBamTempFiles[i]);

            }
            OnLog(string.Format(">>>Total re-aligned BAM concatenation time: {0}", realignmentConcatenationBenchmark.GetElapsedTime()));


            //Rename jobs:
            foreach (RenameJob rename in BamRenameJobs)
            {
                OnLog(string.Format("Move {0} to {1}", rename.SourcePath, rename.TargetPath));
                // Unlike RealignIsis, the target isn't deleted first, so File.Move throws if it
                // already exists.
                File.Move(rename.SourcePath, rename.TargetPath);
            }

            // Re-index BAMs            
            benchmark = new Benchmark();
            // Re-indexes the concatenated BAMs now sitting at FinalBamPath.
            Utilities.DoWorkParallelThreads(Config, Log, Error, _indexingJobs, _processorCoreCount);
            OnLog(string.Format(">>>Total BAM indexing time: {0}", benchmark.GetElapsedTime()));
            if (!_retainTempFiles)
            {
                CleanRealignmentFiles(postAlignmentSets);
            }
            

        }




        /// <summary>
        /// Forwards to the error handler supplied to the base class.
        /// </summary>
        private void OnError(string message)
        {
            Error(message);
        }

        /// <summary>
        /// Forwards to the log handler supplied to the base class.
        /// </summary>
        private void OnLog(string message)
        {
            Log(message);
        }

        #endregion

    }
    /// <summary>
    /// Source and target of a file move, queued at build time and carried out by the run methods
    /// after realignment has finished.
    /// </summary>
    internal class RenameJob
    {
        public string SourcePath;
        public string TargetPath;
        public RenameJob(string source, string target)
        {
            SourcePath = source;
            TargetPath = target;
        }
    }
}
