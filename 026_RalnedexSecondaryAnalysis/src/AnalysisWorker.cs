/*
 * Drives one secondary analysis of a sequencing run and supplies the shared steps that derived
 * workflows assemble in PerformAnalysis. Run sets up logging, configuration, the sample sheet
 * (read from the run folder or from protobuf-serialized worker data), settings overrides and an
 * optional file copier, then calls InternalExecute. InternalExecute resolves the alignment folder,
 * loads run and tile information, restores any checkpoint, hands control to PerformAnalysis, and
 * finally saves job information, runs the post-run command and queues output for copying. The
 * helpers share state through RunJob, Sheet, Config, AnalysisInfo, RTARunInfo, TileKeys,
 * Checkpointing and JobStep. Those helpers cover demultiplexing to per-tile .demux files, FASTQ
 * generation through external BuildFASTQ processes, staging of existing FASTQs, variant calling,
 * VCF annotation and step checkpoints.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Ralnedex.SecondaryAnalysis.VariantCalling;
using Isis.Shared;
using Newtonsoft.Json;
using RunWorkflow;
using SequencingFiles;
using ProtoBuf;
using AnnotateVariants;



namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Base worker for analysis workflows. PerformAnalysis and GetWorkflowName throw unless a
    /// derived class overrides them, so this class cannot run a job by itself. Run is the only
    /// entry point that builds the full state; most protected helpers assume Run and
    /// InternalExecute have already filled Sheet, RunJob, Config and AnalysisInfo.
    /// </summary>
    public class AnalysisWorker : Worker, IWorkflow
    {
        protected const int DefaultMinTrimmedReadLength = 35;

        /// <summary>
        /// One RunInfo per source run folder, in the same order as Sheet.GetSourceRunFolders(), so
        /// a run folder index selects both its folder and its RunInfo. LoadRunAndTileInfo fills it.
        /// Decisions about read lengths and aligned reads use only element 0.
        /// </summary>
        protected List<RunInfo> RTARunInfo;
        /// <summary>
        /// Set by Initialize to the run's default BaseCalls folder. FASTQ files are generated here,
        /// cleared here by DeleteFastqFiles, and staged here by StageAllExistingFastqs.
        /// </summary>
        protected string BaseCallsFolder;

        /// <summary>
        /// Configuration built in Run from the workflow parameters. The cluster settings and
        /// BamSummaryMethod are later overwritten from sample sheet values, so the instance is
        /// modified during setup.
        /// </summary>
        public IsisConfiguration Config;
        protected string IntensitiesFolder;

        /// <summary>
        /// Job record created in Run. It carries the run folder, workflow settings, AlignmentFolder
        /// (assigned in GetAnalysisInfo) and Error, and is written out by SaveCompletedJobInfo on
        /// success and on failure.
        /// </summary>
        public AnalysisJobInfo RunJob;

        /// <summary>
        /// Sample sheet for the job. Its sample positions are 1-based sample numbers in file names,
        /// and sample.Index values are the numbers written into demultiplexing output.
        /// </summary>
        public SampleSheet Sheet;

        // Various stats
        // ReSharper disable once InconsistentNaming
        public AnalysisInfo AnalysisInfo;

        /// <summary>
        /// Logger installed by AddLogger. The Log handler and the file copier's handlers forward to
        /// it, and Run's finally block stops it.
        /// </summary>
        protected Logger _logWriter;

        private readonly List<string> _threadPoolExceptions = new List<string>();
        /// <summary>
        /// Background copier that exists only when GetFileCopyFolder returns a folder. Run waits
        /// for it to finish after InternalExecute and stops it in finally.
        /// </summary>
        protected FileCopyWorker _fileCopier;

        /// <summary>
        /// Non-null when the caller supplies protobuf-encoded WorkerData. Run then takes the sample
        /// sheet from it instead of SampleSheet.csv, and InternalExecute skips copying
        /// SampleSheetUsed.csv.
        /// </summary>
        public byte[] SerializedWorkerData;

        /// <summary>
        /// Object whose public field values list extra [Settings] keys a derived workflow accepts.
        /// When it is null, only the keys known to SampleSheetUtils pass validation.
        /// </summary>
        protected object SampleSheetSettingNames;

        /// <summary>
        /// Set by HandleDemuxThreadException from any demultiplexing thread.
        /// AssignClustersToSamples checks it only after every thread has ended, so one failing lane
        /// does not stop the other lanes from running.
        /// </summary>
        private bool FailedDemuxFlag;

        private static readonly object ExceptionLock = new Object();
        private static readonly object ConfigLock = new Object();

        /// <summary>
        /// Step labels that derived workflows pass to StartJobStep. StartFromStepName and
        /// EndWithStepName are compared against these messages case-insensitively, so the text
        /// doubles as the checkpoint name users type.
        /// </summary>
        protected class JobStepNames
        {
            public static readonly string Demultiplexing = "Demultiplexing";
            public static readonly string FASTQ = "Generating FASTQ files";
            public static readonly string Alignment = "Alignment";
            public static readonly string Statistics = "Statistics evaluation";
            public static readonly string Reporting = "Report generation";
            public static readonly string Variants = "Variant analysis";
        }

        /// <summary>
        /// Argument bundle for one run-folder/lane demultiplexing thread. ExceptionDelegate carries
        /// exceptions out of the thread, because an exception left unhandled on a .NET thread would
        /// terminate the process rather than reach AssignClustersToSamples.
        /// </summary>
        private class DemuxJobInfo
        {
            public RunInfo rtaRunInfo;
            public int runFolderIndex;
            public string runFolder;
            public int laneNumber;
            public HandleThreadExceptionDelegate ExceptionDelegate;
        }

        /// <summary>
        /// A contiguous stretch of reference built from one or more probe-set targets.
        /// PositionToTarget maps every offset in Sequence to the target that supplied that base,
        /// and TargetStartPositions holds each target's offset relative to StartPosition, in the
        /// same order as Targets.
        /// </summary>
        protected class ReferenceSequenceBlock : IComparable
        {
            public string Chromosome;
            public int EndPosition;
            public bool IsReferenceAlignment;
            public ProbeSetTarget[] PositionToTarget;
            public string Sequence;
            public int StartPosition;
            public List<int> TargetStartPositions = new List<int>();
            public List<ProbeSetTarget> Targets = new List<ProbeSetTarget>();

            /// <summary>
            /// Starts a block from a single target, using the reverse sequence for reverse-strand
            /// targets. Every position maps to that target, and its start offset is 0.
            /// PositionToTarget is sized from the sequence length, so the block's coordinates and
            /// its sequence length are taken as agreeing.
            /// </summary>
            public ReferenceSequenceBlock(ProbeSetTarget target)
            {
                Chromosome = target.Chromosome;
                StartPosition = target.StartPosition;
                EndPosition = target.EndPosition;
                IsReferenceAlignment = target.ReferenceAlignment != null;
                Sequence = target.ReverseStrand ? target.FullReverseSequence : target.FullAmpliconSequence;
                PositionToTarget = new ProbeSetTarget[Sequence.Length];
                for (int index = 0; index < PositionToTarget.Length; index++)
                {
                    PositionToTarget[index] = target;
                }
                Targets.Add(target);
                TargetStartPositions.Add(0);
            }

            /// <summary>
            /// Sorts blocks by chromosome name (culture-sensitive string comparison), then by
            /// StartPosition. EndPosition is ignored, so two blocks with the same start compare
            /// equal. Passing anything but a ReferenceSequenceBlock throws InvalidCastException.
            /// </summary>
            int IComparable.CompareTo(object obj)
            {
                var other = (ReferenceSequenceBlock)obj;
                int result = string.Compare(Chromosome, other.Chromosome);
                if (result != 0) return result;
                if (StartPosition < other.StartPosition) return -1;
                if (StartPosition > other.StartPosition) return 1;
                return 0;
            }

            /// <summary>
            /// Merges a block that starts at or after this one and overlaps or touches it; the
            /// Substring offset must not be negative. Example: this block spans 100-149 and the
            /// other spans 130-199. The tail is taken from offset 149+1-130=20, so 50 bases are
            /// appended, and the block now spans 100-199 with 100 bases. If the other block ends
            /// inside this one, only its targets are absorbed.
            /// </summary>
            public void AssimilateBlock(ReferenceSequenceBlock otherBlock)
            {
                int oldEnd = EndPosition;
                if (otherBlock.EndPosition > EndPosition)
                {
                    // The offset skips the bases the other block shares with this one, so
                    // overlapping positions keep this block's sequence.
                    Sequence += otherBlock.Sequence.Substring(oldEnd + 1 - otherBlock.StartPosition);
                    EndPosition = otherBlock.EndPosition;
                    ProbeSetTarget[] oldPositionToTarget = PositionToTarget;
                    // The map is rebuilt at the new length. The old entries keep their offsets,
                    // and the other block's entries for the appended tail follow them, starting at
                    // the same skip offset used for the sequence.
                    PositionToTarget = new ProbeSetTarget[Sequence.Length];
                    Array.Copy(oldPositionToTarget, PositionToTarget, oldPositionToTarget.Length);
                    Array.Copy(otherBlock.PositionToTarget, oldEnd + 1 - otherBlock.StartPosition, PositionToTarget,
                        oldPositionToTarget.Length, PositionToTarget.Length - oldPositionToTarget.Length);
                }
                for (int index = 0; index < otherBlock.Targets.Count; index++)
                {
                    Targets.Add(otherBlock.Targets[index]);
                    // Each absorbed target's offset is rebased onto this block. In the example
                    // above, a target at offset 0 of the other block becomes offset
                    // 0+(130-100)=30.
                    TargetStartPositions.Add(otherBlock.TargetStartPositions[index] + (otherBlock.StartPosition - StartPosition));
                }
            }
        }

        /// <summary>
        /// All real initialisation happens in Run, so a worker built here has no Sheet, RunJob or
        /// Config until Run is called.
        /// </summary>
        public AnalysisWorker()
        {
        }

        /// <summary>
        /// Running totals merged from every BuildFASTQ output: bases, Q30 bases, trimmed-length
        /// histograms, adapter masking and per-sample adapter counts.
        /// </summary>
        private WorkerReadSummary ReadSummary = new WorkerReadSummary();
        /// <summary>
        /// Holds the start and stop checkpoints by number (AnalysisCheckpoint, AnalysisStopPoint)
        /// and by name. StartJobStep and SaveAnalysisCheckpoint consume them as they are reached.
        /// </summary>
        public WorkerCheckpointing Checkpointing = new WorkerCheckpointing();

        /// <summary>
        ///     Linking a string based barcode to a single run folder index.
        /// </summary>
        protected Dictionary<string, int> BarcodeToRunFolderIndex = new Dictionary<string, int>();

        /// <summary>
        ///     Status information for this job.
        /// </summary>
        public JobStep JobStep = new JobStep();

        /// <summary>
        ///     This property keeps track of the sample type used in the sample sheet class.
        ///     It's set in the constructor.  It may be overridden in the derived object constructor, but should be set before the
        /// </summary>
        protected Type SampleType = typeof(SampleSheet.Sample);

        /// <summary>
        ///     This property keeps track of the samplesheet type used in the sample sheet class.  It's set in the constructor.
        ///     It may be overridden in the derived object constructor, but should be set before the
        /// </summary>
        protected Type SampleSheetType = typeof(SampleSheet);

        /// <summary>
        ///     Tile IDs to exclude from analysis
        /// </summary>
        protected HashSet<string> TileKeys = new HashSet<string>();

        /// <summary>
        /// Workflow-specific steps, called by InternalExecute after all setup. alignmentFolder is
        /// the resolved folder and may be null when the job named none.
        /// </summary>
        protected virtual void PerformAnalysis(string alignmentFolder)
        {
            throw new ApplicationException("Error: PerformAnalysis not implemented");
        }

        /// <summary>
        /// The returned name is stored in RunJob.Workflow.Analysis. The value "GenerateFASTQ" makes
        /// SetAlignedReads accept reads of any length.
        /// </summary>
        protected virtual string GetWorkflowName()
        {
            throw new ApplicationException("Error: GetWorkflowName not implemented");
        }

        /// <summary>
        /// Gets the path for a BAM file using the sample number found in the argument
        /// </summary>
        /// <param name="sample"></param>
        /// <returns></returns>
        public string GetBamPath(SampleSheet.Sample sample)
        {
            // Delegates to AnalysisInfo, which decides the naming for a sample object.
            return AnalysisInfo.GetBamPath(sample);
        }

        /// <summary>
        /// Sample numbers are 1-based positions in Sheet.Samples; 0 or below names the undetermined
        /// output. Example: sample number 3 uses Sheet.Samples[2].Name, giving a file such as
        /// Name_S3.bam in the alignment folder.
        /// </summary>
        protected string GetBamPathFromSampleNumber(int sampleNumber)
        {
            var sampleID = "Undetermined";
            if (sampleNumber > 0) sampleID = Sheet.Samples[sampleNumber - 1].Name;
            return GetBamPath(AnalysisInfo.AlignmentFolder, sampleNumber, sampleID);
        }

        public static string GetBamPath(string alignmentFolder, int sampleNumber, string sampleName)
        {
            // The name is made file-system friendly before the sample number is appended. Example:
            // sample 2 named Tumor becomes Tumor_S2.bam, assuming the friendly form leaves that
            // name unchanged.
            var filename = string.Format("{0}_S{1}.bam", FileCommon.GetStrictFilenameFriendlyName(
                                                                sampleName),
                                                        sampleNumber);
            return Path.Combine(alignmentFolder, filename);
        }

        /// <summary>
        ///     This function determines the read lengths (including indexed read lengths) that will be aligned.
        ///     Note: If the tile selection changes across different RunInfo objects, 
        ///     it returns the maximums.
        /// </summary>
        /// <returns></returns>
        protected List<int> GetAlignedReadLengths()
        {
            //determine max read lengths
            var maxLength1 = 0;
            var maxLength2 = 0;
            // The maxima are taken across every run folder. Within each run info, counter numbers
            // the aligned reads in order: the first aligned read updates maxLength1, the second
            // updates maxLength2, and any later one is ignored. Example: two run folders whose
            // first aligned reads use 151 and 101 cycles give 151.
            foreach (var runInfo in RTARunInfo)
            {
                var counter = 1;
                //add the reads we are going to align
                for (var i = 0; i < runInfo.Run.Reads.Count; i++)
                {
                    var read = runInfo.Run.Reads[i];
                    // AlignReadNumbers holds 1-based read positions from RunInfo, hence i + 1.
                    // Reads not chosen for alignment, including index reads, do not advance
                    // counter.
                    if (!AnalysisInfo.AlignReadNumbers.Contains(i + 1)) continue;
                    if (counter == 1) maxLength1 = Math.Max(maxLength1, read.UsedCycleCount);
                    if (counter == 2) maxLength2 = Math.Max(maxLength2, read.UsedCycleCount);
                    ++counter;
                }
            }
            var retVal = new List<int> {maxLength1};
            // A second length is returned only for paired data. With no aligned reads at all the
            // result is the single value 0.
            if (maxLength2 > 0) retVal.Add(maxLength2);
            return retVal;
        }

        public int Run(IWorkflowParameters parameters, out string errorMessage)
        {
            // Returns 0 on success and -1 when anything throws. The exception text also goes into
            // errorMessage and into the saved job information.
            var retVal = 0;
            _fileCopier = null;
            errorMessage = string.Empty;
            try
            {
                var logWriter = new Logger();
                logWriter.SetLogFileName(parameters.LogName);
                logWriter.SetErrorFileName(parameters.ErrorLogName);
                logWriter.SetLoggingDirectory(parameters.RunFolder);
                logWriter.Start(parameters.RunFolder);
                // The logger has to be attached first, because everything after this point reports
                // through OnLog and OnError, which forward to it.
                AddLogger(logWriter);


                // The step-name checkpoints are removed from ConfigParameters before the
                // configuration is built, so IsisConfiguration.GetConfiguration never receives
                // them as settings.
                if (parameters.ConfigParameters.ContainsKey("StartFromStepName"))
                {
                    Checkpointing.StartFromStepName = parameters.ConfigParameters["StartFromStepName"];
                    parameters.ConfigParameters.Remove("StartFromStepName");
                }
                if (parameters.ConfigParameters.ContainsKey("EndWithStepName"))
                {
                    Checkpointing.EndWithStepName = parameters.ConfigParameters["EndWithStepName"];
                    parameters.ConfigParameters.Remove("EndWithStepName");
                }

                var config = IsisConfiguration.GetConfiguration(parameters.ConfigParameters);

                // RunJob exists from here on. A failure after this line is recorded in this job's
                // Error in the catch block rather than in a fresh job record.
                RunJob = new AnalysisJobInfo(parameters.RunFolder, Application.ProductVersion, parameters.ForceAlignmentDir);

                Type analysisTypeObject = this.GetType();
                var AnalysisSoftwareVersion = System.Windows.Forms.Application.ProductVersion;

                try
                {
                    double physicalRAM = MachineInfo.TotalPhysicalMemoryGB();
                    logWriter.WriteToLog(String.Format("System {0} with {1} cores and {2:F1} GB of RAM", System.Environment.MachineName, MachineInfo.GetPhysicalProcessorCoreCount(), physicalRAM));
                    // A machine with less than 8 GB reports an error but the run continues. Any
                    // failure while querying machine information is swallowed, so it cannot stop
                    // the analysis.
                    if (physicalRAM < 8.0)
                    {
                        OnError(String.Format("Error: Physical memory ({0:F1} GB) is very low; analysis on this system is not supported.", physicalRAM));
                    }
                }
                catch
                {
                }
                logWriter.WriteToLog("Workflow: " + System.Reflection.Assembly.GetAssembly(analysisTypeObject).GetName()
                        .ToString() + " " + AnalysisSoftwareVersion);

                Config = config;
                SerializedWorkerData = parameters.SerializedWorkerData;
                // Without worker data, the sheet comes from SampleSheet.csv in the run folder and
                // is loaded with the derived workflow's sample and sheet types. With worker data,
                // the sheet comes from the deserialized WorkerData.
                if (SerializedWorkerData == null)
                {
                    string sampleSheetPath = Path.Combine(RunJob.RunFolder, "SampleSheet.csv");
                    Sheet = SampleSheet.LoadSampleSheetWithRename(sampleSheetPath, SampleType, this.RequireSample, SampleSheetType,
                        new SampleSheet.ErrorHandler(OnError), new SampleSheet.ErrorHandler(OnLog));
                    GetCandidateRunInformation(RunJob, false);
                }
                else
                {
                    // The bytes are copied into a MemoryStream and the stream is rewound to
                    // position 0, because protobuf deserialization reads from the current
                    // position.
                    var ms = new MemoryStream();
                    ms.Write(SerializedWorkerData, 0, SerializedWorkerData.Length);
                    ms.Position = 0;
                    var data = Serializer.Deserialize<WorkerData>(ms);
                    Sheet = data.SampleSheet;
                    GetCandidateRunInformation(RunJob, false, null);
                }

                GetSettingsFromSampleSheet();       // Needs RunInfo and SampleSheet - populates RunInfo with RunScan settings

                Checkpointing.AnalysisCheckpoint = parameters.StartCheckpoint;
                Checkpointing.AnalysisStopPoint = parameters.StopCheckpoint;
                // Needs the sample sheet settings already applied, since derived workflows may
                // read them.
                RunJob.Workflow.Analysis = GetWorkflowName();

                //QA definition used in sample sheet requires this to be set below
                string clusterQueueName = RunJob.Workflow.WorkflowSettings.ClusterQueueName;
                // A queue name from the sheet overrides the configuration. "none" in any case
                // turns cluster mode off, any other name turns it on with that queue, and no
                // setting leaves Config as loaded.
                if (clusterQueueName != null)
                {
                    if (clusterQueueName.ToLower() == "none")
                    {
                        config.UseCluster = false;
                    }
                    else
                    {
                        config.ClusterQueueName = clusterQueueName;
                        config.UseCluster = true;
                    }
                }
                if (config.UseCluster)
                {
                    OnLog("Running in multi-node (SGE) mode");
                }
                else
                {
                    OnLog("Running in single-node mode");
                }
                string readyForSecondary = Path.Combine(parameters.RunFolder, "QueuedForAnalysis.txt");
                // Marker file in the run folder, written only if it is not already there.
                if (!File.Exists(readyForSecondary)) CreateEventFile(readyForSecondary, null);

                string copyPath = GetFileCopyFolder();
                if (copyPath != null)
                {
                    // Copier log messages go to the worker log when one is attached, otherwise to
                    // the console. The Error handler is bound to the logger that exists now.
                    _fileCopier = new FileCopyWorker(copyPath, ShouldWeCreateSymbolicLinks());
                    _fileCopier.RunInfo = RunJob;
                    _fileCopier.FileCopyWaitFinishTimeInSeconds = Config.FileCopyWaitFinishTimeInSeconds;
                    _fileCopier.Log += (string message, int y) =>
                    {
                        if (_logWriter != null) _logWriter.WriteToLog(message);
                        else Console.WriteLine(message);
                    };
                    _fileCopier.Error += new ErrorHandler(_logWriter.WriteErrorToLog);
                    _fileCopier.Start("Copier");
                }

                // Resource limits are set from the effective thread count before InternalExecute
                // launches any external work.
                TaskResourceRequirements.InitializeAvailableResources(RunJob.Workflow.WorkflowSettings.MaximumThreadCount, config);

                InternalExecute();

                DateTime copyStartTime = DateTime.Now;
                // Polls once a second until copying finishes. After
                // FileCopyWaitFinishTimeInSeconds it reports an error and stops waiting, and the
                // finally block then stops the copier.
                while (_fileCopier != null && !_fileCopier.IsCopyComplete())
                {
                    if (DateTime.Now.Subtract(copyStartTime).TotalSeconds > _fileCopier.FileCopyWaitFinishTimeInSeconds)
                    {
                        OnError(String.Format("Copy thread has taken too long (over {0} seconds) - aborting", _fileCopier.FileCopyWaitFinishTimeInSeconds));
                        break;
                    }
                    Console.WriteLine("(Waiting for file copy to complete...)");
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                // A JobFailedException is logged by its message only; any other exception is
                // logged with its full ToString(), including the stack.
                errorMessage = String.Format("Analysis terminated with error: {0}", e.Message);
                if (e is JobFailedException)
                {
                    OnError(String.Format("Analysis terminated with error: {0}", e.Message));
                }
                else
                {
                    OnError(String.Format("Analysis terminated with error: {0}", e.ToString()));
                }

                if (RunJob != null)
                {
                    // An Error already set inside InternalExecute is kept, because it is more
                    // specific than the rethrown exception message.
                    if (RunJob.Error == null) RunJob.Error = e.Message;
                    SaveCompletedJobInfo(RunJob);
                }
                else // (RunJob == null)
                {
                    // Create the internal tab-separated-variable file for this request.
                    var jobInfo = new AnalysisJobInfo(parameters.RunFolder, Assembly.GetExecutingAssembly().GetName()
                        .Version.ToString(), parameters.ForceAlignmentDir)
                    {
                        Error = e.Message
                    };
                    // Saving the completed job info may do a copy of the files to network directories as well.
                    SaveCompletedJobInfo(RunJob = jobInfo);
                }

                retVal = -1;
            }
            finally
            {
                // Runs on success and on failure, so background threads never outlive Run.
                if (_fileCopier != null) _fileCopier.Stop();
                if (_logWriter != null) _logWriter.Stop();
            }
            return retVal;
        }

        /// <summary>
        /// Stops any threads in progress
        /// </summary>
        public void StopThreads()
        {
            // Same shutdown as Run's finally, for callers that stop a worker from outside.
            if (_fileCopier != null) _fileCopier.Stop();
            if (_logWriter != null) _logWriter.Stop();
        }

        /// <summary>
        /// Checks to see if the job should start from this step based on checkpoints provided in the
        /// parameters.  Used when test harness is running pipeline from the middle.
        /// </summary>
        /// <param name="stepNumber"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        protected bool StartJobStep(string message)
        {
            // Numbers the step automatically as one past the last step started, so a workflow only
            // has to call this in order.
            return StartJobStep(JobStep.StepNumber + 1, message);
        }

        protected bool StartJobStep(int stepNumber, string message)
        {
            // The step is recorded in AllJobSteps even when it will be skipped, so the "Valid
            // checkpoints are" listings can show every step. It returns false to tell the caller
            // to skip the step.
            JobStep.StepNumber = stepNumber;
            JobStep.AllJobSteps.Add(JobStep.StepNumber, message);

            // Steps up to and including the start checkpoint are skipped. Example: with
            // AnalysisCheckpoint 3, steps 1-3 return false, and step 4 runs and clears the
            // checkpoint so all later steps run.
            if (Checkpointing.AnalysisCheckpoint >= stepNumber) return false;
            // Named starts skip every step until one whose message matches, ignoring case. A null
            // message never matches, so a step with a null message is started.
            if (Checkpointing.StartFromStepName != null && message != null &&
                String.Compare(Checkpointing.StartFromStepName, message, true) != 0) return false;

            JobStep.StepName = message;
            JobStep.CurrentStepMessage = string.Format("Step {0} of {1} : {2}", stepNumber,
                JobStep.NumberOfSteps, message);
            JobStep.StepStartTime = DateTime.Now;
            OnLog(JobStep.CurrentStepMessage);
            // Clearing both start markers once a step runs is what lets every later step start. It
            // also lets InternalExecute detect a start checkpoint that was never reached.
            Checkpointing.AnalysisCheckpoint = -1;
            Checkpointing.StartFromStepName = null;

            //PreRunSummary.txt use to contain checkpoint information
            string checkpointPath = Path.Combine(AnalysisInfo.AlignmentFolder, "Checkpoint.txt");
            try
            {
                using (var fs = new FileStream(checkpointPath, System.IO.FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                using (var sw = new StreamWriter(fs))
                {
                    // Writes stepNumber-1, the last finished step, so LoadAnalysisCheckpoint on a
                    // rerun skips to this step. The step name on the second line is informational;
                    // only the first line is read back.
                    sw.WriteLine("{0}", (stepNumber - 1));
                    sw.WriteLine(JobStep.StepName);
                }
            }
            catch
            {
                // Failing to write the checkpoint is reported but does not stop the step.
                OnError("Error updating analysis checkpoint - continuing");
            }


            return true;
        }

        //Intialize for an analysis process called in activity analysis
        public void Initialize(string analysisFolder)
        {
            // Must run after RunJob exists and before anything that uses AnalysisInfo.
            IntensitiesFolder = IsisFilePaths.GetDefaultFolderPath(RunJob, "Intensities");

            BaseCallsFolder = IsisFilePaths.GetDefaultFolderPath(RunJob, "BaseCalls");
            var sampleSheetPath = Path.Combine(BaseCallsFolder, "SampleSheet.csv");
            // Removes a SampleSheet.csv left in BaseCalls so it is not taken for the sheet of this
            // run.
            Utilities.SafeDelete(sampleSheetPath);

            // GetAnalysisInfo also sets RunJob.AlignmentFolder and creates the alignment and
            // logging folders.
            AnalysisInfo = GetAnalysisInfo(RunJob.Workflow, analysisFolder);
            if (!Directory.Exists(RunJob.CopyQueueFolder))
                Directory.CreateDirectory(RunJob.CopyQueueFolder);
        }

        //gets information about the run info from run info
        private void ValidateRunInfo(RunInfo info, string filePath)
        {
            // This should never happen.
            if (info == null || info.Run == null)
            {
                // Names the file in the message so the user can see which run folder is bad.
                throw new ApplicationException(string.Format("Missing or bad RunInfo.xml file at {0}", filePath));
            }
            
            // This isn't an error in the case of the HiSeq.
            if (info.Run.FlowcellLayout == null)
            {
                throw new ApplicationException(string.Format("Missing FlowcellLayout in RTA RunInfo.xml at {0}", filePath));
            }
        }


        /// <summary>
        /// Gets algorithm settings from sample sheet, and apply them to run job 
        /// This is called after loading run settings from job info, and provides a way for users
        /// to override for individual run folders.  If reanalyzing, then we expect these values are also set (in case they were modified)
        /// </summary>
        /// <returns></returns>
        protected void GetSettingsFromSampleSheet()
        {
            // Order matters. The variant caller is settled first because SetDefaultVariantFilters
            // bases its defaults on it, and the sample sheet overrides are applied last so they
            // win over both defaults and workflow-specific values.
            GetCoreSampleSheetSettings();
            SetDefaultVariantFilters();
            OverrideSettingsAllWorkflows();
            OverrideWorkflowSettingsFromSampleSheet();
            OverrideVariantFiltersFromSampleSheet();
        }

        /// <summary>
        /// Hook for derived workflows to read their own [Settings] keys; it does nothing by
        /// default.
        /// </summary>
        protected virtual void OverrideWorkflowSettingsFromSampleSheet()
        {
        }

        /// <summary>
        /// Hook applied right after the generic default filters, so a workflow can change defaults
        /// that sample sheet overrides may still replace.
        /// </summary>
        protected virtual void SetWorkflowSpecificVariantFilters(VariantCallingFilterSettings filters)
        {
        }

        /// <summary>
        /// Hook called during core settings, after the variant caller is chosen.
        /// </summary>
        protected virtual void SetWorkflowSpecificAligner()
        {
        }

        /// <summary>
        ///     Get the default genome path(s) - allows derived workflows to vary the genome path settings
        /// </summary>
        /// <returns></returns>
        protected virtual string[] GetGenomePaths()
        {
            // Genome folders come from the sheet's samples, resolved against the configured genome
            // root. They are logged as one space-separated line.
            var ret = Sheet.GetGenomes(Config.GenomePath);
            var builder = new StringBuilder("Genome folders: ");
            foreach (var path in ret)
            {
                builder.Append(path);
                builder.Append(" ");
            }
            OnLog(builder.ToString());
            return ret;
        }

        /// <summary>
        ///     Get the default variant caller - allows derived workflows to vary caller defaults
        /// </summary>
        /// <returns></returns>
        protected virtual SupportedVariantCallers GetDefaultVariantCaller()
        {
            return Config.DefaultVariantCaller;
        }

        /// <summary>
        /// A key passes if the shared settings list knows it. Otherwise it is compared, ignoring
        /// case, with the value of each field in FieldNames read from SampleSheetSettingNames.
        /// Those fields must belong to that object's type, or GetValue throws.
        /// </summary>
        protected bool IsValidSampleSheetSetting(string key, FieldInfo[] FieldNames)
        {
            var isValid = SampleSheetUtils.IsValidSampleSheetSetting(key);
            if (!isValid)
            {
                // Must also use each derived class' set of custom names...
                foreach (FieldInfo info in FieldNames)
                {
                    if (info.GetValue(SampleSheetSettingNames).ToString().ToLowerInvariant() == key.ToLowerInvariant())
                        isValid = true;
                }
            }
            return isValid;
        }

        /// <summary>
        ///     check if sample sheet contains unused but potentially valid settings
        //       This is being added to catch the case of a mis-spelled [Setting] key
        /// </summary>
        private void ValidateSampleSheetSettings()
        {
            // Always prepare the initial list...
            var FieldNames = new FieldInfo[0];
            // Can only grab custom names if class provides a CustomSettings list...
            if (SampleSheetSettingNames != null) FieldNames = SampleSheetSettingNames.GetType().GetFields();
            // Unknown keys only produce an error message and are otherwise ignored, so a misspelt
            // setting never stops the run.
            foreach (var key in Sheet.Settings.Keys)
            {
                var isValid = IsValidSampleSheetSetting(key, FieldNames);
                if (!isValid)
                {
                    OnError(string.Format(
                        "Unexpected setting '{0}' found in [Settings] section of sample sheet.  This setting will be ignored",
                        key));
                }
            }
        }

        protected void AddLogger(Logger logger)
        {
            // The Log lambda reads _logWriter each time it runs and falls back to the console when
            // it is null. The Error delegate is bound to this logger instance at the moment of
            // subscription.
            this._logWriter = logger;
            this.Log +=
                (string message, int y) =>
                {
                    if (_logWriter != null) _logWriter.WriteToLog(message);
                    else Console.WriteLine(message);
                };
            this.Error += new ErrorHandler(_logWriter.WriteErrorToLog);
        }

        private void GetCoreSampleSheetSettings()
        {
            //Gather important data
            SecondaryAnalysisWorkflow workflow = RunJob.Workflow;

            //determine neRunJob.Workflow.WorkflowSettings
            SupportedVariantCallers defaultVC = GetDefaultVariantCaller();
            // The default caller comes from configuration unless a workflow overrides
            // GetDefaultVariantCaller. The sheet's "variantcaller" value, matched ignoring case,
            // can replace it.
            RunJob.Workflow.WorkflowSettings.VariantCaller = defaultVC;
            string vcString = Sheet.GetStringSetting("variantcaller");
            if (!string.IsNullOrEmpty(vcString))
            {
                // Several spellings map to one caller; for example "starling" and "starling2" both
                // select Starling. Any unlisted value throws, so a typo stops the job instead of
                // silently using the default.
                switch (vcString.ToLowerInvariant())
                {
                    case "none":
                        workflow.WorkflowSettings.VariantCaller = SupportedVariantCallers.None;
                        break;
                    case "gatk":
                        workflow.WorkflowSettings.VariantCaller = SupportedVariantCallers.Gatk;
                        break;
                    case "starling":
                    case "starling2":
                        workflow.WorkflowSettings.VariantCaller = SupportedVariantCallers.Starling;
                        break;
                    case "somatic":
                    case "pisces":
                        workflow.WorkflowSettings.VariantCaller = SupportedVariantCallers.SomaticVariantCaller;
                        break;
                    case "freebayes":
                        workflow.WorkflowSettings.VariantCaller = SupportedVariantCallers.FreeBayes;
                        break;
                    default:
                        throw new Exception(string.Format("Error: Unknown variant caller '{0}'", vcString));
                }
            }
            //still support old format of VariantCaller = None
            if (defaultVC == SupportedVariantCallers.None)
            {
                // A default of None wins over the sheet. Example: default None with sheet value
                // "pisces" still ends as None.
                workflow.WorkflowSettings.VariantCaller = SupportedVariantCallers.None;
            }

            SetWorkflowSpecificAligner();

            foreach (var key in Sheet.Settings.Keys)
            {
                // Each key beginning with CustomExecutablePath registers a path under the
                // lowercased remainder of the key. Example: "CustomExecutablePathBwa" maps "bwa"
                // to its value, which Utilities.GetExecutablePath can later look up.
                if (key.ToLowerInvariant().StartsWith("customexecutablepath"))
                {
                    string file = key.Substring("CustomExecutablePath".Length).ToLowerInvariant();
                    workflow.WorkflowSettings.CustomExecutablePaths[file] = Sheet.Settings[key];
                }
            }
        }

        /// <summary>
        /// Trims each adapter in place, so the caller's list holds the trimmed values, and accepts
        /// only A, C, G and T in either case. A null list is ignored. An empty string passes,
        /// because there are no characters to test.
        /// </summary>
        private void ValidateAdapterSequences(List<string> adapters)
        {
            if (adapters == null)
            {
                return;
            }
            for (int i = 0; i < adapters.Count; ++i)
            {
                string adapter = adapters[i];
                adapter = adapter.Trim();
                adapters[i] = adapter;
                foreach (char b in adapter)
                {
                    switch (b)
                    {
                        case 'A':
                        case 'a':
                        case 'C':
                        case 'c':
                        case 'G':
                        case 'g':
                        case 'T':
                        case 't':
                            break;
                        default:
                            throw new Exception(string.Format(
                                "Error in sample sheet: Illegal character '{0}' in adapter sequence '{1}'; please correct the adapter trimming [Settings]",
                                b, adapter));
                    }
                }
            }
        }

        private bool IsNovaRun()
        {
            try
            {
                //check intensities folder for bci
                List<string> runFolders = Sheet.GetSourceRunFolders();
                string intensitiesFolder = Path.Combine(new string[]{runFolders[0],"Data","Intensities","BaseCalls","L001"});
                if (!Directory.Exists(intensitiesFolder))
                {
                    return false;
                }
                string[] filesInIntensitiesFolder = Directory.GetFiles(intensitiesFolder);
                foreach (string aFile in filesInIntensitiesFolder)
                {
                    if (Path.GetExtension(aFile) == ".bci")
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error checking for nova run:");
                Console.WriteLine(ex.ToString());
                return false;
            }
        }

        private void OverrideSettingsAllWorkflows()
        {
            // Adapter lists may be separated by '+' or ';'. Example: "AGATC+CTGTC" gives two
            // adapters.
            const char adapterSplitter = '+';
            const char adapterSplitter2 = ';';
            char[] delims = { adapterSplitter, adapterSplitter2 };

            //Gather important data
            SecondaryAnalysisWorkflow workflow = RunJob.Workflow;

            string s = Sheet.GetStringSetting("adapter");
            if (!string.IsNullOrEmpty(s))
            {
                workflow.WorkflowSettings.AdapterSequences = s.Split(delims).ToList();
            }

            s = Sheet.GetStringSetting("adapterread2");
            // Without an "adapterread2" setting, read 2 shares the same list object as read 1, so
            // both reads use the read 1 adapters and any change to one list shows in both.
            workflow.WorkflowSettings.AdapterSequences2 = !string.IsNullOrEmpty(s) ? s.Split(delims).ToList() : workflow.WorkflowSettings.AdapterSequences;

            ValidateAdapterSequences(workflow.WorkflowSettings.AdapterSequences);
            ValidateAdapterSequences(workflow.WorkflowSettings.AdapterSequences2);

            bool overrideVal;
            bool found = Sheet.GetBooleanSetting("trimfastq", out overrideVal);
            // Trimming can only be switched by the sheet when some adapter exists. With no
            // adapters, the existing TrimFastq value stays as it was.
            if (found)
            {
                // If there were no adapters found...Don't try to trim...
                if ((workflow.WorkflowSettings.AdapterSequences != null && workflow.WorkflowSettings.AdapterSequences.Count > 0) ||
                     (workflow.WorkflowSettings.AdapterSequences2 != null && workflow.WorkflowSettings.AdapterSequences2.Count > 0))
                {
                    workflow.WorkflowSettings.TrimFastq = overrideVal;
                }
            }

            // Fill in the optional override strings (assume they might also be empty to make sure the defaults are used...)
            string overrideStr = Sheet.GetStringSetting("bwaalignoptions");
            // Empty strings are stored as null so the aligner and caller wrappers fall back to
            // their own defaults.
            workflow.WorkflowSettings.AdditionalBwaAlignOptions = !string.IsNullOrEmpty(overrideStr) ? overrideStr : null;

            overrideStr = Sheet.GetStringSetting("bwasamoptions");
            workflow.WorkflowSettings.AdditionalBwaSamOptions = !string.IsNullOrEmpty(overrideStr) ? overrideStr : null;

            overrideStr = Sheet.GetStringSetting("gatkoptions");
            workflow.WorkflowSettings.AdditionalGatkOptions = !string.IsNullOrEmpty(overrideStr) ? overrideStr : null;

            overrideStr = Sheet.GetStringSetting("isaacoptions");
            workflow.WorkflowSettings.AdditionalIsaacOptions = !string.IsNullOrEmpty(overrideStr) ? overrideStr : null;

            overrideStr = Sheet.GetStringSetting("starlingoptions");
            workflow.WorkflowSettings.AdditionalStarlingOptions = !string.IsNullOrEmpty(overrideStr) ? overrideStr : null;

            //overrides for reverseComplement
            found = Sheet.GetBooleanSetting("reversecomplement", out overrideVal);
            if (found)
            {
                workflow.WorkflowSettings.ReverseComplement = overrideVal;
            }

            //overrides for read trim Quality Score LEvel
            int overrideIntVal;
            found = Sheet.GetIntegerSetting("qualityscoretrim", out overrideIntVal);
            if (found)
            {
                workflow.WorkflowSettings.ReadTrimQualityScoreLevel = overrideIntVal;
            }

            //overrides for Max Thread Count
            found = Sheet.GetIntegerSetting("maximumthreadcount", out overrideIntVal);
            if (found)
            {
                workflow.WorkflowSettings.MaximumThreadCount = overrideIntVal;
            }

            //overrides for input FASTQ
            bool useExisting = false;
            string inputFastq = Sheet.GetStringSetting("fastqinput");
            // "useexisting" is accepted as a value besides true and false. Either form marks
            // FastQInput, which makes InternalExecute skip loading run and tile information.
            if (!string.IsNullOrEmpty(inputFastq) && inputFastq.ToLowerInvariant() == "useexisting")
            {
                useExisting = true;
                found = true;
            }
            else
            {
                found = Sheet.GetBooleanSetting("fastqinput", out useExisting);
            }

            if (found)
            {
                workflow.WorkflowSettings.FastQInput = useExisting;
            }

            //overrides for per tile fastq stats use in eland
            found = Sheet.GetBooleanSetting("pertilestats", out useExisting);
            if (found)
            {
                workflow.WorkflowSettings.ComputePerTileStats = useExisting;
            }

            //compress bams overrides
            found = Sheet.GetBooleanSetting("compressbam", out useExisting);
            if (found)
            {
                workflow.WorkflowSettings.CompressBam = useExisting;
            }

            // Post Run Command
            string overridePath = Sheet.GetStringSetting("postruncommand");
            if (!string.IsNullOrEmpty(overridePath))
            {
                workflow.WorkflowSettings.PostRunCommand = overridePath;
            }

            //variant annotation overrides
            workflow.WorkflowSettings.VarCallerSettings.Annotation = Config.VariantAnnotation;        // Initial Default setting is from the configuration
            string s1 = Sheet.GetStringSetting("variantannotation");
            if (!string.IsNullOrEmpty(s1))
            {
                switch (s1.ToLowerInvariant())
                {
                    case "none":
                        workflow.WorkflowSettings.VarCallerSettings.Annotation = SupportedVariantAnnotators.None;
                        break;
                    case "mars":
                        workflow.WorkflowSettings.VarCallerSettings.Annotation = SupportedVariantAnnotators.Mars;
                        break;
                    case "watson":
                    case "ias":
                    case "iasremote":
                        workflow.WorkflowSettings.VarCallerSettings.Annotation = SupportedVariantAnnotators.Watson;
                        break;
                    case "iaslocal":
                    case "localias":
                        workflow.WorkflowSettings.VarCallerSettings.Annotation = SupportedVariantAnnotators.LocalIAS;
                        break;
                    case "svannotate":
                        throw new Exception("Error: Invalid setting for VariantAnnotation. Cannot be SVAnnotate");
                }
            }

            //IAS Source
            string iasSource = Sheet.GetStringSetting("ias");
            if (!string.IsNullOrEmpty(iasSource))
            {
                workflow.WorkflowSettings.VarCallerSettings.AnnotationSource = iasSource;
            }

            //IAS Version
            string iasVersion = Sheet.GetStringSetting("iasversion");
            if (!string.IsNullOrEmpty(iasVersion))
            {
                workflow.WorkflowSettings.VarCallerSettings.IASDatabaseVersion = iasVersion;
            }

            bool annotateHGMD;
            found = Sheet.GetBooleanSetting("annotatehgmd", out annotateHGMD);
            if (found)
            {
                workflow.WorkflowSettings.VarCallerSettings.AnnotateHGMD = annotateHGMD;
            }

            string skipAnnotationForVariantFilter = Sheet.GetStringSetting("skipannotationforvariantfilter");
            if (!string.IsNullOrEmpty(skipAnnotationForVariantFilter))
            {
                // The list may be separated by ';', ',' or ':'. Split always returns at least one
                // element, so a non-empty setting always replaces the previous list.
                var annotationStringsToIgnore = skipAnnotationForVariantFilter.Split(new char[] { ';', ',', ':' }).ToList();
                if (annotationStringsToIgnore != null && annotationStringsToIgnore.Count > 0)
                {
                    workflow.WorkflowSettings.VarCallerSettings.SkipAnnotationForVariantFilter = annotationStringsToIgnore;
                }
            }

            //IAS Filenames
            string annotationConfig = Sheet.GetStringSetting("annotationconfig");
            if (!string.IsNullOrEmpty(annotationConfig))
            {
                workflow.WorkflowSettings.VarCallerSettings.AnnotationConfig = annotationConfig;
            }

            //dbSNP Version
            string dbSnpVersion = Sheet.GetStringSetting("dbsnpversion");
            if (!string.IsNullOrEmpty(dbSnpVersion))
            {
                workflow.WorkflowSettings.VarCallerSettings.DbSNPVersion = dbSnpVersion;
            }

            // BAM Summary Method
            overridePath = Sheet.GetStringSetting("bamsummarymethod");
            if (!string.IsNullOrEmpty(overridePath))
            {
                // This value is written into the shared configuration, not the workflow settings,
                // so it affects every later reader of Config.
                Config.BamSummaryMethod = overridePath;
            }

            // Cluster Queue Name
            overridePath = Sheet.GetStringSetting("clusterqueuename");
            if (!string.IsNullOrEmpty(overridePath))
            {
                // Read back by Run right after settings are applied, to choose between single-node
                // and cluster mode.
                workflow.WorkflowSettings.ClusterQueueName = overridePath;
            }
        }

        private void SetDefaultVariantFilters()
        {
            var workflow = RunJob.Workflow;
            var filters = workflow.WorkflowSettings.VarCallerSettings.Filters;

            // Defaults depend on the workflow and the chosen variant caller, plus the configured
            // quality and repeat cutoffs. That is why this runs after GetCoreSampleSheetSettings.
            filters.SetDefaultVariantFilters(workflow, workflow.WorkflowSettings.VariantCaller,
                Config.VariantFilterQualityCutoff, Config.IndelRepeatFilterCutoff);
            SetWorkflowSpecificVariantFilters(filters);
        }

        /// <summary>
        /// Each filter changes only when its key is present and parses, so an absent key keeps the
        /// default set earlier.
        /// </summary>
        private void OverrideVariantFiltersFromSampleSheet()
        {
            bool overrideBoolVal;
            int overrideIntVal;
            float overrideFloatVal;

            var workflow = RunJob.Workflow;
            var filters = workflow.WorkflowSettings.VarCallerSettings.Filters;

            //overrides for variant filtering
            bool found = Sheet.GetBooleanSetting("filteroutsinglestrandvariants", out overrideBoolVal);
            if (found)
            {
                filters.FilterOutSingleStrandVariants = overrideBoolVal;
            }

            found = Sheet.GetIntegerSetting("indelrepeatfiltercutoff", out overrideIntVal);
            if (found)
            {
                filters.IndelRepeatFilterCutoff = overrideIntVal;
            }

            found = Sheet.GetIntegerSetting("minimumcoveragedepth", out overrideIntVal);
            if (found)
            {
                filters.MinimumDepthCutoff = overrideIntVal;
            }

            found = Sheet.GetIntegerSetting("minqscore", out overrideIntVal);
            if (found)
            {
                filters.MinQScore = overrideIntVal;
            }

            found = Sheet.GetFloatSetting("strandbiasfilter", out overrideFloatVal);
            if (found)
            {
                filters.StrandBiasFilterCutoff = overrideFloatVal;
            }

            found = Sheet.GetFloatSetting("variantfrequencyemitcutoff", out overrideFloatVal);
            if (found)
            {
                filters.VariantFrequencyEmitCutoff = overrideFloatVal;
            }

            found = Sheet.GetFloatSetting("variantfrequencyfiltercutoff", out overrideFloatVal);
            if (found)
            {
                filters.VariantFrequencyFilterCutoff = overrideFloatVal;
            }

            found = Sheet.GetIntegerSetting("variantqualityemitcutoff", out overrideIntVal);
            if (found)
            {
                filters.MinimumQualityEmitCutoff = overrideIntVal;
            }

            string model = Sheet.GetStringSetting("variantcallerqualitymodel");
            if (!string.IsNullOrEmpty(model))
            {
                filters.QualityModel = model;
            }

            //Starling filter overrides
            found = Sheet.GetBooleanSetting("variantcalleronlyuseproperpairs", out overrideBoolVal);
            if (found)
            {
                filters.OnlyUseProperPairs = overrideBoolVal;
            }

            found = Sheet.GetBooleanSetting("variantcallphasedsnp", out overrideBoolVal);
            {
                if (found)
                {
                    filters.CallPhasedSNVs = overrideBoolVal;
                }
            }

            found = Sheet.GetIntegerSetting("variantcallphasedsnp_maxlength", out overrideIntVal);
            if (found)
            {
                filters.MaxSizePhasedSNV = overrideIntVal;
            }
            // Both "variantfilterqualitycutoff" and "variantminimumgqcutoff" set MinimumGQCutoff.
            // The later one is applied second, so it wins when both appear.
            found = Sheet.GetIntegerSetting("variantfilterqualitycutoff", out overrideIntVal);
            if (found)
            {
                filters.MinimumGQCutoff = overrideIntVal;
            }

            found = Sheet.GetIntegerSetting("variantminimumgqcutoff", out overrideIntVal);
            if (found)
            {
                filters.MinimumGQCutoff = overrideIntVal;
            }

            found = Sheet.GetIntegerSetting("variantminimumqualcutoff", out overrideIntVal);
            if (found)
            {
                filters.MinimumQualCutoff = overrideIntVal;
            }

            found = Sheet.GetFloatSetting("variantminimummqcutoff", out overrideFloatVal);
            if (found)
            {
                filters.MinimumMQCutoff = overrideFloatVal;
            }

            found = Sheet.GetFloatSetting("variantminimumqdcutoff", out overrideFloatVal);
            if (found)
            {
                filters.MinimumQDCutoff = overrideFloatVal;
            }

            found = Sheet.GetFloatSetting("variantminimumgqxcutoff", out overrideFloatVal);
            if (found)
            {
                filters.MinimumGQXCutoff = overrideFloatVal;
            }
        }

        private string GetLastAnalysisFolder()
        {
            // Looks only at Data/Intensities/BaseCalls under the run folder and returns null when
            // that folder or any Alignment folder is missing.
            var baseCallsFolder = Path.Combine(RunJob.RunFolder, "Data");
            baseCallsFolder = Path.Combine(baseCallsFolder, "Intensities");
            baseCallsFolder = Path.Combine(baseCallsFolder, "BaseCalls");
            if (!Directory.Exists(baseCallsFolder)) return null;
            string[] paths = Directory.GetDirectories(baseCallsFolder);
            int maxReanalysisCount = 0;
            foreach (string path in paths)
            {
                string folderName = Path.GetFileName(path);
                // "Alignment" counts as number 1 and "AlignmentN" as N, taken from the text after
                // the 9 characters of "Alignment". A suffix that is not a number is ignored.
                // Example: Alignment, Alignment2 and Alignment5 give Alignment5.
                if (folderName == "Alignment")
                {
                    maxReanalysisCount = Math.Max(maxReanalysisCount, 1);
                }
                else if (folderName.IndexOf("Alignment") == 0)
                {
                    int reanalysisCount;
                    bool found = int.TryParse(folderName.Substring(9), out reanalysisCount);
                    if (found) maxReanalysisCount = Math.Max(reanalysisCount, maxReanalysisCount);
                }
            }
            if (maxReanalysisCount == 0) return null;
            return Path.Combine(baseCallsFolder, maxReanalysisCount == 1 ? 
                "Alignment" : string.Format("Alignment{0}", maxReanalysisCount));
        }

        private void SetAlignedReads(SecondaryAnalysisWorkflow workflow, string analysisFolder)
        {
            // Reads shorter than this minimum are not aligned. The aligner choice below can raise
            // it.
            int minReadLength = Config.MinimumAlignReadLength;
            if (workflow.ResequencingSettings != null)
            {
                SupportedAligners aligner = workflow.ResequencingSettings.Aligner;
                // Genome metadata is built here only for resequencing workflows. An existing index
                // is used when the aligner is Bwa.
                bool useExistingIndex = (aligner == SupportedAligners.Bwa);
                AnalysisInfo.GenomeInfo = SequenceUtilities.GetGenomeMetadata(AnalysisInfo.GenomeFolders,
                    Config.TempFolder,true,useExistingIndex,false);
                if (aligner == SupportedAligners.Isaac)
                //isaax seed length can be overlapping/split, or unsplit.  It has to be the maximum of the seeds in
                //that case it is considered unsplit and therefore can't overlap.  This only applies to no reseeding (align step) case.
                //post realignment and seeding, run folders are reorganized such that the seeds have a length of min(seed length, read length)
                {
                    //have seeds from isaac alignment in folders based on the seed length, if the seed length
                    //was split, have them be of length of read, not of length of seed
                    int seedLength = 32;
                    // With this aligner, reads shorter than the seed length from the sheet are not
                    // aligned, so the seed length raises the minimum read length.
                    Sheet.GetIntegerSetting("isaacseedlength", out seedLength);
                    minReadLength = Math.Max(minReadLength, seedLength);
                }
            }
            // Aligned reads are chosen from the first run folder only, so every run folder is
            // treated as having the same read layout.
            AnalysisInfo.AlignReadNumbers = GetAlignReadNumbers(RTARunInfo[0],minReadLength);
            // A FASTQ-only workflow accepts reads of any length when none reach the minimum, so
            // short runs still produce FASTQ files.
            if (AnalysisInfo.AlignReadNumbers.Count == 0 && workflow.Analysis == "GenerateFASTQ")
            {
                AnalysisInfo.AlignReadNumbers = GetAlignReadNumbers(RTARunInfo[0], 1);
            }
            // Read 1 is always reported; read 2 is added only when two reads are aligned.
            AnalysisInfo.ReportAlignReadNumbers = new List<int>() { 1 };
            if (AnalysisInfo.AlignReadNumbers.Count > 1)
            {
                AnalysisInfo.ReportAlignReadNumbers.Add(2);
            }

            //removing read 2 from the aligned reads if we are stitching
            if (workflow.WorkflowSettings.StitchReads)
            {
                //removing read 2 from the analysis if we are stitching the reads together
                if (AnalysisInfo.ReportAlignReadNumbers.Count > 1)
                {
                    // With stitching, read 2 is folded into read 1 during FASTQ generation, so it
                    // is removed from both the reported and the aligned lists.
                    AnalysisInfo.ReportAlignReadNumbers.RemoveAt(1);
                }

                if (AnalysisInfo.AlignReadNumbers.Count > 1)
                {
                    AnalysisInfo.AlignReadNumbers.RemoveAt(1);
                }
            }
        }

        public override void InternalExecute()
        {
            // Validation runs before the try block, so these failures skip the
            // SaveCompletedJobInfo call in the catch below and are recorded by Run's catch
            // instead.
            if (RunJob.Workflow == null) throw new ApplicationException("Null Workflow in RunJob");
            //Check to see if the sample sheet has unused but potentially valid settings...
            ValidateSampleSheetSettings();

            try
            {
                RunJob.StartTime = DateTime.Now;
                string alignmentFolder = RunJob.AlignmentFolder;
                // "resume" picks the newest existing Alignment folder; it becomes null when there
                // is none.
                if (alignmentFolder != null && alignmentFolder.ToLowerInvariant() == "resume")
                {
                    //pick up where realignment left off
                    alignmentFolder = GetLastAnalysisFolder();
                }
                //an existing path, then likely a reanalysis and we need to grab the path to the Data folder
                if (alignmentFolder != null && !Directory.Exists(alignmentFolder))
                {
                    // A bare folder name that is not a path of its own is looked up under the
                    // run's BaseCalls folder. Example: "Alignment2" resolves to
                    // RunFolder/Data/Intensities/BaseCalls/Alignment2 when that folder exists.
                    var testPath = Path.Combine(new string[] { RunJob.RunFolder, "Data", "Intensities", "BaseCalls", alignmentFolder });
                    if (Directory.Exists(testPath))
                    {
                        alignmentFolder = testPath;
                    }
                }

                Initialize(alignmentFolder);

                // With existing FASTQ input no base calls are read, so RTARunInfo, TileKeys and
                // AlignReadNumbers stay unset. Helpers that need them must not be called in that
                // mode.
                if (RequireRunInfo)
                {
                    // Fixes a problem that only arises when we load sample sheets from run folders that are not available locally 
                    // where we try to find run parameters using the sample sheet resource even when this pass is only 
                    // re-aligning or otherwise using existing Fastq files for the staged data...
                    if (!Sheet.Settings.ContainsKey("FastqInput") || Sheet.Settings["FastqInput"].ToLowerInvariant() != "useexisting")
                    {
                        LoadRunAndTileInfo();
                        SetAlignedReads(RunJob.Workflow, alignmentFolder);
                    }
                }
                // Must follow Initialize, because the checkpoint file lives in the alignment
                // folder.
                LoadAnalysisCheckpoint();

                // For Isis, we freshly poached the sample sheet to the sample folder in the (staged) original run folder, but for Aspera we don't 
                // bother...So check that a sheet is there and copy if so to ensure an accurate record of the run...
                // Three conditions must hold: 
                // First, we cannot be doing something like a re-alignment since we simply load that from the existing, so no source sheet.
                // Second, we don't have a provided sheet from a worker data source...
                // Third, there must be an existing sample sheet..
                if (SerializedWorkerData == null) { 
                    var SheetSource = Path.Combine(RunJob.RunFolder, "SampleSheet.csv");
                    var SheetDest = Path.Combine(RunJob.AlignmentFolder, "SampleSheetUsed.csv");
                    // The old copy is deleted before copying, since File.Copy without overwrite
                    // fails when the target exists. Failures in either step are ignored.
                    if(File.Exists(SheetDest)) { try { File.Delete(SheetDest); } catch { } }
                    try { File.Copy(SheetSource, SheetDest); } catch { }
                }
                PerformAnalysis(alignmentFolder);
                // Each marker still set here was never consumed by StartJobStep or
                // SaveAnalysisCheckpoint, so the requested step did not exist or was out of order.
                // These are warnings; the job still completes.
                if (Checkpointing.AnalysisCheckpoint != -1)
                {
                    OnError(string.Format("Warning: never reached step number specified for start checkpoint: {0}. This step number must be less than any specified stop checkpoint and less than the total number of steps {1}", Checkpointing.AnalysisCheckpoint, JobStep.NumberOfSteps));
                    OnError("Valid checkpoints are:");
                    JobStep.ListSteps(OnError);
                }
                if (!String.IsNullOrEmpty(Checkpointing.EndWithStepName))
                {
                    OnError(string.Format("Warning: never reached step name specified for stop checkpoint: {0}. Check that this is a valid step name and that the step is after any specified start checkpoint.", Checkpointing.EndWithStepName));
                    OnError("Valid checkpoints are:");
                    JobStep.ListSteps(OnError);
                }
                if (!string.IsNullOrEmpty(Checkpointing.StartFromStepName))
                {
                    OnError(string.Format("Warning: never reached step name specified for start checkpoint: {0}. Check that this is a valid step name and that the step is before any specified stop checkpoint.", Checkpointing.StartFromStepName));
                    OnError("Valid checkpoints are:");
                    JobStep.ListSteps(OnError);
                }
                if (Checkpointing.AnalysisStopPoint != -1)
                {
                    OnError(string.Format("Warning: never reached step number specified for stop checkpoint: {0}. This step number must be greater than any specified stop checkpoint and less than or equal to the total number of steps {1}", Checkpointing.AnalysisStopPoint, JobStep.NumberOfSteps));
                    OnError("Valid checkpoints are:");
                    JobStep.ListSteps(OnError);
                }
                // Skipped when IsCheckpointComplete found the analysis already finished, so a
                // rerun of a complete analysis does not overwrite its job record or copy files
                // again.
                if (!Checkpointing.IsCheckpointComplete)
                {
                    OnLog( "Saving Completed Job Information to " + RunJob.AlignmentFolder, 99);
                    SaveCompletedJobInfo(RunJob);
                    InvokePostRunCommand();
                    JobStep.CurrentStepMessage = "Copying Remaining Files...";
                    if (ShouldWeCopyOutputFiles()) CopyFilesToNetwork();
                }
                JobStep.CurrentStepMessage = "Analysis Completed";
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception caught!");
                Console.WriteLine(e.ToString());
                RunJob.Error = e.Message;
                string workerError = RunJob.Error;
                // The message is replaced by a plainer one when the thread was aborted. The job
                // record is saved and the exception rethrown so Run also logs it and returns -1.
                if (workerError != null && workerError.Contains(@"Thread was being aborted")) RunJob.Error = "Analysis terminated before completion";
                SaveCompletedJobInfo(RunJob);
                throw;
            }
        }

        private void CopyFilesToNetwork()
        {
            OnLog("Copying Remaining Files To Network", 98);
            //move the rest of the files to the run folder
            var filesToCopy = Directory.GetFiles(RunJob.AlignmentFolder, "*.*", SearchOption.AllDirectories);
            // Every file under the alignment folder, including subfolders, is queued unless its
            // name ends with one of the excluded suffixes.
            foreach (string fileToCopy in filesToCopy)
            {
                bool excludeFile = false;
                foreach (string fileType in FileCopy.FileTypesToExclude)
                {
                    if (fileToCopy.EndsWith(fileType))
                    {
                        excludeFile = true;
                    }
                }
                if (!excludeFile)
                {
                    FileCopy.QueueFileForCopy(fileToCopy, RunJob.CopyQueueFolder);
                }
            }

            // find any files in the run folder and queue those as well
            var runFolderFiles = Directory.GetFiles(RunJob.RunFolder, "*.*", SearchOption.TopDirectoryOnly);
            // Only top-level run-folder files are considered, and only those whose path contains
            // an include pattern after the first character.
            foreach (string fileToCopy in runFolderFiles)
            {
                bool excludeFile = true;
                foreach (string fileType in FileCopy.RunFolderFilesToInclude)
                {
                    if (fileToCopy.IndexOf(fileType) > 0)
                    {
                        excludeFile = false;
                    }
                }
                if (excludeFile)
                {
                    continue;
                }
                FileCopy.QueueFileForCopy(fileToCopy, RunJob.CopyQueueFolder);
            }
        }

        private void InvokePostRunCommand()
        {
            UnitOfWork work = new UnitOfWork()
            {
                LoggingFolder = AnalysisInfo.LoggingFolder,
                LoggingStub = "PostRun",
                ExecutablePath = Config.PostRunCommand
            };

            // If set on the sample sheet, the run's config will take precedence over app.config's setting...
            string overridePath = RunJob.Workflow.WorkflowSettings.PostRunCommand;       
            // A command set in the sample sheet replaces the configured one. No command from
            // either source means nothing runs.
            if (overridePath != null)
            {
                work.ExecutablePath = overridePath;     // Trust the sample sheet setting to override the config setting...
            }

            if (string.IsNullOrEmpty(work.ExecutablePath)) return;
            // The only argument is the quoted alignment folder.
            work.CommandLine = string.Format("\"{0}\"", AnalysisInfo.AlignmentFolder);
            if (Utilities.IsThisMono())
            {
                // Under Mono the command runs through bash -c with inner quotes escaped. Example:
                // command post.sh and folder out give bash with arguments -c "post.sh \"out\"".
                work.CommandLine = string.Format("-c \"{0} {1}\"", work.ExecutablePath.Replace("\"", "\\\""), work.CommandLine.Replace("\"", "\\\""));
                work.ExecutablePath = "bash";
            }

            OnLog("Invoking Post Run Command", 97);
            JobStep.CurrentStepMessage = "Post Run Command...";
            // Errors from the command are logged but never fail the analysis, because the results
            // are already saved.
            try { Utilities.DoWorkSingleThread(Config, OnLog, OnError, work); }
            catch (Exception e) { OnError(e.ToString()); }
        }

        private void CopyFastqFiles()
        {
            // Only top-level .fastq.gz files in BaseCalls are queued, and the caller checks
            // ShouldWeCopyOutputFiles first.
            var filesToCopy = Directory.GetFiles(BaseCallsFolder, "*.fastq.gz", SearchOption.TopDirectoryOnly);
            foreach (string fileToCopy in filesToCopy)
            {
                FileCopy.QueueFileForCopy(fileToCopy,RunJob.CopyQueueFolder);
            }
        }

        private void DeleteFastqFiles()
        {
            DeleteFastqFiles(BaseCallsFolder);
        }


        private void DeleteFastqFiles(string baseCalls)
        {
            // A missing BaseCalls folder is created instead of cleared, so later FASTQ writes and
            // staging have somewhere to go.
            if (!Directory.Exists(baseCalls))
            {
                Directory.CreateDirectory(baseCalls);
                return;
            }
            var files = Directory.GetFiles(baseCalls);
            foreach (var file in files)
            {
                if (file.EndsWith(".fastq.gz") || (file.StartsWith("FastqSummary") && file.EndsWith(".txt")))
                {
                    File.Delete(file);
                }
            }
        }

        private void DebugPrintOutputs(GenerateFastqFilesOutputs outputs, string filePath)
        {
            Console.WriteLine();
            Console.WriteLine("*** FASTQ outputs from {0}", filePath);

            Console.WriteLine("Adapter count keys: {0}", outputs.AdapterCountKeys.Count);
            foreach (int key in outputs.AdapterCountKeys)
            {
                Console.WriteLine("  {0}", key);
            }

            Console.WriteLine("Adapter count values: {0}", outputs.AdapterCountValues.Count);
            foreach (long val in outputs.AdapterCountValues)
            {
                var convl = (int)val;
                Console.WriteLine("  {0}", convl);      // Correct to take it as int for print output
            }

            Console.WriteLine("Adapter masking keys: {0}", outputs.AdapterMaskingKeys.Count);
            foreach (string key in outputs.AdapterMaskingKeys)
            {
                Console.WriteLine("  {0}", key);
            }

            Console.WriteLine("Adapter masking values: {0}", outputs.AdapterMaskingValues.Count);
            foreach (string val in outputs.AdapterMaskingValues)
            {
                Console.WriteLine("  {0}", val);
            }

            Console.WriteLine("Error messages: {0}", outputs.ErrorMessages.Count);
            foreach (string msg in outputs.ErrorMessages)
            {
                Console.WriteLine("  {0}", msg);
            }

            Console.WriteLine("Fatal error: {0}", outputs.FatalError);
            Console.WriteLine("Read name: {0}", outputs.ReadName);
            Console.WriteLine("Total bases: {0}", outputs.TotalBases);
            Console.WriteLine("Total bases Q30: {0}", outputs.TotalBasesQ30);

            Console.WriteLine("Trimmed lengths: {0}", outputs.TrimmedLengths);
            for (int i = 0; i < outputs.TrimmedLengths.Length; ++i)
            {
                Console.WriteLine("\t{0}\t{1}", i, outputs.TrimmedLengths[i]);
            }
            Console.WriteLine();
        }

        private void RunFASTQGenerationProcesses(List<GenerateFastqFilesArguments> allJobs)
        {
            //the primary point of this divide and conquer leveraging of extra computation architecture
            //is to allow extremely large sample sheets an ability to get fastqs, samples can't overlap lanes, so you won't
            //need to cross contaminate this across multiple fastq generations
            int numThreads = Config.FastqProcessCount;
            // Zero or a negative count means one process per logical processor.
            if (numThreads <= 0)
            {
                numThreads = Environment.ProcessorCount;
            }
            //now divide jobs into batches for processing on limited resources
            var jobs = new List<UnitOfWork>();
            var filesToBeCleanedUp = new List<string>();
            var filesToBeRead = new List<string>();
            // Job i gets BuildFastqInput.i.xml and BuildFastqOutput.i.xml in the alignment folder.
            // Both are listed for cleanup, and the output is listed to be read back after the
            // processes finish.
            for (int i = 0; i < allJobs.Count; ++i)
            {
                GenerateFastqFilesArguments arg = allJobs[i];
                //write to xml file
                UnitOfWork arguments = new UnitOfWork();
                string inputpath = Path.Combine(AnalysisInfo.AlignmentFolder,
                    string.Format("BuildFastqInput.{0}.xml", i));
                string outputpath = Path.Combine(AnalysisInfo.AlignmentFolder,
                    string.Format("BuildFastqOutput.{0}.xml", i));
                filesToBeRead.Add(outputpath);
                //file to be cleaned up
                filesToBeCleanedUp.Add(inputpath);
                filesToBeCleanedUp.Add(outputpath);
                using (var fs = new FileStream(inputpath, System.IO.FileMode.Create))
                {
                    // The file is written with protobuf despite its .xml name. When a derived
                    // sample type is in use, it is registered as subtype 50 of SampleSheet.Sample
                    // so the external process receives its extra fields.
                    var model = ProtoBuf.Meta.TypeModel.Create();
                    var metaType = model.Add(typeof(SampleSheet.Sample), true);
                    if (SampleType != typeof(SampleSheet.Sample))
                    {
                        model.Add(SampleType,true);
                        metaType.AddSubType(50,SampleType);          // AddSubType says we want this class serializable on the back of a Sample...
                    }
                    model.Serialize(fs, arg);
                }
                arguments.LoggingFolder = AnalysisInfo.LoggingFolder;
                arguments.LoggingStub = string.Format("BuildFastq{0}", i);
 
                // Each job runs BuildFASTQ.exe from the executable folder with the input and
                // output paths. Under Mono the executable becomes the Mono runtime with the
                // program path prepended to the arguments.
                arguments.ExecutablePath = Path.Combine(AnalysisInfo.ExecutableFolder, @"BuildFASTQ.exe");
                arguments.CommandLine = string.Format(@"""{0}"" ""{1}""", inputpath, outputpath);
                if (Utilities.IsThisMono())
                {
                    arguments.CommandLine = Path.Combine(AnalysisInfo.ExecutableFolder, @"BuildFASTQ.exe") + " " +
                                            arguments.CommandLine;
                    arguments.ExecutablePath = Utilities.GetMonoPath();
                }
                jobs.Add(arguments);
            }
            //call the processes
            //do not have process use multiple nodes
            if (!Config.UseCluster)
            {
                // Locally the jobs run up to numThreads at a time. In cluster mode each job is
                // submitted with a fixed resource request instead.
                Utilities.DoWorkParallelThreads(Config, OnLog, OnError, jobs, numThreads, true, true, true);
            }
            else
            {
                Utilities.DoWorkParallel(Config, OnLog, OnError, jobs, new TaskResourceRequirements(1, 4), 1);
            }
            foreach (var filePath in filesToBeRead)
            {
                GenerateFastqFilesOutputs outputs = null;
                using (var fs = new FileStream(filePath, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // Results are read in job order after all processes finish. Each error
                        // message is reported, and a fatal result throws its last message, or a
                        // generic message when there is none.
                        outputs = Serializer.Deserialize<GenerateFastqFilesOutputs>(fs);
                    }
                foreach (string error in outputs.ErrorMessages)
                {
                    OnError(error);
                }

                if (outputs.FatalError)
                {
                    if (outputs.ErrorMessages.Count > 0)
                    {
                        throw new Exception(outputs.ErrorMessages[outputs.ErrorMessages.Count - 1]);
                    }
                    throw new Exception(
                        string.Format("Unable to complete FASTQ file generation for this run - unknown error reported at {0}",
                            filePath));
                }
                ReadSummary.TotalBases += outputs.TotalBases;
                ReadSummary.TotalBasesQ30 += outputs.TotalBasesQ30;
                long[] trimmedLengths = null;
                Dictionary<int, long> adapterCounts = null;
                // Index-read outputs add to the base totals only. R1 and R2 also add to their
                // trimmed-length histogram and adapter counts, and any other name is reported and
                // skipped.
                switch (outputs.ReadName)
                {
                    case "I1":
                    case "I2":
                        break;
                    case "R1":
                        trimmedLengths = ReadSummary.TrimmedLengthsRead1;
                        adapterCounts = ReadSummary.AdapterCounts1;
                        break;
                    case "R2":
                        trimmedLengths = ReadSummary.TrimmedLengthsRead2;
                        adapterCounts = ReadSummary.AdapterCounts2;
                        break;
                    default:
                        OnError(string.Format("Unexpected read name '{0}' in FASTQ generation results", outputs.ReadName));
                        break;
                }
                if (trimmedLengths != null)
                {
                    // Histograms are added element by element. GenerateSampleFastqFiles sizes the
                    // summary arrays to the longest read's used cycle count + 1 beforehand so each
                    // output fits.
                    for (int i = 0; i < outputs.TrimmedLengths.Length; ++i)
                    {
                        trimmedLengths[i] += outputs.TrimmedLengths[i];
                    }
                    for (int i = 0; i < outputs.AdapterMaskingKeys.Count; ++i)
                    {
                        // Masking statistics are stored per key, so a later output with the same
                        // key replaces the earlier value instead of adding to it.
                        ReadSummary.AdapterMaskingStats[outputs.AdapterMaskingKeys[i]] = outputs.AdapterMaskingValues[i];
                    }
                    // Adapter counts are summed per sample index. Example: two R1 outputs
                    // reporting 10 and 5 for sample 3 give 15.
                    for (int i = 0; i < outputs.AdapterCountKeys.Count; ++i)
                    {
                        int key = outputs.AdapterCountKeys[i];
                        if (!adapterCounts.ContainsKey(key))
                        {
                            adapterCounts[key] = 0;
                        }
                        adapterCounts[key] += outputs.AdapterCountValues[i];
                    }
                }
            }
            // The protobuf exchange files are kept only when RetainTempFiles is set.
            if (!Config.RetainTempFiles)
            {
                foreach (var cleanPath in filesToBeCleanedUp)
                {
                    Utilities.SafeDelete(cleanPath);
                }
            }
        }

        /// <summary>
        ///     This function always consumes clusters that fail filters.
        /// </summary>
        protected void GenerateSampleFastqFiles(bool removeFilteredReads, int minimumTrimmedReadLength)
        {
            // Builds one BuildFASTQ job per run folder, lane and written read, runs them, checks
            // that every sample is covered, writes the adapter reports and fails when no bases
            // were produced.
            var benchMark = new Benchmark();
            var completedJobs = false;
            _threadPoolExceptions.Clear();

            //make sure there are reads to align
            if (AnalysisInfo.AlignReadNumbers.Count == 0)
            {
                // Only reported; the method carries on, and the later check for zero written bases
                // ends the run if nothing comes out.
                OnError("No reads found to align - check RunInfo.xml to confirm that there are non-indexed reads long enough to align");
            }

            // Old FASTQ output is cleared first so files from a previous run cannot mix with the
            // new ones.
            DeleteFastqFiles();

            //fastqgen requires a sample index mapping per lane
            List<GenerateFastqFilesArguments> jobs = new List<GenerateFastqFilesArguments>();

            var SourceRunFolders = Sheet.GetSourceRunFolders();

            for (var sourceRunFolderIndex = 0; sourceRunFolderIndex < SourceRunFolders.Count; sourceRunFolderIndex++)
            {
                string SourceRunFolder = SourceRunFolders[sourceRunFolderIndex];

                // Computed per run folder but not used by the jobs below.
                string sourceRunFolderFastqDirectory = Path.Combine(SourceRunFolder, IsisFilePaths.FastqSubFolderPath());

                for (var lane = 1; lane <= RTARunInfo[sourceRunFolderIndex].Run.FlowcellLayout.LaneCount; ++lane)
                {
                    // Lanes with no tiles left after exclusion get no jobs at all.
                    var limitTileNumbers = GetTileNumbers(sourceRunFolderIndex, lane);
                    if (limitTileNumbers.Count == 0)
                    {
                        continue;
                    }

                    //two reads
                    // Index count tracking also identifies which samples are Index and should never be reported in the first and second arrays (Sample and SampleMapping pointers)
                    int IndexReads = 1;
                    int Read1Read2 = 1;
                    // Despite its name, this is a running 1-based cycle position across all reads
                    // in RunInfo order. Every read, whether written, skipped or index, adds its
                    // NumCycles. Example: reads of 151, 8, 8 and 151 cycles start at cycles 1,
                    // 152, 160 and 168.
                    int NonIndexedReadNumber = 1; // This is the count of non-indexed reads passed
                    //go through the number of reads in the RunInfo file (index and non-index)
                    for (var i = 0; i < RTARunInfo[sourceRunFolderIndex].Run.Reads.Count; ++i)
                    {
                        RunInfo.RunInfoRead read = RTARunInfo[sourceRunFolderIndex].Run.Reads[i];

                        // Determine the read number for the file, and also whether the read is indexed
                        int readNumberedForFiles;
                        string readNumberedForFilesPrefix;
                        string readNumberedForFileName;

                        // Index reads are named I1 and I2 in the order met. Non-index reads are
                        // named R1 and R2, but only those chosen for alignment are numbered.
                        if (read.IsIndexedRead())
                        {
                            readNumberedForFiles = IndexReads;
                            IndexReads++;
                            readNumberedForFilesPrefix = "I";
                            readNumberedForFileName = $"{readNumberedForFilesPrefix}{readNumberedForFiles}";
                        }
                        else
                        {
                            // This catches, for example, the case of a MiSEq run where we don't have enough cycles to properly demux...
                            // Also, the "globally" built list of alignment read numbers up in the workflow is only set to where some sample's data is available
                            if (!AnalysisInfo.AlignReadNumbers.Contains(i + 1))
                            {
                                // Make sure to account for read cycles in any read we're skipping...
                                NonIndexedReadNumber += read.NumCycles;
                                // A read not chosen for alignment gets no file but still advances
                                // the cycle position, so later reads keep correct offsets.
                                continue;
                            }

                            // We haven't necessarily seen the 2nd non-index read, it might not exist, but align read numbers will only return numbers > 0 if there is enough data to load...
                            readNumberedForFiles = Read1Read2;
                            Read1Read2++;
                            readNumberedForFilesPrefix = "R";
                            readNumberedForFileName = $"{readNumberedForFilesPrefix}{readNumberedForFiles}";

                            if (readNumberedForFiles == 1)
                            {
                                if ((ReadSummary.TrimmedLengthsRead1 == null) ||
                                    (ReadSummary.TrimmedLengthsRead1.Length < (read.UsedCycleCount + 1)))
                                {
                                    // The histogram has one slot per possible trimmed length from
                                    // 0 to UsedCycleCount, hence the +1. It only grows when a
                                    // longer read is seen, and no results have been added yet at
                                    // this point.
                                    ReadSummary.TrimmedLengthsRead1 = new long[read.UsedCycleCount + 1];
                                }
                            }

                            if (readNumberedForFiles == 2)
                            {
                                if ((ReadSummary.TrimmedLengthsRead2 == null) ||
                                    (ReadSummary.TrimmedLengthsRead2.Length < (read.UsedCycleCount + 1)))
                                {
                                    ReadSummary.TrimmedLengthsRead2 = new long[read.UsedCycleCount + 1];
                                }
                            }

                            // Only two non-index reads are written; a third is skipped after its
                            // cycles are counted.
                            if (readNumberedForFiles == 3)
                            {
                                // A third non-index read is not written to FASTQ
                                NonIndexedReadNumber += read.NumCycles;
                                continue;
                            }
                        }

                        // Index reads only get FASTQ files when configured; their cycles are still counted
                        if (RTARunInfo[sourceRunFolderIndex].Run.Reads[i].IsIndexedRead() && !Config.CreateFastqForIndexReads)
                        {
                            // Index reads get files only when CreateFastqForIndexReads is on;
                            // otherwise they just advance the cycle position.
                            NonIndexedReadNumber += read.NumCycles;
                            continue;
                        }

                        OnLog($"Queueing FASTQ file(s) for lane {lane}, read {readNumberedForFileName} of {SourceRunFolder}");
                        bool first = true;
                        // Read 2 uses the read 2 adapter list; every other read, index reads
                        // included, uses the read 1 list.
                        List<string> adapterSequences = 2 == readNumberedForFiles ? RunJob.Workflow.WorkflowSettings.AdapterSequences2 : RunJob.Workflow.WorkflowSettings.AdapterSequences;
                        // The first cycle used is the read's start cycle plus any cycles the sheet
                        // trims from its start. Example: a read at cycle 168 with StartFromCycle 5
                        // begins at cycle 172.
                        int cycleOffsetWithinReadInFlowCell = NonIndexedReadNumber + (read.StartFromCycle - 1);
                        int readCycleCount = read.UsedCycleCount;
                        GenerateFastqFilesArguments args =
                            new GenerateFastqFilesArguments(lane, readNumberedForFileName,
                                cycleOffsetWithinReadInFlowCell, readCycleCount, new ManualResetEvent(false),
                                                            adapterSequences, first, removeFilteredReads, SourceRunFolder, 
                                                                RunJob.RunFolder,
                                                                RunJob.Workflow.WorkflowSettings.ReverseComplement,
                                                                FastqConfig.GetFromIsisConfig(Config))
                            {
                                ReadTrimQualityScoreLevel = RunJob.Workflow.WorkflowSettings.ReadTrimQualityScoreLevel,
                                LimitTileNumbers = limitTileNumbers,
                                RunFolderNumber = sourceRunFolderIndex + 1,
                                BaseCallsFolder = AnalysisInfo.BaseCallsFolder,
                                MinimumTrimmedReadLength = minimumTrimmedReadLength
                            };
                        //if this is the paired read end, stitch the second read to the 
                        //possibly trimmed read 1
                        if (RunJob.Workflow.WorkflowSettings.StitchReads &&
                            !RTARunInfo[sourceRunFolderIndex].Run.Reads[i].IsIndexedRead())
                        {
                            //second read
                            if (readNumberedForFiles == 2)
                            {
                                //make sure to count the second read
                                NonIndexedReadNumber += read.NumCycles;
                                continue;
                            }

                            //set read 2 looking for adapter sequences
                            int nextCycleOffsetWithinReadInFlowCell = cycleOffsetWithinReadInFlowCell + read.NumCycles;
                            // Finds the next non-index read long enough to align, adding the
                            // cycles of the reads passed over. Example: R1 of 151 at cycle 1
                            // followed by I1 8, I2 8 and R2 151 gives FirstCycle2 = 1+151+8+8 =
                            // 168.
                            for (var tempRead = i + 1; tempRead < RTARunInfo[sourceRunFolderIndex].Run.Reads.Count; tempRead++)
                            {
                                RunInfo.RunInfoRead seedRead = RTARunInfo[sourceRunFolderIndex].Run.Reads[tempRead];

                                if (!seedRead.IsIndexedRead() && seedRead.UsedCycleCount >= Config.MinimumAlignReadLength)
                                {
                                    args.FirstCycle2 = nextCycleOffsetWithinReadInFlowCell;
                                    args.CycleCount2 = seedRead.UsedCycleCount;
                                    break;
                                }

                                //count all reads even the reads that are not aligned for read offset calculations
                                nextCycleOffsetWithinReadInFlowCell += seedRead.NumCycles;
                            }
                        }

                        // Each job carries its run folder's RunInfo and the full sample list, so
                        // the external process can map clusters to samples on its own.
                        args.RTARunInfo = RTARunInfo[sourceRunFolderIndex];
                        args.ConvertMissingFilesToNoCalls = Config.ConvertMissingBCLsToNoCalls;
                        args.Samples = Sheet.Samples;
                        jobs.Add(args);
                        completedJobs = true;
                        //count all reads even the reads that are not aligned for read offset calculations
                        NonIndexedReadNumber += read.NumCycles;
                    }
                }
            }
            //if we made it through all the test there is no match
            foreach (var sample in Sheet.Samples)
            {
                // Every sample must have at least one "runFolder|lane" key matching a queued job.
                // Otherwise its lanes have no base calls, and the run stops before any process is
                // launched.
                bool foundMatch = false;
                foreach (var gargs in jobs)
                {
                    foreach (var runFolderAndLane in sample.RunFoldersAndLanes.Keys)
                    {
                        var rfStr = runFolderAndLane.Split(new char[] { '|' });
                        if (rfStr[0] == gargs.SourceRunFolder && rfStr[1] == gargs.LaneNumber.ToString())
                        {
                            foundMatch = true;
                            break;
                        }
                    }
                }
                if (!foundMatch)
                {
                    throw new Exception(string.Format("Error in FASTQ generation: For sample ID {0}, no base calls are available for its lane(s).  Please check the sample sheet definition, and remove or recover any lanes that don't exist on disk", sample.SampleID));
                }
            }

            // A negative process count is refused outright; zero means one process per processor.
            if (Config.FastqProcessCount >= 0)
            {
                RunFASTQGenerationProcesses(jobs);
            }
            else
            {
                throw new Exception("Threaded running mode disabled, FastqProcessCount must be >= 0");
            }

            //Write the Adapter trimming file for this run
            if (RunJob.Workflow.WorkflowSettings.AdapterSequences.Count > 0 || RunJob.Workflow.WorkflowSettings.AdapterSequences2.Count > 0)
            {
                // Tab-separated report with the masking statistics sorted by key, followed by the
                // read 1 and read 2 trimmed-length distributions as fractions of all reads.
                var string2Write = Path.Combine(AnalysisInfo.AlignmentFolder, "AdapterTrimming.txt");
                using (StreamWriter writer = new StreamWriter(string2Write))
                {
                    writer.WriteLine("Read\tTile\tTrimmedBases\tPercentageOfBases");
                    var keys = ReadSummary.AdapterMaskingStats.Keys.ToArray();
                    Array.Sort(keys);
                    foreach (var key in keys)
                    {
                        writer.WriteLine("{0}\t{1}", key, ReadSummary.AdapterMaskingStats[key]);
                    }
                    //write but with one row per length of read, if there are any reads
                    if (ReadSummary.TrimmedLengthsRead1 != null)
                    {
                        writer.WriteLine();
                        //calculate read length total
                        long total = 0;
                        foreach (long trimmedLength in ReadSummary.TrimmedLengthsRead1)
                        {
                            total += trimmedLength;
                        }
                        // Each fraction is a slot's count over the total. Example: counts
                        // [0,2,0,6] give total 8 and fractions 0, 0.25, 0, 0.75. An empty
                        // histogram divides by 1, so every row is 0.
                        if (total == 0) total = 1;//avoid divide by 0
                        writer.WriteLine("R1TrimmedLength\tFrequency\t");
                        for (var i = 0; i < ReadSummary.TrimmedLengthsRead1.Length; ++i)
                        {
                            writer.WriteLine("{0}\t{1}\t", i,
                                ((float)ReadSummary.TrimmedLengthsRead1[i]) / ((float)total));
                        }
                    }
                    if (ReadSummary.TrimmedLengthsRead2 != null)
                    {
                        writer.WriteLine();
                        //calculate read length total
                        long total = 0;
                        foreach (int trimmedLength in ReadSummary.TrimmedLengthsRead2)
                        {
                            total += trimmedLength;
                        }
                        if (total == 0) total = 1;//avoid divide by 0
                        writer.WriteLine("R2TrimmedLength\tFrequency\t");
                        for (var i = 0; i < ReadSummary.TrimmedLengthsRead2.Length; ++i)
                        {
                            writer.WriteLine("{0}\t{1}\t", i,
                                ((float)ReadSummary.TrimmedLengthsRead2[i]) / ((float)total));
                        }
                    }
                }

                var adapterCountsFile = Path.Combine(AnalysisInfo.AlignmentFolder, "AdapterCounts.txt");
                using (var writer = new StreamWriter(adapterCountsFile))
                {
                    writer.WriteLine("Sample\tName\tReads1WithAdapter\tReads2WithAdapter");
                    foreach (var sample in RunJob.Sheet.Samples)
                    {
                        // Samples with an index of 0 or below get no row. A sample with no counts
                        // gets 0, because TryGetValue leaves the default value.
                        if (sample.Index <= 0) continue;

                        long count1 = 0;
                        long count2 = 0;
                        ReadSummary.AdapterCounts1.TryGetValue(sample.Index, out count1);
                        ReadSummary.AdapterCounts2.TryGetValue(sample.Index, out count2);
                        writer.WriteLine("{0}\t{1}\t{2}\t{3}", sample.Index, sample.SampleID, count1, count2);
                    }
                }
            }

            OnLog(string.Format("FASTQ generation time: {0}", benchMark.GetElapsedTime()));

            // No queued job, or no bases written, ends the analysis with an error pointing at
            // missing base calls or reads too short to align.
            if (!completedJobs || ReadSummary.TotalBases < 1)
            {
                throw new ApplicationException(
                    "No FASTQ records were written.  Check whether data files (*.bcl) are all present, and reads are long enough to align; check SAV to confirm that some clusters passed filters.");
            }
            // Example: 8,000,000,000 Q30 bases out of 10,000,000,000 gives 80.0%. Below 50% only a
            // warning is issued.
            var percentBasesQ30 = 100.0 * ReadSummary.TotalBasesQ30 / ReadSummary.TotalBases;

            OnLog(string.Format("Percent >= Q30: {0:F1}%", percentBasesQ30));
            if (percentBasesQ30 < 50)
            {
                OnError(string.Format(
                    "Warning: %Q30 is low ({0:F1}%); secondary analysis results may be adversely affected.  Please review the primary analysis results in SAV to troubleshoot the run",
                    percentBasesQ30));
            }
            if (ShouldWeCopyOutputFiles())
            {
                CopyFastqFiles();
            }
        }

        public string GetFastqName(SampleSheet.Sample sample, int lane, int readNumber, string runFolder)
        {
            // Example: sample Tumor with index 7 in lane 2, read 1, from the second run folder
            // listed for that sample gives Tumor_S7_L002_R1_002.fastq.gz in BaseCalls, assuming
            // the friendly name is unchanged. A run folder missing from sample.RunFolders gives
            // 000.
            string fileName = string.Format("{0}_S{1}_L{2:D3}_R{3}_{4:D3}.fastq.gz",
                                            FileCommon.GetStrictFilenameFriendlyName(sample.Name), sample.Index, lane,
                                            readNumber, sample.RunFolders.IndexOf(runFolder) + 1);
            return Path.Combine(BaseCallsFolder, fileName);
        }

        /// <summary>
        /// Collects every read 1 and read 2 FASTQ that exists for the sample's run folders and
        /// lanes. It fails when there is no read 1, or when read 2 files exist but their count
        /// differs from read 1's. Only the counts are compared, not which lanes they came from.
        /// </summary>
        public bool FindSampleFastqs(SampleSheet.Sample sample, out List<string> read1s, out List<string> read2s)
        {
            read1s = new List<string>();
            read2s = new List<string>();
            foreach (var runfolder in sample.RunFolders)
            {
                var lanes = sample.GetLanesForRunFolder(runfolder);
                foreach (var lane in lanes)
                {
                    var read1 = GetFastqName(sample, lane, 1, runfolder);
                    if (File.Exists(read1))
                    {
                        read1s.Add(read1);
                    }
                    var read2 = GetFastqName(sample, lane, 2, runfolder);
                    if (File.Exists(read2))
                    {
                        read2s.Add(read2);
                    }
                }
            }
            if (read1s.Count == 0)
            {
                OnError("No read1 fastq files for sample: " + FileCommon.GetStrictFilenameFriendlyName(sample.SampleID));
                return false;
            }
            if (read2s.Count > 0 && read1s.Count != read2s.Count)
            {
                OnError("Unmatched Read 1, Read 2 fastqs for " + FileCommon.GetStrictFilenameFriendlyName(sample.SampleID));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stage existing fastq files
        /// </summary>
        /// <param name="samples"></param>
        public void StageAllExistingFastqs(List<SampleSheet.Sample> samples)
        {
            // Stages into BaseCallsFolder and allows single-end data.
            StageAllExistingFastqs(samples, BaseCallsFolder, false);
        }

        /// <summary>
        /// Stage existing fastq files
        /// </summary>
        /// <param name="samples"></param>
        public void StageAllExistingFastqs(List<SampleSheet.Sample> samples, string stagedBaseCalls, bool requirePaired)
        {
            // DeleteFastqFiles always clears BaseCallsFolder, whichever staging folder is passed.
            DeleteFastqFiles();
            foreach (var sample in samples)
            {
                StageExistingFastqs(sample, stagedBaseCalls, sample.Index, requirePaired);
            }
        }

        /// <summary>
        /// Stage existing fastqs to support uniform output file naming for a single sample sheet,
        /// but a sample that exists in multiple runs
        /// </summary>
        /// <param name="sample"></param>
        private void StageExistingFastqs(SampleSheet.Sample sample, string stagedBaseCalls, int sampleNumber, bool requirePaired)
        {
            // The sample's original run folders and lanes are copied before they are cleared,
            // because the sample is rebuilt from only what is actually found on disk.
            Dictionary<string, HashSet<int>> uniqueRunLanePairs = new Dictionary<string, HashSet<int>>();
            foreach (string runFolder in sample.RunFolders)
            {
                uniqueRunLanePairs[runFolder] = new HashSet<int>(sample.GetLanesForRunFolder(runFolder));
            }
            if (uniqueRunLanePairs.Count == 0)
            {
                throw new Exception(string.Format("Error staging existing fastq files. No run folders found for Sample {0} with SampleID {1}.", sample.Name, sample.SampleID));
            }

            sample.RunFolders.Clear();
            sample.RunFoldersAndLanes.Clear();

            foreach (string runFolder in uniqueRunLanePairs.Keys)
            {
                // Each source run folder is read with its own SampleSheet.csv, because that
                // sheet's sample order and run numbering fixed the names of the existing files.
                SampleSheet sheet = new SampleSheet();
                sheet.ReadSampleSheet(Path.Combine(runFolder, "SampleSheet.csv"), runFolder);

                string sourceRunFolderBaseCalls = Path.Combine(runFolder, "Data", "Intensities", "BaseCalls");

                // Count taken before this run folder is processed, so the warning below fires when
                // the folder adds no lanes.
                int runLaneCount = sample.RunFoldersAndLanes.Count;

                foreach (SampleSheet.Sample s in sheet.Samples)
                {
                    // Samples are matched by SampleID. The source file name uses the sample's
                    // 1-based position in the source sheet, not this sheet's sample number.
                    if (s.SampleID != sample.SampleID) continue;
                    int indexOfSample = sheet.Samples.IndexOf(s) + 1;

                    foreach (string matchingRun in s.RunFolders)
                    {
                        int runNumber = sheet.GetSourceRunFolders().IndexOf(matchingRun) + 1;
                        if (!sample.RunFolders.Contains(matchingRun)) sample.RunFolders.Add(matchingRun);
                        // Run numbers are renumbered for this job. Example: a file that was _002
                        // in the source run may become _001 here if its run folder is the sample's
                        // first.
                        int newRunNumber = sample.RunFolders.IndexOf(matchingRun) + 1;

                        // Only lanes both requested by this sheet and present for the matching
                        // source sample are staged.
                        foreach (int lane in uniqueRunLanePairs[runFolder].Intersect(s.GetLanesForRunFolder(matchingRun)))
                        {
                            bool stagedAnything = false;
                            for (int read = 1; read <= 2; read++) //read1, read2
                            {
                                string fastqPath = Path.Combine(sourceRunFolderBaseCalls, string.Format("{0}_S{1}_L{2:D3}_R{3}_{4:D3}.fastq.gz",
                                                                     FileCommon.GetStrictFilenameFriendlyName(s.Name), indexOfSample, lane, read, runNumber));

                                // A missing read 1 just skips the lane. A missing read 2 after
                                // read 1 was staged throws only when pairs are required.
                                if (!File.Exists(fastqPath))
                                {
                                    //read2 could be missing, that's OK (sometimes we don't have them)
                                    if (stagedAnything && requirePaired)
                                    {
                                        throw new ApplicationException("Missing fastq file for read 2: " + fastqPath + ". Check run folders and lanes specified in " +
                                            "SampleSheet.csv");
                                    }
                                    continue;
                                }

                                // The staged name uses this sheet's sample name, the sample number
                                // passed in and the new run number. Example: source
                                // Name_S4_L001_R1_002 may become Name_S2_L001_R1_001.
                                string createdFastqPath = Path.Combine(stagedBaseCalls, string.Format("{0}_S{1}_L{2:D3}_R{3}_{4:D3}.fastq.gz",
                                                                     FileCommon.GetStrictFilenameFriendlyName(sample.Name), sampleNumber, lane, read, newRunNumber));
                                File.Delete(createdFastqPath);

                                OnLog("Staging fastq " + fastqPath + " to " + createdFastqPath);
                                // A symbolic link is created rather than a copy, after any
                                // existing file at that name is deleted.
                                Utilities.CreateSymbolicLink(createdFastqPath, fastqPath);
                                stagedAnything = true;
                            }

                            if (!stagedAnything) continue;

                            string runLaneKey = string.Format("{0}|{1}", matchingRun, lane);
                            // The lane is added to the sample only when something was staged,
                            // taking the index description from the source sheet.
                            sample.RunFoldersAndLanes[runLaneKey] = s.RunFoldersAndLanes[runLaneKey];
                            //stage summary files
                            string sourceSummaryFile = Path.Combine(sourceRunFolderBaseCalls, string.Format("FastqSummaryF{0}L{1}.txt", runNumber, lane));
                            // A missing source summary is only a warning, and the staged lane is
                            // kept.
                            if (!File.Exists(sourceSummaryFile))
                            {

                                OnError(string.Format("Warning. Missing FastqSummary File at {0}. Summary statistics may not be reported correctly", sourceSummaryFile));
                                continue;
                            }

                            //create and or update new fastq summary
                            string newFastqSummary = Path.Combine(stagedBaseCalls, string.Format("FastqSummaryF{0}L{1}.txt", newRunNumber, lane));
                            Dictionary<string, FastqSummary> stagedRunFolderSummary = FastqGenerator.LoadFastqSummary(sourceSummaryFile, OnError);
                            
                            // Adds to an existing staged summary for the same run and lane, so
                            // data from several source samples or runs can build up in one file.
                            Dictionary<string, FastqSummary> newFastqSummaryInfo = File.Exists(newFastqSummary) ? FastqGenerator.LoadFastqSummary(newFastqSummary, OnError) :
                                new Dictionary<string, FastqSummary>();
                            foreach (var valuePair in stagedRunFolderSummary)
                            {
                                //get sample number for key, if it matches the original sample number, 
                                // copy it to the new location, converting the sample number to the new sample number
                                FastqGenerator.SortedTileSample sts = new FastqGenerator.SortedTileSample(valuePair.Key);
                                // Only entries for the source sample number are kept, and each is
                                // re-keyed as "newSampleNumber_tile". Example: source key for
                                // sample 4, tile 1101 becomes "2_1101" when the sample is number 2
                                // here.
                                if (sts.SampleNumber == indexOfSample)
                                {
                                    string newKey = string.Format("{0}_{1}", sampleNumber, sts.TileNumber);
                                    newFastqSummaryInfo[newKey] = valuePair.Value;
                                }
                            }
                            //write staged fastq summary file 
                            FastqGenerator.WriteFastqSummary(newFastqSummary, newFastqSummaryInfo);
                        }
                    }
                }

                if (runLaneCount >= sample.RunFoldersAndLanes.Count)
                {
                    OnError(string.Format("Warning. No Additional fastq files added from run folder {0} " +
                                          "for Sample {1} with SampleID {2}. " +
                                          "Check that: 1) The sample sheet inside that run folder has a sample " +
                                          "with a matching SampleID.  2) The fastq files in the BaseCalls directory " +
                                          "of that run folder exist and are named according to the sample sheet from that run folder. " +
                                          " 3) A previous run folder in your sample sheet does not contain the same lane fastq files " +
                                          "as this run folder and " +
                                          "if so,  specify in your sample sheet which lanes to use from which run folders",
                        runFolder, sample.Name, sample.SampleID));
                }
            }
            //check that we have any run info
            if (sample.RunFoldersAndLanes.Count == 0)
            {
                // A sample with no staged lanes at all stops the job; the earlier warnings give
                // the reasons.
                throw new Exception(string.Format("Error staging existing fastq files. Did not find any fastqs for " +
                    "Sample {0} with SampleID {1}. See previous warnings.", sample.Name, sample.SampleID));
            }
        }

        private IndexingScheme GetIndexingScheme(RunInfo info, string runFolder, int lane)
        {
            var IndexSchemeObj = new IndexingScheme();

            //find start of index 1 and index2 cycles
            RunInfo.RunInfoRead firstIndexRead = null;
            RunInfo.RunInfoRead secondIndexRead = null;
            // Tracks the first cycle of each read by adding every read's NumCycles in order,
            // skipped cycles included. Example: reads of 151, 8, 8 and 151 cycles put index 1 at
            // cycle 152 and index 2 at cycle 160.
            int cycle = 1;                          // Non-Proper count of "cycle" (unless read1start == 1)...
            for (var i = 0; i < info.Run.Reads.Count; i++)
            {
                RunInfo.RunInfoRead read = info.Run.Reads[i];
                if (read.IsIndex == "Y")
                {
                    // Only the first two reads flagged as index are used; the loop stops at the
                    // second.
                    if (firstIndexRead != null)
                    {
                        secondIndexRead = read;
                        IndexSchemeObj.IndexRead2Cycle = cycle;
                        IndexSchemeObj.Index2CycleCount = read.NumCycles;
                        break;
                    }
                    firstIndexRead = read;
                    IndexSchemeObj.IndexReadNumber = i + 1;
                    IndexSchemeObj.IndexReadCycle = cycle;
                    IndexSchemeObj.IndexCycleCount = read.NumCycles;
                }
                //account for skipped cycles (i.e. '4n' cases, etc)
                cycle += read.NumCycles;
            }

            // With no index read there is nothing to demultiplex on, so the caller treats the lane
            // as unindexed.
            if (firstIndexRead == null)
            {
                return null; // There is no index scheme for this RTA run
            }

            int index1Length = -1;
            int index2Length = -1;
            foreach (var sample in Sheet.Samples)
            {
                //gets the runnumber, and the lane from the list
                var runfoldercomparison = string.Format("{0}|{1}", runFolder, lane);
                if (sample.RunFoldersAndLanes.ContainsKey(runfoldercomparison))
                {
                    // Each sample's value for this run folder and lane holds index 1 and index 2
                    // separated by '|'. The combined sequence must be unique in the lane, or the
                    // sheet is rejected.
                    var indexes = sample.RunFoldersAndLanes[runfoldercomparison].Split(new char[] { '|' });
                    IndexSchemeObj.SampleMapping.Add((ushort)sample.Index);
                    //add a new index sequence
                    var combined = indexes[0];
                    if (secondIndexRead != null) combined += indexes[1];
                    // Example: two samples with index pair ACGTACGT|TTGGCCAA in the same lane both
                    // produce ACGTACGTTTGGCCAA, and the duplicate throws.
                    if (IndexSchemeObj.AllIndexSequences.Contains(combined))
                    {
                        var errorString = string.Format("Sample sheet error: Invalid multiplexing for lane {0}.  Index '{1}' observed for more than one sample", lane, combined);
                        OnError(errorString);
                        throw new System.Exception(errorString);
                    }
                    IndexSchemeObj.AllIndexSequences.Add(combined);
                    //check index sizes
                    if (index1Length > 0 && index1Length != indexes[0].Length)
                    {
                        var bcException = string.Format(
                                                "Sample {2} index sequence lengths don't match (lengths {0} and {1} seen)",
                                                index1Length, indexes[0].Length, sample.SampleID);
                        OnError(bcException);
                        throw new Exception(bcException);
                    }
                    index1Length = indexes[0].Length;
                    // Index sequences must all have one length and must not be longer than the
                    // index read. A shorter length narrows the cycles read. Example: an 8-cycle
                    // index read with 6-base sequences reads only 6 cycles.
                    if (IndexSchemeObj.IndexCycleCount < index1Length)
                    {
                        var bcException = string.Format(
                                                "Sample {2} index read has {0} cycles, index sequences have {1} bases",
                                                IndexSchemeObj.IndexCycleCount, index1Length, sample.SampleID);
                        OnError(bcException);
                        throw new Exception(bcException);
                    }
                    if (IndexSchemeObj.IndexCycleCount > index1Length)
                    {
                        IndexSchemeObj.IndexCycleCount = index1Length;
                    }

                    if (secondIndexRead != null)
                    {
                        if (index2Length > 0 &&
                            index2Length != indexes[1].Length)
                        {
                            var bcException = string.Format(
                                                    "Sample {2} index2 sequence lengths don't match (lengths {0} and {1} seen)",
                                                    index2Length, indexes[1].Length, sample.SampleID);
                            OnError(bcException);
                            throw new Exception(bcException);
                        }
                        index2Length = indexes[1].Length;
                        //we can read a max of Index2CycleCount cycles for index 2
                        if (IndexSchemeObj.Index2CycleCount < index2Length)
                        {
                            var bcException = string.Format(
                                                    "Sample {2} index read has {0} cycles, index sequences have {1} bases",
                                                    IndexSchemeObj.Index2CycleCount,
                                                    index2Length, sample.SampleID);
                            OnError(bcException);
                            throw new Exception(bcException);
                        }
                        if (IndexSchemeObj.Index2CycleCount > index2Length)
                        {
                            IndexSchemeObj.Index2CycleCount = index2Length;
                        }
                    }
                }
            }
            // No samples in this lane, or a single sample with an empty index, means there is no
            // scheme, so the lane is not demultiplexed.
            if (IndexSchemeObj.AllIndexSequences.Count == 0)
            {
                return null;
            }
            if (IndexSchemeObj.AllIndexSequences.Count == 1 && IndexSchemeObj.AllIndexSequences[0].Length == 0)
            {
                return null;
            }

            return IndexSchemeObj;
        }

        private int[] GetBaseCalledTileNumbers(string folder)
        {
            var tileNumbers = new List<int>();
            if (!Directory.Exists(folder))
            {
                // A missing folder returns null instead of an empty array, so the caller can tell
                // that no tiles were found there.
                return null;
            }
            var files = Directory.GetFiles(folder);
            foreach (var potentialBCL in files)
            {
                if (Path.GetExtension(potentialBCL) == @".bcl" || Path.GetExtension(potentialBCL) == @".gz")
                {
                    var filename = Path.GetFileName(potentialBCL);
                    // The tile number is the third '_' field of the name before its first dot.
                    // Example: s_1_1101.bcl.gz gives 1101. Names that do not parse are ignored,
                    // and the result is sorted.
                    filename = filename.Split('.')[0];//one that is gzipped may have it's bcl within its path
                    var splitBcl = filename.Split('_');
                    if (splitBcl.Length >= 3)
                    {
                        int tileNumber;
                        var parseSuccessful = int.TryParse(splitBcl[2], out tileNumber);
                        if (parseSuccessful)
                        {
                            tileNumbers.Add(tileNumber);
                        }
                    }
                }
            }
            var bcTileNumbers = tileNumbers.ToArray();
            Array.Sort(bcTileNumbers);
            return bcTileNumbers;
        }

        /// <summary>
        ///     Get the tile numbers from the run configuration in case they don't follow the convention of starting at 1
        /// </summary>
        /// <param name="baseCallsFolder"></param>
        /// <returns></returns>
        protected Dictionary<int, List<int>> GetConfigTileNumbers(string baseCallsFolder)
        {
            // No config.xml returns null, which makes LoadRunAndTileInfo fall back to the .bci
            // file or the base call files.
            var configPath = Path.Combine(baseCallsFolder, "config.xml");
            if (!File.Exists(configPath))
            {
                return null;
            }
            var retVal = new Dictionary<int, List<int>>();
            try
            {
                var document = new XmlDocument();
                // With no resolver, Load does not fetch external resources referenced by the
                // document.
                document.XmlResolver = null;
                document.Load(configPath);
                // Each Lane element's Index attribute keys its list of Tile numbers. A repeated
                // lane index replaces the earlier list.
                XmlNodeList laneNodes = document.SelectNodes("/BaseCallAnalysis/Run/TileSelection/Lane");
                foreach (XmlNode laneNode in laneNodes)
                {
                    var index = int.Parse(laneNode.Attributes["Index"].Value);
                    retVal[index] = new List<int>();
                    XmlNodeList tileNodes = laneNode.SelectNodes("Tile");
                    foreach (XmlNode tileNode in tileNodes)
                    {
                        int tileNumber = int.Parse(tileNode.InnerText);
                        retVal[index].Add(tileNumber);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse error is rethrown with the folder and the original details, so a bad
                // file stops the run rather than silently using wrong tiles.
                throw new Exception(String.Format("Error parsing TileSelection from config.xml file at {0}.  Details: {1}", baseCallsFolder, ex));
            }
            return retVal;
        }

        /// <summary>
        ///     Adjust the cycles used based on sample sheet values
        /// </summary>
        /// <param name="rtaRunInfo"></param>
        protected void AdjustCyclesUsed(RunInfo rtaRunInfo)
        {
            // -1 means the sheet did not set the value, and the read keeps its RunInfo value.
            var firstStart = -1;
            var secondStart = -1;
            var firstEnd = -1;
            var secondEnd = -1;
            int temp;
            bool found = Sheet.GetIntegerSetting("read1startfromcycle", out temp);
            if (found)
            {
                firstStart = temp;
            }
            found = Sheet.GetIntegerSetting("read2startfromcycle", out temp);
            if (found)
            {
                secondStart = temp;
            }
            found = Sheet.GetIntegerSetting("read1endwithcycle", out temp);
            if (found)
            {
                firstEnd = temp;
            }
            found = Sheet.GetIntegerSetting("read2endwithcycle", out temp);
            if (found)
            {
                secondEnd = temp;
            }

            //set non-index read cycle values from sample sheet
            int counter = 0;
            // The settings apply to the first and second non-index reads in RunInfo order; index
            // reads are never changed. Changes made here alter the RunInfo objects shared with
            // FASTQ generation and alignment.
            foreach (var aRead in rtaRunInfo.Run.Reads)
            {
                if (!aRead.IsIndexedRead())
                {
                    counter++;
                    if (counter == 1 && firstStart != -1)
                    {
                        aRead.StartFromCycle = firstStart;
                    }
                    if (counter == 2 && secondStart != -1)
                    {
                        aRead.StartFromCycle = secondStart;
                    }
                    if (counter == 1 && firstEnd != -1)
                    {
                        aRead.EndWithCycle = firstEnd;
                    }
                    if (counter == 2 && secondEnd != -1)
                    {
                        aRead.EndWithCycle = secondEnd;
                    }
                }
            }
        }

        /// <summary>
        ///     Load Run, Run Folder and Tile information from run folders
        /// </summary>
        protected void LoadRunAndTileInfo()
        {
            // Rebuilds RTARunInfo from the sheet's source run folders in order, so run folder
            // indexes stay aligned with Sheet.GetSourceRunFolders().
            List<string> runFolders = Sheet.GetSourceRunFolders();
            RTARunInfo = new List<RunInfo>();
            for (int runFolderIndex = 0; runFolderIndex < runFolders.Count; runFolderIndex++)
            {
                var runFolderPath = runFolders[runFolderIndex];
                // A missing run folder or RunInfo.xml stops the job at once.
                if (!Directory.Exists(runFolderPath))
                {
                    throw new Exception(string.Format("Missing run folder: '{0}'", runFolderPath));
                }
                var runInfoPath = Path.Combine(runFolderPath, "RunInfo.xml");
                if (!File.Exists(runInfoPath))
                {
                    throw new Exception(string.Format("Missing file: {0}", runInfoPath));
                }
                RunInfo rtaRunInfo = RunInfo.Load(runInfoPath);
                // The sheet's cycle settings are applied as soon as the file is loaded, so every
                // later user sees the adjusted reads.
                AdjustCyclesUsed(rtaRunInfo);
                ValidateRunInfo(rtaRunInfo, runInfoPath);
                string barcode = rtaRunInfo.Run.Flowcell;
                // Two run folders with the same flowcell barcode are refused, because the barcode
                // maps to one run folder index.
                if (BarcodeToRunFolderIndex.ContainsKey(barcode))
                {
                    throw new Exception(String.Format("Error: Unable to handle two run folders with same flowcell barcode '{0}'", barcode));
                }
                RTARunInfo.Add(rtaRunInfo);
                BarcodeToRunFolderIndex[barcode] = runFolderIndex;
                string baseCallsFolder = Path.Combine(runFolderPath, "Data", "Intensities", "BaseCalls");

                //accumulate all of the lanes that we are going to need to analyze from this run folder
                var lanesToScan = new HashSet<int>();
                // Only lanes named by some sample for this run folder are scanned. Keys have the
                // form "runFolder|lane", so the folder must match the run folder path exactly.
                foreach (SampleSheet.Sample sample in Sheet.Samples)
                {
                    foreach (var runLane in sample.RunFoldersAndLanes.Keys)
                    {
                        var lane = runLane.Split(new char[] { '|' });
                        if (lane[0] == runFolderPath)
                        {
                            lanesToScan.Add(int.Parse(lane[1]));
                        }
                    }
                }

                // Tile sources in priority order: the TileSelection in config.xml, then the lane's
                // s_N.bci file, then names of base call files in the C1.1 folder. Each tile is
                // stored as "runFolderIndex lane tile", with a 0-based run folder index.
                Dictionary<int, List<int>> configTileNumbers = GetConfigTileNumbers(baseCallsFolder);
                if (configTileNumbers != null)
                {
                    foreach (var lane in configTileNumbers.Keys)
                    {
                        if (lanesToScan.Contains(lane))
                        {
                            foreach (var tileNumber in configTileNumbers[lane])
                            {
                                // Example: run folder index 0, lane 1, tile 1101 is stored as "0 1
                                // 1101".
                                string tileKey = string.Format("{0} {1} {2}", runFolderIndex, lane, tileNumber);
                                TileKeys.Add(tileKey);
                            }
                        }
                    }
                }
                else
                {
                    for (var lane = 1; lane <= rtaRunInfo.Run.FlowcellLayout.LaneCount; lane++)
                    {
                        if (lanesToScan.Contains(lane))
                        {
                            string laneFolderPath = Path.Combine(baseCallsFolder,
                                string.Format("L{0:D3}", lane));

                            string bciFilePath = Path.Combine(laneFolderPath, string.Format("s_{0}.bci", lane));
                            if (File.Exists(bciFilePath))
                            {
                                int[] tiles;
                                int[] tileClusters;
                                FileHelper.LoadBCIFile(bciFilePath, out tiles, out tileClusters);
                                foreach (var tileNumber in tiles)
                                {
                                    string tileKey = string.Format("{0} {1} {2}", runFolderIndex, lane, tileNumber);
                                    TileKeys.Add(tileKey);
                                }
                            }
                            else
                            {
                                string laneFolder = Path.Combine(laneFolderPath, "C1.1");
                                var tileNumbers = GetBaseCalledTileNumbers(laneFolder);
                                if (tileNumbers != null)
                                {
                                    foreach (var tileNumber in tileNumbers)
                                    {
                                        string tileKey = string.Format("{0} {1} {2}", runFolderIndex, lane, tileNumber);
                                        TileKeys.Add(tileKey);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // With a single run folder the barcode map is dropped, so code using
            // BarcodeToRunFolderIndex has to handle null.
            if (runFolders.Count == 1)
            {
                BarcodeToRunFolderIndex = null;
            }
            // Exclusions are applied last, after every run folder's tiles are known.
            LimitTilesUsingSampleSheet();
        }
        
        /// <summary>
        /// Remove tiles from TileKeys HashSet based on sample sheet settings
        /// </summary>
        private void LimitTilesUsingSampleSheet()
        {
            //apply sample sheet ExcludeTiles setting
            foreach (string sampleSettingKey in Sheet.Settings.Keys)
            {
                // Recognised keys are ExcludeTiles for every lane, ExcludeTilesLaneN, and
                // ExcludeTilesLaneNFlowcellM. Any parse failure reports the key and ignores that
                // setting.
                try
                {
                    string key = sampleSettingKey.ToLowerInvariant();
                    if (key == "excludetiles")
                    {
                        LimitTilesUsingSampleSheet(-1, -1, Sheet.Settings[sampleSettingKey]);
                        continue;
                    }
                    if (key.StartsWith("excludetileslane"))
                    {
                        // Example: "excludetileslane2flowcell1" gives lane 2 and flowcell 1.
                        // Without "flowcell" the whole remainder is the lane number.
                        int flowCellIndex = key.IndexOf("flowcell");
                        int laneNumber = -1;
                        int flowcellNumber = -1;
                        if (flowCellIndex == -1)
                        {
                            laneNumber = int.Parse(key.Substring("excludetileslane".Length));
                        }
                        else
                        {
                            int start = "excludetileslane".Length;
                            laneNumber = int.Parse(key.Substring(start, flowCellIndex - start));
                            flowcellNumber = int.Parse(key.Substring(flowCellIndex + "flowcell".Length));
                        }
                        LimitTilesUsingSampleSheet(flowcellNumber, laneNumber, Sheet.Settings[sampleSettingKey]);
                    }
                }
                catch
                {
                    OnError(String.Format("Error parsing sample sheet setting {0} - ignoring", sampleSettingKey));
                }
            }
        }

        private void LimitTilesUsingSampleSheet(int flowCell, int laneNumber, string Description)
        {
            var toExclude = new List<string>();
            // Tile lists may be separated by '+' or ','. Each piece is a single tile or an
            // inclusive range "a-b".
            var splitter = new char[] { '+', ',' };
            foreach (string piece in Description.Split(splitter))
            {
                if (string.IsNullOrEmpty(piece)) continue;
                int start = 0;
                int end = 0;
                if (piece.IndexOf('-') != -1)
                {
                    var startEndSplitter = piece.Split(new char[] { '-' });
                    start = int.Parse(startEndSplitter[0]);
                    end = int.Parse(startEndSplitter[1]);
                }
                else
                {
                    start = int.Parse(piece);
                    end = start;
                }
                foreach (var key in TileKeys)
                {
                    var keySplit = key.Split(new char[] { ' ' });
                    // The flowcell number from the sheet is 1-based while tile keys hold a 0-based
                    // run folder index, hence +1. A value of -1 matches every run folder or lane.
                    if (flowCell > 0 && int.Parse(keySplit[0]) + 1 != flowCell) continue;
                    if (laneNumber > 0 && int.Parse(keySplit[1]) != laneNumber) continue;
                    int tileNumber = int.Parse(keySplit[2]);
                    if (tileNumber >= start && tileNumber <= end)
                    {
                        toExclude.Add(key);
                    }
                }
            }
            // Matching keys are collected first and removed afterwards, because a HashSet cannot
            // change while it is being enumerated. Example: "1101-1103+2204" for lane 1 removes
            // tiles 1101, 1102, 1103 and 2204 in lane 1.
            foreach (var exclude in toExclude)
            {
                Console.WriteLine("Excluding tile: {0}", exclude);
                TileKeys.Remove(exclude);
            }
        }

        protected List<int> GetTileNumbers(int runFolderIndex, int laneNumber)
        {
            var retVal = new List<int>();
            // Scans every tile key. The order follows HashSet enumeration and is not sorted.
            foreach (string key in TileKeys)
            {
                var split = key.Split(new char[] { ' ' });
                if (int.Parse(split[0]) == runFolderIndex && int.Parse(split[1]) == laneNumber)
                {
                    retVal.Add(int.Parse(split[2]));
                }
            }
            return retVal;
        }

        protected void PurgeOldDemuxFiles(string folder, int sourceRunFolderNumber)
        {
            // Removes the .demux files whose names end with this run folder number, so stale tiles
            // from an earlier run cannot be read.
            var files = Directory.GetFiles(folder, string.Format("*_{0}.demux", sourceRunFolderNumber));
            foreach (string file in files)
            {
                string fullPath = Path.Combine(folder, file);
                Utilities.SafeDelete(fullPath);
            }
        }

        protected void LogDemuxStatsToInterops(int runFolderIndex, string runFolder, RunInfo rtaRunInfo)
        {
            int sourceRunFolderNumber = 0;
            int numIndexedReadsSeen = 0;
            // sourceRunFolderNumber ends as the 1-based read position of the second index read, or
            // of the first when only one exists. Example: reads R, I, I, R give 3. It is passed to
            // the metrics writer with each record.
            for (int i = 0; i < rtaRunInfo.Run.Reads.Count; ++i)
            {
                if (rtaRunInfo.Run.Reads[i].IsIndexedRead())
                {
                    numIndexedReadsSeen += 1;
                    if (numIndexedReadsSeen < 3)
                    {
                        sourceRunFolderNumber = i + 1;
                    }
                }
            }
            string interopDir = Path.Combine(runFolder, "InterOp");
            if (!Directory.Exists(interopDir))
            {
                OnLog(String.Format("InterOp folder not found at {0} - not reporting demux stats to interops", interopDir));
                return;
            }
            // The metrics file is recreated from scratch each time.
            string path = Path.Combine(interopDir, "IndexMetricsOut.bin");
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // True only until the first record is written, so the writer can tell the first write
            // to the stream from later ones.
            var firstLane = true;
            using (FileStream fs = new FileStream(path, System.IO.FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                string baseCalls = Path.Combine(runFolder, "Data");
                baseCalls = Path.Combine(baseCalls, "Intensities");
                baseCalls = Path.Combine(baseCalls, "BaseCalls");
                for (int lane = 1; lane <= rtaRunInfo.Run.FlowcellLayout.LaneCount; ++lane)
                {
                    int[] tiles = null;
                    int[] tileClusters = null;
                    var totalTiles = 0;
                    string laneFolder = Path.Combine(baseCalls, string.Format("L{0:D3}", lane));
                    if (Directory.Exists(laneFolder))
                    {
                        bool[] passed = null;
                        var havePassed = false;
                        string filterFile = Path.Combine(laneFolder, string.Format("s_{0}.filter", lane));
                        // A lane-level s_N.filter file holds pass-filter flags for every tile in
                        // one array, with tile sizes taken from the lane's .bci file. A failed
                        // .bci load clears the flags so every cluster is counted.
                        if (File.Exists(filterFile))
                        {
                            havePassed = true;
                            try { FileHelper.LoadFilterFile(filterFile, out passed); }
                            catch { }

                            string bciFilePath = Path.Combine(laneFolder, string.Format("s_{0}.bci", lane));
                            try { FileHelper.LoadBCIFile(bciFilePath, out tiles, out tileClusters); }
                            catch { passed = null; }
                        }


                        foreach (string tileKey in TileKeys)
                        {
                            var keyParts = tileKey.Split(new char[] { ' ' });
                            if (int.Parse(keyParts[0]) != runFolderIndex || int.Parse(keyParts[1]) != lane) continue;
                            int tileNumber = int.Parse(keyParts[2]);

                            // Without a lane-level filter, each tile's own filter file is tried.
                            // When it is missing or unreadable, every cluster counts as passing.
                            if (!havePassed)
                            {
                                passed = null;
                                filterFile = FileHelper.GetFilterFilePath(lane, tileNumber, laneFolder);
                                if (File.Exists(filterFile))
                                {
                                    try { FileHelper.LoadFilterFile(filterFile, out passed); }
                                    catch { }
                                }
                            }
                            if (havePassed && passed != null)
                            {
                                //find out how many clusters long the passed array should be
                                totalTiles = 0;
                                // Finds the tile's starting offset in the lane-wide filter array
                                // by adding the cluster counts of earlier tiles. Example: tiles
                                // [1101, 1102, 1103] with [100, 120, 90] clusters put tile 1103 at
                                // 220.
                                for (int i = 0; i < tiles.Length; ++i)
                                {
                                    if (tiles[i] == tileNumber) { break; }
                                    totalTiles += tileClusters[i];
                                }
                            }

                            string path2 = IsisFilePaths.DemuxFilePath(RunJob.RunFolder, lane, tileNumber, runFolderIndex + 1);

                            ushort[] Samples = null;
                            if (File.Exists(path2))
                            {
                                Samples = FileHelper.LoadDemultiplexFile(path2);
                                var Count = new uint[Sheet.Samples.Count];
                                for (var i = 0; i < Samples.Length; ++i)
                                {
                                    // Clusters beyond the end of the filter array count as
                                    // passing. Demux value 0 means undetermined and is not
                                    // counted, because subtracting 1 makes it negative.
                                    if (passed == null || (i + totalTiles) >= passed.Length || passed[i + totalTiles])
                                    {
                                        var sample = Samples[i] - 1;
                                        if (sample >= 0)
                                            Count[sample]++;
                                    }
                                }

                                var sampleToInfo = new Dictionary<string, InterOp.Model.Metrics.IndexInfo>();
                                for (var i = 0; i < Count.Length; ++i)
                                {
                                    if (Count[i] != 0)
                                    {
                                        var runfoldercomparison = string.Format("{0}|{1}", runFolder, lane);

                                        if (!Sheet.Samples[i].RunFoldersAndLanes.ContainsKey(runfoldercomparison))
                                            Console.WriteLine("Warning: Index sequence not found for sample {0} in {1}", i, runfoldercomparison);
                                        else
                                        {
                                            string description = Sheet.Samples[i].RunFoldersAndLanes[runfoldercomparison];
                                            // The index description "a|b" becomes "a-b" and also
                                            // serves as the dictionary key, so samples sharing a
                                            // description overwrite each other's entry.
                                            description = description.Replace('|', '-');
                                            var info = new InterOp.Model.Metrics.IndexInfo(description, Sheet.Samples[i].SampleID, Sheet.Samples[i].SampleProject);
                                            info.Count = Count[i];
                                            sampleToInfo[description] = info;
                                        }
                                    }
                                }
                                if (sampleToInfo.Keys.Count > 0)
                                {
                                    // A tile is written only when some sample has clusters in it.
                                    InterOp.IO.Write.InterOpStreamWriter.LogIndexMetrics(fs, firstLane, lane,
                                                                       tileNumber, sourceRunFolderNumber,
                                                                       sampleToInfo);
                                    firstLane = false;
                                }
                            }
                        }
                    }
                }
            }
        }

        protected void DemultiplexLane(object start)
        {
            var param = (DemuxJobInfo)start;
            try
            {
                DemultiplexLane(param.rtaRunInfo, param.runFolderIndex, param.runFolder, param.laneNumber);
            }
            catch (Exception ex)
            {
                // Thread entry point. Any exception is handed to the delegate, because an
                // exception left unhandled on a thread would end the process.
                param.ExceptionDelegate(ex);
            }
        }
        protected void DemultiplexLane(RunInfo rtaRunInfo, int runFolderIndex, string runFolder, int laneNumber)
        {
            // Lanes with no tiles after exclusion are skipped.
            var limitTileNumbers = GetTileNumbers(runFolderIndex, laneNumber);
            if (limitTileNumbers.Count == 0)
            {
                return;
            }

            string baseCalls = Path.Combine(runFolder, "Data");
            baseCalls = Path.Combine(baseCalls, "Intensities");
            baseCalls = Path.Combine(baseCalls, "BaseCalls");
            string laneFolder = Path.Combine(baseCalls, string.Format("L00{0}", laneNumber));

            // Quick existence check for the lane folder before doing extra work
            if (!Directory.Exists(laneFolder)) { return; }

            // Demux output paths are numbered with the 1-based run folder number.
            var samples = Sheet.GetSamples(runFolder, laneNumber);
            var indexingScheme = GetIndexingScheme(rtaRunInfo, runFolder, laneNumber);
            //make sure directories are created
            var outputPath = Path.GetDirectoryName(IsisFilePaths.DemuxFilePath(RunJob.RunFolder, laneNumber, 0,
                runFolderIndex + 1));
            // Old .demux files for this run folder are purged before any early return, so a lane
            // that is no longer demultiplexed cannot leave stale assignments behind.
            if (!Directory.Exists(outputPath)) Directory.CreateDirectory(outputPath);

            // Ensure we don't leave anything lying around from a previous run...
            PurgeOldDemuxFiles(outputPath, runFolderIndex + 1);

            //if there is only sample in a lane, no demultiplexing happens
            if (indexingScheme == null && samples.Count < 2) return;
            // A lane with several samples and no index scheme cannot be split, so the job stops.
            if (indexingScheme == null)
            {
                throw new Exception(string.Format("Error: Unable to demultiplex samples in lane {0} for {1} - no index read(s) available", laneNumber, runFolder));
            }
            // Zero allowed mismatches triggers the warning that index sequences are fewer than
            // three bases apart.
            var mismatches = indexingScheme.GetAllowedMismatchCount();
            if (mismatches == 0) OnLog("Warning: Index sequences differ by < 3 bases");
            var demuxObject = new Demultiplexer(indexingScheme.AllIndexSequences.ToArray(),
                indexingScheme.SampleMapping.ToArray(), mismatches);
            demuxObject.ConvertMissingFilesToNoCalls = Config.ConvertMissingBCLsToNoCalls;
            var demultiplexer = demuxObject;
            //this file will contain a row for each tile's percent demultiplexed, create it in the analysis folder
            //for the run
            var demuxSummaryPath = Path.Combine(AnalysisInfo.AlignmentFolder, string.Format("DemultiplexSummaryF{0}L{1}.txt",
                (runFolderIndex + 1), laneNumber));

            // Writes the summary as it goes: a header of sample numbers and names with a leading
            // column for undetermined, then one row per tile of percentages. The first value in
            // each row is the undetermined share.
            using (var writer = new StreamWriter(demuxSummaryPath))
            {
                writer.Write("SampleNumber\t0\t");
                foreach (var sample in samples)
                {
                    writer.Write("{0}\t", sample.Index);
                }
                writer.WriteLine();
                writer.Write("SampleName\tNone\t");
                foreach (var sample in samples)
                {
                    writer.Write("{0}\t", sample.Name);
                }
                writer.WriteLine();
                demultiplexer.ResetCommonSequences();
                //read the nested bcl files
                var bciFilePath = Path.Combine(laneFolder, string.Format("s_{0}.bci", laneNumber));
                // Lanes with a .bci file hold all tiles in one file: every cluster is
                // demultiplexed in one call, then the result is cut back into tiles by their
                // cluster counts.
                if (File.Exists(bciFilePath))
                {
                    int[] headerTiles;
                    int[] tileClusters;
                    FileHelper.LoadBCIFile(bciFilePath, out headerTiles, out tileClusters);
                    var filterFile = Path.Combine(laneFolder, string.Format("s_{0}.filter", laneNumber));
                    bool[] passed = null;
                    // The filter file is loaded without a try block here, so an unreadable filter
                    // stops demultiplexing for this lane.
                    FileHelper.LoadFilterFile(filterFile, out passed);
                    int totalClusters = 0;
                    foreach (int numClusters in tileClusters)
                    {
                        totalClusters += numClusters;
                    }
                    var Samples = demultiplexer.DemultiplexBigBcl(laneFolder, totalClusters,
                        indexingScheme.IndexReadCycle, indexingScheme.IndexCycleCount, indexingScheme.IndexRead2Cycle,
                        indexingScheme.Index2CycleCount, passed);
                    //slice it back up
                    int runningTileTotal = 0;
                    for (int tIndex = 0; tIndex < headerTiles.Length; ++tIndex)
                    {
                        var tileNumberHeader = headerTiles[tIndex];
                        var tileTotal = tileClusters[tIndex];
                        //determine the number of clusters that passed filters
                        var passedForPurpose = tileTotal;
                        // Percentages are taken over clusters passing filter in this tile's slice
                        // of the lane-wide array. Zero passing is replaced by 1 to avoid dividing
                        // by zero.
                        if (passed != null)
                        {
                            passedForPurpose = 0;
                            for (int index = runningTileTotal; index < runningTileTotal + tileTotal; index++)
                            {
                                if (index < passed.Length && passed[index])
                                {
                                    passedForPurpose++;
                                }
                            }
                            if (passedForPurpose == 0)
                            {
                                passedForPurpose = 1; // avoid a divide by zero trying to report statistics		
                            }
                        }
                        var path2 = IsisFilePaths.DemuxFilePath(RunJob.RunFolder, laneNumber, tileNumberHeader,
                            runFolderIndex + 1);
                        // Saves only this tile's slice of the lane-wide assignments, from
                        // runningTileTotal for tileTotal clusters.
                        FileHelper.SaveDemultiplexFile(Samples, path2, runningTileTotal, tileTotal);

                        writer.Write("L{0}T{1}\t", laneNumber, tileNumberHeader);
                        // Slot 0 counts undetermined clusters and slot N counts sample index N.
                        // Example: 1000 passing clusters with 50 undetermined give 5 in the first
                        // column.
                        var Count = new int[Sheet.Samples.Count + 1];
                        for (var i = runningTileTotal; i < runningTileTotal + tileTotal; ++i)
                        {
                            if (passed == null || i >= passed.Length || passed[i])
                                Count[Samples[i]]++;
                        }
                        float percentError = (float)100 * (float)Count[0] / (float)passedForPurpose;
                        writer.Write("{0}\t", percentError);
                        foreach (var sample in samples)
                        {
                            writer.Write("{0}\t", ((float)(100 * Count[sample.Index])) / (float)passedForPurpose);
                        }
                        writer.WriteLine();

                        //add to the running tile total
                        runningTileTotal += tileTotal;
                    }
                }
                else
                {
                    // Without a .bci file, each tile's index bases are read from separate base
                    // call files, which must exist for the first index cycle.
                    var indexLaneFolder = Path.Combine(laneFolder, string.Format("C{0}.1", indexingScheme.IndexReadCycle));
                    if (!Directory.Exists(indexLaneFolder))
                        throw new Exception(string.Format("Error: No index bcl files seen for lane {0} at {1}", laneNumber, indexLaneFolder));
                    foreach (int tileNumber in limitTileNumbers)
                    {
                        string tileString = string.Format("s_{0}_{1}", laneNumber, tileNumber);
                        string bclPath = string.Format("s_{0}_{1}.bcl", laneNumber, tileNumber);
                        string filterPath = FileHelper.GetFilterFilePath(laneNumber, tileNumber, laneFolder);
                        bool[] passed = null;
                        // An unreadable filter is reported, and the tile's statistics then cover
                        // every cluster.
                        if (File.Exists(filterPath))
                        {
                            try
                            {
                                FileHelper.LoadFilterFile(filterPath, out passed);
                            }
                            catch
                            {
                                OnError(String.Format("Error loading .filter file from {0} - demux stats will be reported for all clusters", filterPath));
                            }
                        }
                        OnLog(string.Format("Demultiplex tile: {0}", tileString));
                        var Samples = demultiplexer.Demultiplex(laneFolder, indexingScheme.IndexReadCycle,
                            indexingScheme.IndexCycleCount, indexingScheme.IndexRead2Cycle,
                            indexingScheme.Index2CycleCount, bclPath, passed);
                        var path2 = IsisFilePaths.DemuxFilePath(RunJob.RunFolder, laneNumber, tileNumber, runFolderIndex + 1);
                        FileHelper.SaveDemultiplexFile(Samples, path2);


                        writer.Write("{0}\t", tileString);
                        //report everything
                        var totalForStats = Samples.Length;
                        // Counts passing clusters over the whole filter array; zero is replaced by
                        // 1 to avoid dividing by zero.
                        if (passed != null)
                        {
                            totalForStats = 0;
                            foreach (var passing in passed)
                            {
                                if (passing)
                                    totalForStats++;
                            }
                            if (totalForStats == 0)
                            {
                                totalForStats = 1; // avoid a divide by zero trying to report statistics
                            }
                        }
                        var Count = new int[Sheet.Samples.Count + 1];
                        for (var i = 0; i < Samples.Length; ++i)
                        {
                            if (passed == null || i >= passed.Length || passed[i])
                                Count[Samples[i]]++;
                        }
                        float percentError = (float)100 * (float)Count[0] / (float)totalForStats;
                        writer.Write("{0}\t", percentError);
                        foreach (var sample in samples)
                        {
                            writer.Write("{0}\t", ((float)(100 * Count[sample.Index])) / (float)totalForStats);
                        }
                        writer.WriteLine();
                    }
                }
                // The above updates the demux summary information as each tile is demultiplexed, making this information
                // available for long cluster runs (even before this lane-based demux operation ends...)
                // Add summary information to the bottom of the demux summary file as well...
                if (0 < demuxObject.MaxSequencesToReport)
                {
                    // Adds the most common index sequences to the end of the summary when the
                    // demultiplexer is set to report any.
                    demuxObject.AppendMostPopularSequences(writer);
                }
            }
        }

        /// <summary>
        /// Logs only to the console and sets the flag; AssignClustersToSamples checks the flag
        /// after every lane has ended.
        /// </summary>
        private void HandleDemuxThreadException(Exception e)
        {
            Console.WriteLine(string.Format("ERROR: An error occurred while demultiplexing:\n{0}", e.ToString()));
            this.FailedDemuxFlag = true;
        }

        /// <summary>
        ///     This demultiplexes the samples in each lane and creats an output .demux file associated with each tile number and lane
        /// </summary>
        protected void AssignClustersToSamples()
        {
            List<string> sourceRunFolder = Sheet.GetSourceRunFolders();

            // The number passed with the message is a progress percentage.
            OnLog("Demultiplexing Started", 5);                             // Sum of other percentages must equal 100

            // One job per run folder and lane, whether or not samples use the lane; lanes without
            // tiles return at once.
            var jobs = new List<DemuxJobInfo>();
            for (int runFolderIndex = 0; runFolderIndex < sourceRunFolder.Count; runFolderIndex++)
            {
                String runFolder = sourceRunFolder[runFolderIndex];
                RunInfo rtaRunInfo = RTARunInfo[runFolderIndex];
                for (int lane = 1; lane <= rtaRunInfo.Run.FlowcellLayout.LaneCount; ++lane)
                {
                    DemuxJobInfo info = new DemuxJobInfo();
                    info.rtaRunInfo = rtaRunInfo;
                    info.runFolder = runFolder;
                    info.runFolderIndex = runFolderIndex;
                    info.laneNumber = lane;
                    info.ExceptionDelegate = HandleDemuxThreadException;
                    jobs.Add(info);
                }
            }
            // Zero or a negative value uses one thread per processor.
            int numThreads = Config.FastqProcessCount;
            if (numThreads <= 0)
            {
                numThreads = Environment.ProcessorCount;
            }

            List<Thread> threads = new List<Thread>();
            // Finished threads are pruned on each pass. New lanes start in order whenever a slot
            // is free, and the loop ends only when no jobs are left and every thread has ended.
            while (threads.Count > 0 || jobs.Count > 0)
            {
                //remove finished threads
                threads.RemoveAll(t => !t.IsAlive);
                if (threads.Count == numThreads)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                while (jobs.Count > 0 && threads.Count < numThreads)
                {
                    Thread t = new Thread(new ParameterizedThreadStart(DemultiplexLane));
                    threads.Add(t);
                    t.Name = string.Format("Demultiplex L{0}", jobs[0].laneNumber);
                    Console.WriteLine(">>>Start demux thread: {0}", t.Name);
                    // The job object is passed to the thread before it leaves the queue, so each
                    // thread gets its own lane.
                    t.Start(jobs[0]);
                    jobs.RemoveAt(0);
                }
            }

            // Raised only after all lanes finish, so one failure still lets the other lanes
            // complete.
            if (FailedDemuxFlag)
            {
                throw new Exception("Demultiplexing of samples failed - aborting analysis.  Please check the error log and sample sheet for issues.");
            }

            // Index metrics are optional. Failures are logged per run folder and do not fail the
            // run.
            if (Config.ReportDemuxToInterops)
            {
                for (int runFolderIndex = 0; runFolderIndex < sourceRunFolder.Count; runFolderIndex++)
                {
                    String runFolder = sourceRunFolder[runFolderIndex];
                    RunInfo rtaRunInfo = RTARunInfo[runFolderIndex];
                    try
                    {
                        LogDemuxStatsToInterops(runFolderIndex, runFolder, rtaRunInfo);
                    }
                    catch (Exception ex)
                    {
                        OnError(String.Format("Error recording demultiplexing stats in InterOp files: {0}", ex.ToString()));
                    }
                }
            }
        }

        /// <summary>
        ///     This method processes each sample - Must be run after the analyze clusters method.
        /// </summary>
        protected void InvokeFreeBayes()
        {
            // Looks up the executable under the name "freebayes", using any CustomExecutablePath
            // setting from the sheet.
            string freebayesPath = Utilities.GetExecutablePath("freebayes", RunJob.Workflow.WorkflowSettings.CustomExecutablePaths);
            string loggingFolder = Path.Combine(RunJob.AlignmentFolder, "Logging");

            // One job per sample. The VCF is written next to the sample's BAM with the same base
            // name, and the sample's WholeGenomeFastaPath must already be set.
            var jobs = new List<UnitOfWork>();
            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                var work = new UnitOfWork();
                work.ExecutablePath = freebayesPath;
                work.LoggingFolder = loggingFolder;
                string bamPath = GetBamPathFromSampleNumber(i + 1);
                string bamPath2 = Path.GetDirectoryName(bamPath);
                string bamPath3 = Path.GetFileNameWithoutExtension(bamPath);
                string vcfPath = Path.Combine(bamPath2, bamPath3 + ".vcf");
                work.CommandLine = string.Format(@"--bam ""{0}"" --vcf ""{1}"" --fasta-reference ""{2}"" ",
                    GetBamPathFromSampleNumber(i + 1), vcfPath, Sheet.Samples[i].WholeGenomeFastaPath);
                work.LoggingStub = String.Format("{0}.freebayes", bamPath3);
                jobs.Add(work);
            }
            // Runs at most two samples at a time.
            Utilities.DoWorkParallelThreads(Config, OnLog, OnError, jobs, 2, true, true, true);

            // Annotation failures are logged and the workflow continues with unannotated output.
            try
            {
                AnnotateSampleVCFFiles();
            }
            catch (Exception e)
            {
                OnError(string.Format("Error encountered annotating variants; continuing.  Error message: {0}", e));
            }
        }

        protected void InvokeSomaticVariantCaller(NexteraManifest[] nexteraManifests)
        {
            //set up genome test files to be in workflow genome folder
            List<string> intervalFiles = new List<string>();
            // Without manifests no interval files are written.
            if (nexteraManifests != null)
            {
                // The returned array is indexed by 1-based sample number, hence manifests[i + 1].
                NexteraManifest[] manifests = NexteraManifest.GetNexteraManifestsBySample(nexteraManifests, this.Sheet);
                for (int i = 0; i < Sheet.Samples.Count; i++)
                {
                    string bedPath = Path.Combine(RunJob.AlignmentFolder, string.Format("Intervals_{0}.picard", i + 1));
                    intervalFiles.Add(bedPath);
                    using (var writer = new StreamWriter(bedPath))
                    {
                        // Regions are shrunk by their probe lengths at each end. Example: region
                        // 1000-1200 with probes of 20 and 25 bases is written as 1020 and 1175.
                        foreach (NexteraManifest.ManifestRegion region in manifests[i + 1].Regions)
                        {
                            //picard insists on start position 0 based coordinates, not 1
                            writer.WriteLine("{0}\t{1}\t{2}", region.Chromosome, region.Start + region.StartProbeLength, region.End - region.EndProbeLength);
                        }
                    }
                }
            }


            // Runs the somatic caller over the alignment folder with a maximum quality score of
            // 100.
            EvaluateSomaticSNPsAndIndels(RunJob.AlignmentFolder,
                this.AnalysisInfo.GenomeFolders, "SomaticVariantCaller", 100,
                RunJob.Workflow.WorkflowSettings.VarCallerSettings);
            if (!Config.RetainTempFiles)
            {
                Utilities.SafeDelete(intervalFiles);
            }
            try
            {
                AnnotateSampleVCFFiles();
            }
            catch (Exception e)
            {
                OnError(string.Format("Error encountered annotating variants; continuing.  Error message: {0}", e));
            }

        }

        protected void AnnotateSampleVCFFiles()
        {
            // Annotates the plain VCF first, because the genome VCF merge below takes its variant
            // records from the annotated result.
            AnnotateSampleVCFFiles(false, false);
            if (RunJob.Workflow.WorkflowSettings.VarCallerSettings.OutputGenomeVcf)
            {
                List<string> toBeCleanedUp = new List<string>();
                for (int i = 0; i < Sheet.Samples.Count; i++)
                {
                    int sampleNumber = i + 1;
                    string genomeVcfName = string.Format("{0}_S{1}.genome.vcf", FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[i].Name), sampleNumber);
                    string variantVcfName = string.Format("{0}_S{1}.vcf", FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[i].Name), sampleNumber);
                    string genomeVcfFile = Path.Combine(RunJob.AlignmentFolder, genomeVcfName);
                    string variantVcfFile = Path.Combine(RunJob.AlignmentFolder, variantVcfName);
                    if (!File.Exists(genomeVcfFile))
                    {
                        OnError(string.Format("Warning: No genome.vcf file found at {0}", genomeVcfFile));
                        continue;
                    }

                    // The genome VCF is renamed to .unannotated and rebuilt under its original
                    // name, with variant records taken from the annotated VCF.
                    File.Move(genomeVcfFile, genomeVcfFile + ".unannotated");
                    MergeVariantsIntoGenomeVcf(genomeVcfFile + ".unannotated", variantVcfFile, genomeVcfFile);
                    toBeCleanedUp.Add(genomeVcfFile + ".unannotated");
                }
                if (!Config.RetainTempFiles)
                {
                    foreach (var path in toBeCleanedUp)
                    {
                        Utilities.SafeDelete(path);
                    }
                }
            }
        }

        protected void AnnotateSampleVCFFiles(bool UsePairedSamples, bool isGenomeVCF)
        {
            var pathsToDelete = new List<string>();

            // Samples are grouped by genome, using 1-based GenomeNumber, because post-processing
            // and annotation need that genome's metadata.
            for (var i = 0; i < AnalysisInfo.GenomeInfo.Count; i++)
            {
                var gnmeInfo = AnalysisInfo.GenomeInfo[i];
                // The annotation genome folder is the directory of the genome's first FASTA file.
                var genome = Path.GetDirectoryName(gnmeInfo.Sequences[0].FastaPath);

                var inputVCFFiles = new List<string>();
                var outputVCFFiles = new List<string>();
                var fileWithPathOfAnnotatedVariants = new List<string>();

                for (var j = 0; j < Sheet.Samples.Count; j++)
                {
                    var sampleNumber = j + 1;
                    if (Sheet.Samples[j].GenomeNumber != i + 1)
                        continue;
                    string extension = isGenomeVCF ? "genome.vcf" : "vcf";
                    // Paired-sample names carry no sample number. Example: sample A, number 3 uses
                    // A_S3.vcf normally and A.vcf when paired.
                    var vcfFile = UsePairedSamples
                                      ? string.Format("{0}.{1}",
                                                      FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[j].Name),
                                                      extension)
                                      : string.Format("{0}_S{1}.{2}",
                                                      FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[j].Name),
                                                      sampleNumber, extension);
                    string vcfToAnnotate = Path.Combine(RunJob.AlignmentFolder, vcfFile);

                    string filenameWithoutExtension = Path.GetFileNameWithoutExtension(vcfToAnnotate);
                    var vcfRawVariants = Path.Combine(RunJob.AlignmentFolder, string.Format("{0}.raw.vcf", filenameWithoutExtension));
                    var vcfUnannotate = Path.Combine(RunJob.AlignmentFolder, string.Format("{0}.unannotated.vcf", filenameWithoutExtension));

                    if (!File.Exists(vcfToAnnotate))
                    {
                        // A missing VCF is only a warning. When paired and a .raw.vcf is already
                        // present, the sample is skipped silently.
                        if (!UsePairedSamples || !File.Exists(vcfRawVariants))
                        {
                            OnError(string.Format("Warning: No .vcf file found at {0}", vcfToAnnotate));
                        }
                        continue;
                    }
                    Utilities.SafeDelete(vcfRawVariants);
                    // Renames work in three stages: the VCF becomes .raw.vcf, post-processing
                    // writes .unannotated.vcf, and the annotator writes back under the original
                    // name. Example: A_S3.vcf, then A_S3.raw.vcf, then A_S3.unannotated.vcf, then
                    // A_S3.vcf.
                    File.Move(vcfToAnnotate, vcfRawVariants);

                    inputVCFFiles.Add(vcfRawVariants);
                    outputVCFFiles.Add(vcfUnannotate);
                    fileWithPathOfAnnotatedVariants.Add(vcfToAnnotate);
                    pathsToDelete.Add(vcfUnannotate);
                    pathsToDelete.Add(vcfRawVariants);
                }

                if (inputVCFFiles.Count == 0)
                    continue;

                // Post-processing uses a copy of the filters with strand bias turned off.
                VariantCallingFilterSettings filterOptions = GetPostProcessingFilters(RunJob.Workflow.WorkflowSettings.VarCallerSettings.Filters);
                VCFPostProcessor.PostProcessVCFFiles(inputVCFFiles, outputVCFFiles, gnmeInfo, filterOptions, null, null);

                string chosenAnnotationFolder = null;

                // Only Mars, Watson and None are handled here; any other annotator setting reaches
                // the default and throws.
                switch (RunJob.Workflow.WorkflowSettings.VarCallerSettings.Annotation)
                {
                    case SupportedVariantAnnotators.Mars:
                        {
                            if (!string.IsNullOrEmpty(RunJob.Workflow.WorkflowSettings.AnnotationFolder))
                            {
                                chosenAnnotationFolder = RunJob.Workflow.WorkflowSettings.AnnotationFolder;
                            }
                            VariantAnnotator.AnnotateVCFFiles(outputVCFFiles, fileWithPathOfAnnotatedVariants, genome, chosenAnnotationFolder, 
                                RunJob.Workflow.WorkflowSettings.VarCallerSettings.DbSNPVersion, gnmeInfo, OnError, OnLog);
                            break;
                        }
                    case SupportedVariantAnnotators.Watson:
                        {
                            // Determines knowledgebase settings...
                            var iasSource = RunJob.Workflow.WorkflowSettings.VarCallerSettings.AnnotationSource;

                            // Determines the specific type of annotation (e.g. Transcripts or Enhanced)
                            var iasCfgFileName = RunJob.Workflow.WorkflowSettings.VarCallerSettings.AnnotationConfig;

                            var knowledgebaseVersion = RunJob.Workflow.WorkflowSettings.VarCallerSettings.IASDatabaseVersion;

                            var fileWithIGMDAnnotation = RunJob.Workflow.WorkflowSettings.VarCallerSettings.AnnotateHGMD;

                            var filterOutAnnotationNames = RunJob.Workflow.WorkflowSettings.VarCallerSettings.SkipAnnotationForVariantFilter;

                            // The service address, token and timeouts come from configuration, not
                            // from the sample sheet.
                            var Name = Config.EldeNoServiceUri;
                            var BaseSpaceToken = Config.EldeNoServiceBaseSpaceToken;
                            var chunkTimeoutIAS = Config.EldeNoServiceChunkTimeOut;
                            var runTimeoutIAS = Config.EldeNoServiceTotalTimeOut;

                            IASWrapper.AnnotateVCFFiles(outputVCFFiles, fileWithPathOfAnnotatedVariants,
                                                        AnalysisInfo.LoggingFolder,
                                                        iasCfgFileName, iasSource, Name, BaseSpaceToken, chunkTimeoutIAS, runTimeoutIAS,
                                                        knowledgebaseVersion, OnError, OnLog, fileWithIGMDAnnotation, filterOutAnnotationNames, false);
                            break;
                        }
                    case SupportedVariantAnnotators.None:
                        {
                            VariantAnnotator.MoveRawToAnnotated(outputVCFFiles, fileWithPathOfAnnotatedVariants);
                            break;
                        }
                    default:
                        throw new Exception("Error: Unknown variant annotator - please update configuration to use a valid variant annotator (or None)");
                }
            }

            // Removes the intermediate .raw.vcf and .unannotated.vcf files unless temporary files
            // are to be kept.
            if (!Config.RetainTempFiles)
            {
                foreach (var path in pathsToDelete)
                {
                    Utilities.SafeDelete(path);
                }
            }
        }

        /// <summary>
        /// Move the input vcf path (presumably containing raw results) to output vcf path and 
        /// launch the appropriate variant annotator
        /// </summary>
        /// <param name="vcfPath"></param>
        public static string AnnotateSVVCFFile(string vcfPath, SupportedVariantAnnotators annotator, string logFolder, string annotationConfig, string annotationSource,
            string annotationURI, string annotationServiceBaseSpaceToken, int annotationServiceChunkTimeOut, int annotationServiceTotalTimeOut,
            string referenceFolder, string annotationFolder,
            ErrorHandler error, ErrorHandler log)
        {
            // No annotator means no change: the file stays in place and null is returned.
            if (annotator == SupportedVariantAnnotators.None)
            {
                return null;
            }
            // The original file is moved to a staged name. Example: x.vcf becomes
            // x.vcf.unannotated.vcf, and the annotator writes its result back to x.vcf.
            string vcfFileName = vcfPath + ".unannotated.vcf";
            try
            {
                if (System.IO.File.Exists(vcfFileName))
                {
                    System.IO.File.Delete(vcfFileName);
                }
                File.Move(vcfPath, vcfFileName);
            }
            catch (Exception ex)
            {
                // A staging failure is reported and null returned, so the caller can carry on
                // without annotation.
                error(String.Format("Unable to stage vcf file {0} for annotation. No annotation performed. Error was: {1}", vcfPath, ex.Message));
                return null;
            }
            switch (annotator)
            {
                case SupportedVariantAnnotators.LocalIAS:
                    {
                        // Without an annotation folder the staged path is returned and nothing is
                        // written back to vcfPath.
                        if (annotationFolder == null) 
                        {
                            // Cannot annotate - nothing we can do but ignore...
                            return vcfFileName;
                        }
                        string annotationCustomDir = Path.Combine(annotationFolder, "IAS");
                        // Uses a freshly loaded configuration, because a static method has no
                        // worker Config.
                        LocalIASWrapper w2 = new LocalIASWrapper(error, log, null, IsisConfiguration.GetConfiguration());

                        w2.AnnotateVCFFile(vcfFileName, vcfPath, logFolder, annotationSource,  annotationCustomDir, null, false);
                        break;
                    }
                case SupportedVariantAnnotators.Watson:
                    {
                        IASWrapper.AnnotateVCFFile(vcfFileName, vcfPath, logFolder,
                            annotationConfig, annotationSource, annotationURI, 
                            annotationServiceBaseSpaceToken, annotationServiceChunkTimeOut, annotationServiceTotalTimeOut,
                            string.Empty, error,
                            log, false, null, true);
                        break;
                    }
                case SupportedVariantAnnotators.SVAnnotate:
                    {
                        SVAnnotateWrapper.AnnotateVCFFile(vcfFileName, vcfPath, logFolder, annotationSource, referenceFolder, annotationFolder, error, log);
                        break;
                    }
                // Mars or any other annotator not handled here throws.
                default:
                    throw new ApplicationException(string.Format("Invalid SVAnnotation setting: {0}", annotator));
            }
            return vcfFileName;
        }

        public List<string> AnnotateVCFFiles(List<string> vcfPaths,SampleSheet.Sample sample)
        {
            // Get references for the portions of the Sample Sheet that drive annotation...
            var wfSettings = RunJob.Workflow.WorkflowSettings;
            // All annotation settings come from the workflow's variant caller settings, which the
            // sample sheet may have overridden.
            var wfVCSettings = wfSettings.VarCallerSettings;
            var hasAnnotation = wfVCSettings.Annotation;
            var logFolder = AnalysisInfo.LoggingFolder;

            var annotationConfig = wfVCSettings.AnnotationConfig;
            var annotationSource = wfVCSettings.AnnotationSource;

            var URI = Config.EldeNoServiceUri;
            var baseSpaceToken = Config.EldeNoServiceBaseSpaceToken;
            var chunkTimeoutIAS = Config.EldeNoServiceChunkTimeOut;
            var runTimeoutIAS = Config.EldeNoServiceTotalTimeOut;

            var iasDatabaseVersion = wfVCSettings.IASDatabaseVersion;
            var annotateHGMD = wfVCSettings.AnnotateHGMD;
            var dbSnpDatabaseVersion = wfVCSettings.DbSNPVersion;
            var skipAnnotationForVariantFilter = wfVCSettings.SkipAnnotationForVariantFilter;

            // Build this field in support of the per-sample vcf annotation approach underlying the WESExome workflow...
            if (AnalysisInfo.GenomeInfo == null)
            {
                // Genome metadata is built on first use when earlier steps did not create it.
                AnalysisInfo.GenomeInfo = SequenceUtilities.GetGenomeMetadata(AnalysisInfo.GenomeFolders,
                                                                               Config.TempFolder,true,false,false);
            }
            // GenomeNumber is 1-based.
            var gnmeInfo = AnalysisInfo.GenomeInfo[sample.GenomeNumber-1];
            string genome = Path.GetDirectoryName(sample.WholeGenomeFastaPath);
            ErrorHandler error = new ErrorHandler(OnError);
            ErrorHandler log = new ErrorHandler(OnLog);
            string chosenAnnotationFolder = null;
            if (!string.IsNullOrEmpty(wfSettings.AnnotationFolder))
            {
                chosenAnnotationFolder = wfSettings.AnnotationFolder;
            }
            
            // Returns before any file is moved, so skipped annotation leaves the VCFs in place.
            if (hasAnnotation == SupportedVariantAnnotators.None)
                return null;
            if (hasAnnotation == SupportedVariantAnnotators.LocalIAS &&
                chosenAnnotationFolder == null)
            {
                Console.WriteLine("Skipping annotation - no annotation files available");
                return null;
            }
            List<string> outputVcfPaths = new List<string>();
            // Each input is moved to path + ".unannotated.vcf" after any old copy there is
            // deleted. A failure throws, unlike the single-file static version.
            foreach (var toAnnotate in vcfPaths)
            {
                string vcfUnannotate = toAnnotate + ".unannotated.vcf";
                outputVcfPaths.Add(vcfUnannotate);
                try
                {
                    if (File.Exists(vcfUnannotate))
                    {
                        File.Delete(vcfUnannotate);
                    }
                    File.Move(toAnnotate, vcfUnannotate);
                        
                }
                catch (Exception ex)
                {
                    throw new ApplicationException(string.Format("Unable to stage vcf file {0} for annotation. No annotation performed. Error was: {1}", toAnnotate,ex.ToString()));
                }
            }
            // Each annotator reads the staged files and writes to the original names. The staged
            // paths are returned.
            switch (hasAnnotation)
            {
                case SupportedVariantAnnotators.Mars:
                    {
                        VariantAnnotator.AnnotateVCFFiles(outputVcfPaths, vcfPaths, genome, chosenAnnotationFolder, dbSnpDatabaseVersion, gnmeInfo,  error, log);
                        break;
                    }
                case SupportedVariantAnnotators.Watson:
                    {
                        IASWrapper.AnnotateVCFFiles(outputVcfPaths, vcfPaths,
                                                    logFolder,
                                                    annotationConfig, annotationSource, URI, baseSpaceToken, chunkTimeoutIAS, runTimeoutIAS,
                                                    iasDatabaseVersion, error, log, annotateHGMD, skipAnnotationForVariantFilter, false);
                        break;
                    }
                case SupportedVariantAnnotators.LocalIAS:
                    {
                        string annotationCustomDir = Path.Combine(chosenAnnotationFolder, "IAS");
                        var wrapper = new LocalIASWrapper(error, log, null, Config);

                        wrapper.AnnotateVCFFiles(outputVcfPaths, vcfPaths, null,
                                                    logFolder, annotationSource, annotationCustomDir,
                                                    iasDatabaseVersion, false);
                        break;
                    }
                case SupportedVariantAnnotators.None:
                    {
                        VariantAnnotator.MoveRawToAnnotated(outputVcfPaths, vcfPaths);
                        break;
                    }
                default:
                    throw new Exception("Error: Unknown variant annotator - please update configuration to use a valid variant annotator (or None)");
            }

            return outputVcfPaths;
        }

        public string AnnotateVCFFile(string vcfPath, SampleSheet.Sample sample)
        {
            // null when annotation was skipped, otherwise the staged unannotated path.
            return AnnotateVCFFiles(new List<string>() { vcfPath }, sample)?.First();
        }

        /// <summary>
        /// This function forces a full set of records in the genome.vcf.  Starling only outputs
        /// 'N' for non-variant sites that were not covered (N's).  Picard requires a record for every
        /// single site (including non-variant sites) in a genome.vcf file.  MergeVariantsIntoGenomeVcf
        /// merges the variants back in to the 'regular' genome.vcf (with N's for non-variant) sites
        /// resulting in a complete genome.vcf
        /// </summary>
        /// <param name="inputGenomeVcf">Genome vcf with N at every non-variant site</param>
        /// <param name="variantsVcf">Regular vcf with the variants</param>
        /// <param name="outputGenomeVcf">Output vcf with no gaps in variants - with multiple records per variant site</param>
        private static void MergeVariantsIntoGenomeVcf(string inputGenomeVcf, string variantsVcf, string outputGenomeVcf)
        {
            using (FileStream fs = new FileStream(inputGenomeVcf, System.IO.FileMode.Open))
            using (StreamReader genomeReader = new StreamReader(fs))
            using (StreamReader variantsReader = new StreamReader(variantsVcf))
            using (StreamWriter outWrite = new StreamWriter(outputGenomeVcf))
            {
                VcfMergeUtil.VcfState genomeState = new VcfMergeUtil.VcfState(new VcfMergeUtil.StreamLineReader(genomeReader));
                VcfMergeUtil.VcfState variantState = new VcfMergeUtil.VcfState(new VcfMergeUtil.StreamLineReader(variantsReader));
                // Leading lines of the variant file with Pos 0 are copied to the output. The
                // genome file's own Pos-0 lines are skipped, so the output carries the variant
                // file's header.
                while (variantState.Pos == 0 && variantState.IsValid)
                {
                    outWrite.WriteLine(variantState.Line);
                    variantState.NextPos();
                }
                while (genomeState.Pos == 0 && genomeState.IsValid)
                {
                    genomeState.NextPos();
                }
                // Non-variant genome records are copied until the first variant site.
                while (genomeState.IsValid && GatkWrapper.IsNonvariant(genomeState.Bits))
                {
                    outWrite.WriteLine(genomeState.Line);
                    genomeState.NextPos();
                }
                while (genomeState.IsValid)
                {
                    // At each variant site in the genome file, the next variant record must have
                    // the same position, or the merge throws. Both files must be in the same
                    // order. Example: genome positions 10 (non-variant), 11 (variant), 12
                    // (non-variant) with a variant at 11 write 10 from the genome file, 11 from
                    // the variant file, and 12 from the genome file.
                    if (!variantState.IsValid || variantState.Pos != genomeState.Pos)
                    {
                        throw new Exception(string.Format("ERROR: Expected variant in vcf file at position {0}", genomeState.Pos));
                    }
                    outWrite.WriteLine(variantState.Line);
                    genomeState.NextPos();
                    variantState.NextPos();
                    while (genomeState.IsValid && GatkWrapper.IsNonvariant(genomeState.Bits))
                    {
                        outWrite.WriteLine(genomeState.Line);
                        genomeState.NextPos();
                    }
                }
            }
        }

        private class SortedPosition : IComparable<SortedPosition>
        {
            private readonly int _chromosomeIndex;
            private readonly int _position;


            public SortedPosition(int chromosomeIndex, int position)
            {
                this._chromosomeIndex = chromosomeIndex;
                this._position = position;
            }

            #region IComparable<SortedPosition> Members

            public int CompareTo(SortedPosition other)
            {
                if (other == null)
                {
                    return 1;
                }
                if (this._chromosomeIndex < other._chromosomeIndex)
                {
                    return -1;
                }
                if (this._chromosomeIndex > other._chromosomeIndex)
                {
                    return 1;
                }
                if (this._position < other._position)
                {
                    return -1;
                }
                if (this._position > other._position)
                {
                    return 1;
                }
                return 0;
            }

            #endregion
        }

        private Isis.Shared.VariantCallingFilterSettings GetPostProcessingFilters(Isis.Shared.VariantCallingFilterSettings originalFilters)
        {
            // A clone is changed so the workflow's own filters keep their strand bias cutoff.
            Isis.Shared.VariantCallingFilterSettings filterOptions = originalFilters.Clone();
            filterOptions.StrandBiasFilterCutoff = 0; // Not a post-processing filter...
            return filterOptions;
        }

        protected void QueueBAMFilesForCopy(string alignmentFolder, string copyQueueFolder)
        {
            var files = Directory.GetFiles(alignmentFolder);
            foreach (var file in files)
            {
                var extension = Path.GetExtension(file);
                // Only top-level .bam and .bai files are queued, and only when output copying is
                // enabled.
                if (extension == ".bam" || extension == ".bai")
                {
                    if (ShouldWeCopyOutputFiles()) FileCopy.QueueFileForCopy(file,RunJob.CopyQueueFolder);
                }
            }
        }

        protected void GetAlignReadLengths(out int mate1ReadLength, out int mate2ReadLength)
        {
            // Read lengths come from the first run folder only. One or two aligned reads are
            // required.
            var readNumbers = GetAlignReadNumbers(RTARunInfo[0],
                                                  Config.MinimumAlignReadLength);
            var cycleCounts = new List<int>();
            foreach (int readNumber in readNumbers)
            {
                cycleCounts.Add(RTARunInfo[0].Run.Reads[readNumber - 1].UsedCycleCount);
            }
            if (cycleCounts.Count < 1 || cycleCounts.Count > 2)
            {
                throw new ApplicationException(
                    string.Format("ERROR: Expected one or two non-indexed reads, but found ({0}).", cycleCounts.Count));
            }
            var twoReadAlignment = cycleCounts.Count == 2;
            // Each length is the read's used cycle count minus one. Example: 151 used cycles give
            // 150. Single-end data reports mate 2 as -1.
            mate1ReadLength = cycleCounts[0] - 1;
            mate2ReadLength = twoReadAlignment ? cycleCounts[1] - 1 : -1;
        }


        protected void SetWholeGenomeFASTAPaths()
        {
            var genomeNumberToWholeGenomeFasta = new Dictionary<int, string>();
            // Genome number i+1 maps to the FASTA of that genome's first sequence.
            for (var i = 0; i < AnalysisInfo.GenomeInfo.Count; i++)
            {
                SequencingFiles.GenomeMetadata gnmeInfo = AnalysisInfo.GenomeInfo[i];
                var fastaFile = gnmeInfo.Sequences[0].FastaPath;
                var genomeNumber = (i + 1);
                if (!genomeNumberToWholeGenomeFasta.ContainsKey(genomeNumber))
                {
                    genomeNumberToWholeGenomeFasta[genomeNumber] = fastaFile;
                }
            }
            for (var i = 0; i < Sheet.Samples.Count; i++)
            {
                string fastaFile;
                // A sample whose genome number has no entry stops the run.
                if (!genomeNumberToWholeGenomeFasta.TryGetValue(Sheet.Samples[i].GenomeNumber, out fastaFile))
                {
                    throw new ApplicationException(
                        string.Format("ERROR: Unable to find the genome folder name ({0}) in the lookup table for sample index {1}.",
                                      Sheet.Samples[i].GenomePath, i));
                }
                Sheet.Samples[i].WholeGenomeFastaPath = fastaFile;
            }
        }

        public List<int> GetAlignReadNumbers(RunInfo rtaRunInfo, int minimumAlignReadLength)
        {
            var retVal = new List<int>();

            // Build up a list of indices or first and second non-index reads and determine which read numbers they represent...
            for (int i = 0; i < rtaRunInfo.Run.Reads.Count; i++)
            {
                var read = rtaRunInfo.Run.Reads[i];
                
                // A non-index read long enough to align...
                if (read.IsIndex != "Y" && read.UsedCycleCount >= minimumAlignReadLength) 
                    retVal.Add(i + 1);

                // Only the first two non-index reads long enough to align are returned, as 1-based
                // positions. Example: reads of 151, 8, 8 and 151 with a minimum of 35 give [1, 4].
                // Reads of 25, 8 and 151 give [3].
                if (retVal.Count == 2) break;
			}
            return retVal;
        }

        private AnalysisInfo GetAnalysisInfo(SecondaryAnalysisWorkflow workflow, string analysisFolder)
        {
            string[] genomes = GetGenomePaths();

            // ReSharper disable once InconsistentNaming
            var analysisInfo = new AnalysisInfo(BaseCallsFolder, analysisFolder) { BaseCallsFolder = BaseCallsFolder, GenomeFolders = genomes };

            //record version used
            RunJob.AnalysisSoftwareVersion = Application.ProductVersion;

            // Must happen before anything reads RunJob.AlignmentFolder, including the sample sheet
            // copy and the checkpoint code.
            RunJob.AlignmentFolder = analysisInfo.AlignmentFolder;

            // The executable folder is where BuildFASTQ.exe and CallSomaticVariants.exe are looked
            // up.
            analysisInfo.ExecutableFolder = Utilities.GetAssemblyFolder(typeof(Utilities));
            if (!Directory.Exists(analysisInfo.AlignmentFolder))
                Directory.CreateDirectory(analysisInfo.AlignmentFolder);
            if (!Directory.Exists(analysisInfo.LoggingFolder)) Directory.CreateDirectory(analysisInfo.LoggingFolder);

            return analysisInfo;
        }

        protected void LoadAnalysisCheckpoint()
        {
            // A start checkpoint given by number or by name wins over the file on disk.
            if (Checkpointing.AnalysisCheckpoint >= 0) return;
            if (Checkpointing.StartFromStepName != null) return;
            // Set to 0 before reading, so a missing or unreadable file starts from the first step.
            Checkpointing.AnalysisCheckpoint = 0;
            //PreRunSummary.txt use to contain checkpoint information
            var checkpointPath = Path.Combine(AnalysisInfo.AlignmentFolder, "Checkpoint.txt");
            if (!File.Exists(checkpointPath))
            {
                return;
            }
            try
            {
                using (var sr = new StreamReader(checkpointPath))
                {
                    var line = sr.ReadLine();
                    // Only the first line is read. It holds the last finished step written by
                    // StartJobStep or SaveAnalysisCheckpoint.
                    Checkpointing.AnalysisCheckpoint = int.Parse(line);
                }
            }
            catch
            {
                OnError("Error loading analysis checkpoint - starting from beginning");
            }
        }

        protected bool SaveAnalysisCheckpoint()
        {
            // Records the current step. It returns true when a stop point by number or by name is
            // reached and clears that marker, so InternalExecute does not warn that it was never
            // reached.
            SaveAnalysisCheckpoint(JobStep.StepNumber);
            if (Checkpointing.AnalysisStopPoint != -1 && Checkpointing.AnalysisStopPoint <= JobStep.StepNumber)
            {
                Checkpointing.AnalysisStopPoint = -1;
                return true;
            }
            if (Checkpointing.EndWithStepName != null && JobStep.StepName != null && String.Compare(Checkpointing.EndWithStepName, JobStep.StepName, true) == 0)
            {
                Checkpointing.EndWithStepName = null;
                return true;
            }

            return false;
        }

        protected void SaveAnalysisCheckpoint(int checkpoint)
        {
            JobStep.StepNumber = checkpoint;

            double elapsedSeconds = JobStep.GetStepElapsedSeconds();
            // The progress percentage is clamped to 100, and the divisor is at least 1. Example:
            // step 3 of 8 gives 37; with 0 steps, step 3 gives 300, clamped to 100.
            int elapsedPercent = (int)(100 * JobStep.StepNumber / Math.Max(1.0f, (float)JobStep.NumberOfSteps));
            if (elapsedPercent > 100) elapsedPercent = 100;
            OnLog(string.Format("Elapsed time (step/time(sec)/name)\t{0}\t{1:F1}\t{2}",
                                JobStep.StepNumber, elapsedSeconds, JobStep.StepName), elapsedPercent);
            //PreRunSummary.txt use to contain checkpoint information
            var checkpointPath = Path.Combine(AnalysisInfo.AlignmentFolder, "Checkpoint.txt");
            try
            {
                // Overwrites Checkpoint.txt with the finished step number and a blank second line.
                using (var sw = new StreamWriter(checkpointPath))
                {
                    sw.WriteLine("{0}", checkpoint);
                    sw.WriteLine();
                }
            }
            catch
            {
                OnError("Error updating analysis checkpoint - continuing");
            }
        }

        protected AlignmentWrapper.IsaacAlignmentParameters GetIsaacAlignmentParameters()
        {
            var retVal = new AlignmentWrapper.IsaacAlignmentParameters
            {
                OutputFolder = AnalysisInfo.AlignmentFolder,
                GenomeFolders = AnalysisInfo.GenomeFolders,
                AdapterSequences = RunJob.Workflow.WorkflowSettings.AdapterSequences,
                AdapterSequences2 = RunJob.Workflow.WorkflowSettings.AdapterSequences2,
                FastQInput = RunJob.Workflow.WorkflowSettings.FastQInput,
                MaximumThreadCount = RunJob.Workflow.WorkflowSettings.MaximumThreadCount,
                AdditionalIsaacOptions = RunJob.Workflow.WorkflowSettings.AdditionalIsaacOptions,
                RTARunInfo = RTARunInfo,
                CustomPaths = RunJob.Workflow.WorkflowSettings.CustomExecutablePaths
            };
            // The tile keys are copied into a new set, so later changes to the worker's set do not
            // reach the alignment parameters.
            retVal.TileKeys = new HashSet<string>();
            foreach (var key in TileKeys)
            {
                retVal.TileKeys.Add(key);
            }
            retVal.RunFolder = RunJob.RunFolder;
            // Quality trimming is passed on only when the level is above 0.
            if (RunJob.Workflow.WorkflowSettings.ReadTrimQualityScoreLevel > 0)
            {
                retVal.QualityTrimLevel = RunJob.Workflow.WorkflowSettings.ReadTrimQualityScoreLevel;
            }
            // ResequencingSettings must be set for workflows that call this method.
            retVal.Realignment = RunJob.Workflow.ResequencingSettings.PerformIndelRealignment;
            //Seed length can be overriden in the sample sheet
            int seedLength;
            // Seed length and k-uniqueness are passed on only when the sample sheet sets them;
            // otherwise the parameter defaults stay.
            var found = Sheet.GetIntegerSetting("isaacseedlength", out seedLength);
            if (found)
            {
                retVal.SeedLength = seedLength;
            }

            //we need to identify k-uniqueness for figuring out unique mapping locations.
            var kUniqueness = true;
            found = Sheet.GetBooleanSetting("isaackuniqueness", out kUniqueness);
            if (found)
            {
                retVal.UseKUniqueness = kUniqueness;
            }
            return retVal;
        }

        protected AlignmentWrapper.AlignmentParameters GetAlignmentWrapperParameters()
        {
            int mate1ReadLength = 0;
            int mate2ReadLength = 0;
            // Without run information, as with existing FASTQ input, the read lengths stay 0 and
            // no cycle counts are added.
            if (RTARunInfo != null)
            {
                GetAlignReadLengths(out mate1ReadLength, out mate2ReadLength);
            }
            // Example: two reads of 151 cycles give mate lengths 150 and 150, so MaxReadLength is
            // 150 and TotalReadLength 300.
            var retVal = new AlignmentWrapper.AlignmentParameters()
                {
                    EnableIndelRealignment = RunJob.Workflow.ResequencingSettings.PerformIndelRealignment,
                    RetainTempFiles = Config.RetainTempFiles,
                    BaseCallsFolder = BaseCallsFolder,
                    GenomeFolders = AnalysisInfo.GenomeFolders,
                    OutputFolder = AnalysisInfo.AlignmentFolder,
                    CycleCounts = new List<int>(),
                    MaximumThreadCount = RunJob.Workflow.WorkflowSettings.MaximumThreadCount,
                    AdditionalBwaAlignOptions = RunJob.Workflow.WorkflowSettings.AdditionalBwaAlignOptions,
                    AdditionalBwaSamOptions = RunJob.Workflow.WorkflowSettings.AdditionalBwaSamOptions,
                    MaxReadLength = Math.Max(mate1ReadLength, mate2ReadLength),
                    TotalReadLength = mate1ReadLength + mate2ReadLength
                };

            var genomeNumberToWholeGenomeFasta = new Dictionary<int, string>();
            var genomeMetadata = SequenceUtilities.GetGenomeMetadata(AnalysisInfo.GenomeFolders,
                AnalysisInfo.AlignmentFolder, false, false, false);
            for (var i = 0; i < genomeMetadata.Count; i++)
            {
                SequencingFiles.GenomeMetadata gnmeInfo = genomeMetadata[i];
                bool allTheSame = true;
                // A genome folder with no sequences stops the run.
                if (gnmeInfo.Sequences.Count == 0)
                {
                    throw new Exception("Error - reference genome has no reference sequences available.  " +
                        "Check to ensure the genome path is set to a folder containing one or more .fa or .fasta files.");
                }
                string firstFasta = gnmeInfo.Sequences[0].FastaPath;
                for (var gSeq = 1; gSeq < gnmeInfo.Sequences.Count; gSeq++)
                {
                    if (gnmeInfo.Sequences[gSeq].FastaPath != firstFasta)
                    {
                        allTheSame = false;
                        break;
                    }
                }
                // A genome maps to a whole-genome FASTA only when all of its sequences come from
                // one file. Otherwise resequencing workflows throw, and other workflows leave
                // those samples without a path.
                if (allTheSame)
                {
                    genomeNumberToWholeGenomeFasta[i + 1] = firstFasta;
                }
                else if (RunJob.Workflow.ResequencingSettings != null)
                {
                    throw new Exception("ERROR: Genome folder should containing a single FASTA file (containing multiple entries if necessary)");
                }
            }
            // The per-sample arrays have one extra slot so index N is sample number N. Slot 0
            // stands for undetermined and gets genome 1 only when there is a single genome.
            retVal.SampleWholeGenomeReferencePaths = new string[Sheet.Samples.Count + 1];
            retVal.SampleNames = new string[Sheet.Samples.Count + 1];
            retVal.GenomeNumbersBySample = new int[Sheet.Samples.Count + 1];
            if (genomeMetadata.Count == 1)
            {
                retVal.GenomeNumbersBySample[0] = 1;
            }
            for (var i = 0; i < Sheet.Samples.Count; i++)
            {
                var genomeNumber = Sheet.Samples[i].GenomeNumber;
                string fasta;
                // Also updates each sample's FASTA and genome folder, so later steps see the
                // resolved paths.
                if (genomeNumberToWholeGenomeFasta.TryGetValue(genomeNumber, out fasta))
                {
                    //genome number is 1 based
                    retVal.SampleWholeGenomeReferencePaths[i + 1] = fasta;
                    Sheet.Samples[i].WholeGenomeFastaPath = fasta;
                    Sheet.Samples[i].GenomePath = Path.GetDirectoryName(fasta);
                }
                retVal.GenomeNumbersBySample[i + 1] = Sheet.Samples[i].GenomeNumber;
                retVal.SampleNames[i + 1] = Sheet.Samples[i].SampleID;
            }

            // Cycle counts come from the first run folder's reads that were chosen for alignment,
            // in read order.
            if (RTARunInfo != null)
            {
                for (var i = 0; i < RTARunInfo[0].Run.Reads.Count; i++)
                {
                    var usedCycleCount = RTARunInfo[0].Run.Reads[i].UsedCycleCount;
                    var found = AnalysisInfo.AlignReadNumbers.Contains(i + 1);
                    if (found)
                    {
                        retVal.CycleCounts.Add(usedCycleCount);
                    }
                }
            }
            return retVal;
        }

        public AnalysisJobInfo GetCurrentJobInfo()
        {
            return this.RunJob;
        }

        public string GetCurrentJobRunFolder()
        {
            if (this.RunJob != null)
            {
                return this.RunJob.RunFolder;
            }
            return null;
        }

        public string GetCurrentJobStep()
        {
            return this.JobStep.CurrentStepMessage;
        }

        public string GetCurrentJobTime()
        {
            return this.JobStep.CurrentTimeMessage;
        }

        public int GetJobProgressPercent()
        {
            // Progress percentage kept by the base Worker.
            return Percent;
        }

        /// <summary>
        ///     Load manifest. Useful for Somatic EaSe data
        /// </summary>
        /// <returns></returns>
        protected AmpliconManifest[] LoadAmpliconManifests(bool useRiddlerManifest)
        {
            // One manifest per path in Sheet.Manifests, in the same order. A missing file throws
            // FileNotFoundException.
            var manifestFiles = Sheet.Manifests;
            var ampliconManifest =
                new AmpliconManifest[Sheet.Manifests.Count];
            for (int i = 0; i < ampliconManifest.Length; ++i)
            {
                string aFile = manifestFiles[i];
                if (!File.Exists(aFile))
                {
                    throw new FileNotFoundException(string.Format("Manifest file {0} not found - please check the file name and try again", aFile));
                }
                // The empty manifest is always replaced by whichever loader useRiddlerManifest
                // selects.
                ampliconManifest[i] = new AmpliconManifest();
                if (useRiddlerManifest)
                {
                    ampliconManifest[i] = ManifestHelper.LoadRiddlerManifest(aFile);
                }
                else
                {
                    ampliconManifest[i] = ManifestHelper.LoadTruSeqAmpliconManifest(aFile);
                }
            }
            return ampliconManifest;
        }

        public void EvaluateSomaticSNPsAndIndels(string alignmentFolder, string[] genomeFolder, string jobName, int maxQualityScore, SecondaryAnalysisWorkflow.VariantCallerSettings varCallSettings)
        {
            var minFlankingBaseQuality = varCallSettings.Filters.MinQScore;
            var qMinQualityEmit = varCallSettings.Filters.MinimumQualityEmitCutoff;
            // Outside Mono, trailing backslashes are escaped, because a backslash before a closing
            // quote would escape that quote on the Windows command line.
            var runFolder = Utilities.IsThisMono() ? RunJob.RunFolder : Utilities.EscapeTrailingBackslashes(RunJob.RunFolder);   // Strip to avoid escaping side-effects
            var aFolder = Utilities.IsThisMono() ? alignmentFolder : Utilities.EscapeTrailingBackslashes(alignmentFolder);   // Strip to avoid escaping side-effects
            // The same quality emit cutoff is passed for both -a and -F, and whether a genome VCF
            // is written travels as -gVCF.
            var unitOfWork = new UnitOfWork
            {
                CommandLine = string.Format(@"-B ""{0}"" -g ""{1}"" -f {2} -fo {3} -b {4} -q {5} -c {6} -s {7} -a {8} -F {9} -gVCF {10}",
                                           aFolder,
                                           FileCommon.StringArrayToListOfParams(genomeFolder),
                                           varCallSettings.Filters.VariantFrequencyEmitCutoff,
                                           varCallSettings.Filters.FilterOutSingleStrandVariants,
                                           minFlankingBaseQuality,
                                           maxQualityScore,
                                           varCallSettings.Filters.MinimumCoverageDepthEmitCutoff,
                                           varCallSettings.Filters.StrandBiasFilterCutoff,
                                           qMinQualityEmit,
                                           qMinQualityEmit, varCallSettings.OutputGenomeVcf)
            };
            // Optional flags are added only when enabled. A quality model containing "sigmoid",
            // ignoring case, selects that model.
            if (varCallSettings.Filters.OnlyCallInROI)
            {
                unitOfWork.CommandLine += " -i true";
            }
            if (varCallSettings.Filters.CallPhasedSNVs)
            {
                unitOfWork.CommandLine += " -PhaseSNPs true";
                unitOfWork.CommandLine += " -MaxPhaseSNPLength " + varCallSettings.Filters.MaxSizePhasedSNV;
            }
            if (varCallSettings.Filters.OnlyUseProperPairs)
            {
                unitOfWork.CommandLine += " -p true";
            }
            if (varCallSettings.Filters.QualityModel.ToLower().Contains("sigmoid"))
            {
                unitOfWork.CommandLine += " -QModel sigmoid";
            }
            unitOfWork.CommandLine += string.Format(@" -r ""{0}""", runFolder);
            // A thread limit is passed only when it is positive.
            if (RunJob.Workflow.WorkflowSettings.MaximumThreadCount > 0)
            {
                unitOfWork.CommandLine += string.Format(@" -t {0}", RunJob.Workflow.WorkflowSettings.MaximumThreadCount);
            }
            unitOfWork.ExecutablePath = Path.Combine(AnalysisInfo.ExecutableFolder, @"CallSomaticVariants.exe");
            // Under Mono the executable becomes the Mono runtime, with the program path in front
            // of the arguments.
            if (Utilities.IsThisMono())
            {
                unitOfWork.CommandLine = Path.Combine(AnalysisInfo.ExecutableFolder, @"CallSomaticVariants.exe") + " " +
                                         unitOfWork.CommandLine;
                unitOfWork.ExecutablePath = Utilities.GetMonoPath();
            }
            unitOfWork.LoggingFolder = AnalysisInfo.LoggingFolder;

            unitOfWork.LoggingStub = String.Format("SomaticCaller.{0}", jobName);
            var benchmark = new Benchmark();

            // Runs the caller as one job over the whole alignment folder.
            Utilities.DoWorkParallelThreads(Config, OnLog, OnError, new List<UnitOfWork>() { unitOfWork }, 1, true, true, true);
            OnLog(string.Format(">>> Somatic Caller elapsed time: {0}", benchmark.GetElapsedTime()));
            // When a genome VCF is produced, the per-sample variant VCFs are made from it.
            if (varCallSettings.OutputGenomeVcf)
            {
                ExtractVariantsOnlyVCFFiles(alignmentFolder);
            }



        }

        private void ExtractVariantsOnlyVCFFiles(string alignmentFolder)
        {
            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                int sampleNumber = i + 1;
                string variantFile = string.Format("{0}_S{1}.vcf", FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[i].Name), sampleNumber);
                string variantFilePath = Path.Combine(alignmentFolder, variantFile);
                string genomeFile = string.Format("{0}_S{1}.genome.vcf", FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[i].Name), sampleNumber);
                string genomeFilePath = Path.Combine(alignmentFolder, genomeFile);
                // A missing genome VCF is reported and that sample is skipped; the others
                // continue.
                if (!File.Exists(genomeFilePath))
                {
                    OnError(string.Format("Error: could not find genome.vcf file to extract variants from: {0}", genomeFile));
                    continue;
                }
                // Any existing variant VCF is deleted first, so the extracted file replaces it.
                if (File.Exists(variantFilePath))
                {
                    File.Delete(variantFilePath);
                }
                Starling2Wrapper.ExtractVcfFromGenomeVcf(genomeFilePath, variantFilePath);
            }
        }

        public bool ShouldWeCopyOutputFiles()
        {
            // Copying is tied to the copy folder: it happens only when Config.CopyToRTAOutputPath
            // is set.
            return (GetFileCopyFolder() != null);
        }

        public bool ShouldWeCreateSymbolicLinks()
        {
            // Always false, so the file copier is created in copy mode.
            return false;
        }

        public string GetFileCopyFolder()
        {
            // The copy target is the job's RTA output folder and is used only when configured.
            if (Config.CopyToRTAOutputPath)
                return RunJob.RTAOutputFolder;
            return null;
        }

        public bool IsCheckpointComplete(int numTotalSteps)
        {
            // Reset on every call. The flag is set when the start checkpoint is beyond the last
            // step, and InternalExecute then skips saving the job record, the post-run command and
            // the final copy.
            Checkpointing.IsCheckpointComplete = false;
            if (Checkpointing.AnalysisCheckpoint > numTotalSteps)
            {
                OnError(string.Format("Error: Analysis at {0} is already complete. To reanalyze some step in the workflow, use the -c option", RunJob.AlignmentFolder));
                Checkpointing.IsCheckpointComplete = true;
            }
            return Checkpointing.IsCheckpointComplete;
        }
    }
}
