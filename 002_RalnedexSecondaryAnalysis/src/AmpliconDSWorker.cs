/*
 * Runs an amplicon sequencing analysis in which each sample is expected to appear twice, once per
 * probe pool, and its two variant call sets are merged. Sample-sheet settings are first read into
 * the workflow's AmpliconSettings, and the sheet is checked for pairing and control flags.
 * PerformAnalysis then writes one pseudogenome FASTA per manifest and records position mappings on
 * each manifest. It next runs nine job steps in a fixed order: demultiplexing, FASTQ, alignment,
 * per-sample calling, pool combining, annotation, statistics, report and aggregates. Each step is
 * gated by StartJobStep and can end the run at a saved checkpoint. A run that reaches the end
 * finishes by renaming output files in the alignment folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CallSomaticVariants;
using Isis.Shared;
using static Isis.Shared.SecondaryAnalysisWorkflow;
using ProtoBuf;
using RunWorkflow;
using SequencingFiles;
using static SequencingFiles.SampleSheet;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Sample type used for this workflow's sample sheet; it adds a per-sample control flag,
    /// serialized as protobuf field 1.
    /// </summary>
    [ProtoContract]
    internal class AmpliconSample : Sample
    {
        /// <summary>
        /// Filled from the sample sheet's "control" column by ParseAmpliconSampleColumns; it is
        /// reset to false before each parse.
        /// </summary>
        [ProtoMember(1)]
        public bool Control { get; set; }
    }

    /// <summary>
    /// Registers this worker for IWorkflow under four workflow names, so any of these spellings
    /// selects the same worker.
    /// </summary>
    [Export("soma", typeof (IWorkflow))]
    [Export("amplicon-ds", typeof (IWorkflow))]
    [Export("amplicon - ds", typeof (IWorkflow))]
    [Export("ampliconds", typeof (IWorkflow))]
    public class AmpliconDSWorker : AnalysisWorker
    {
        /// <summary>
        /// Lower-case sample-sheet setting keys read by OverrideWorkflowSettingsFromSampleSheet.
        /// </summary>
        public class AmpliconDSSampleSheetSettings
        {
            /// <summary>
            /// The value read under this key is stored in TruSeqAmpliconAlignerMaxIndelSize, with
            /// 25 used when the key is absent.
            /// </summary>
            public static readonly string CustomAmpliconAlignerMaxIndelSize = "customampliconalignermaxindelsize";
            /// <summary>
            /// When present, this key's value replaces whatever the previous key or the default of
            /// 25 set.
            /// </summary>
            public static readonly string TruSeqAmpliconAlignerMaxIndelSize = "truseqampliconalignermaxindelsize";
            /// <summary>
            /// Copied to AmpliconSettings.StitchReads only when present, and later handed to the
            /// aligner.
            /// </summary>
            public static readonly string StitchReads = "stitchreads";
            /// <summary>
            /// When true, every sample row must carry a "control" column.
            /// </summary>
            public static readonly string CallCNV = "callcnv";
            /// <summary>
            /// Defaults to 0.5 when absent.
            /// </summary>
            public static readonly string PseudoCount = "pseudocount";
            /// <summary>
            /// Overrides the sample-count-based default for aggregate generation.
            /// </summary>
            public static readonly string GenerateAggregates = "generateaggregates";
        }

        /// <summary>
        /// Checkpoint value captured at the start of PerformAnalysis; the pool-combining step
        /// compares it to VariantAnalysis to decide whether to restore per-sample VCFs from the
        /// logs folder.
        /// </summary>
        int UserSuppliedCheckPoint;
        /// <summary>
        /// Variant-caller options: built-in defaults, replaced by SomaticVariantCallerOptions.xml
        /// when that file sits next to the executing assembly; used for the maximum Q score and
        /// when combining pools.
        /// </summary>
        ApplicationOptions                      DefaultCSVParams = new ApplicationOptions();

        /// <summary>
        /// Matches the nine StartJobStep calls in PerformAnalysis, and is passed to
        /// IsCheckpointComplete and JobStep.Initialize.
        /// </summary>
        public int stepCount = 9;

        /// <summary>
        /// Sets the setting-name holder and the sample class used for this workflow's sheet;
        /// ParseAmpliconSampleColumns casts each sample to AmpliconSample.
        /// </summary>
        public AmpliconDSWorker()
        {
            SampleSheetSettingNames = new AmpliconDSSampleSheetSettings();
            SampleType = typeof (AmpliconSample);
        }

        /// <summary>
        /// This name appears in the unsupported-variant-caller error raised by
        /// PerformVariantCalling.
        /// </summary>
        protected override string GetWorkflowName()
        {
            return "Amplicon - DS";
        }

        /// <summary>
        /// PerformVariantCalling accepts only this caller and throws for any other.
        /// </summary>
        protected override SupportedVariantCallers GetDefaultVariantCaller()
        {
            return SupportedVariantCallers.SomaticVariantCaller;
        }

        /// <summary>
        /// Validates and reads per-sample control flags. With CallCNV true, a missing "control"
        /// column fails the whole run. Every sample's flag is then parsed, and all rows sharing a
        /// name must agree on it.
        /// </summary>
        private void ParseAmpliconSampleColumns(AmpliconWorkflowSettings settings)
        {
            if (settings.CallCNV)
            {
                var columnNameToFind = "control";
                // The column check happens before any sample is read, so a missing column is
                // reported through OnError as well as thrown.
                if (!Sheet.SampleColumns.ContainsKey(columnNameToFind))
                {
                    var errorMessage =
                        string.Format(
                            "For Amplicon - DS, sample sheet must contain \"{0}\" sample column when callcnv is true.",
                            columnNameToFind);
                    OnError(errorMessage);
                    throw new Exception(errorMessage);
                }
            }
            // key is sample name, value is control flag
            var sampleControl = new Dictionary<string, bool>();
            // Each sample-sheet row is cast to AmpliconSample, so rows must be of that type.
            foreach (AmpliconSample sample in Sheet.Samples)
            {
                sample.Control = false;
                // Data keys are matched case-insensitively, so "Control" and "CONTROL" are both
                // read as the control flag.
                foreach (var key in sample.Data.Keys)
                {
                    var value = sample.Data[key].Trim();
                    switch (key.ToLowerInvariant())
                    {
                        case "control":
                            try
                            {
                                // bool.Parse accepts only "true" or "false" in any letter case; a
                                // value such as "1" or "yes" throws, and that becomes the
                                // sample-sheet message below.
                                sample.Control = bool.Parse(value);
                            }
                            catch
                            {
                                throw new ApplicationException(string.Format("Do not understand Control boolean value {0} in sample sheet. Please resolve.", value));
                            }
                            break;
                    }
                }
                // The first row seen with a name records its flag; later rows with that name must
                // match it. For example, two "Tumor1" rows with true and false throw.
                if (sampleControl.ContainsKey(sample.Name))
                {
                    if (sampleControl[sample.Name] != sample.Control)
                        throw new ApplicationException(
                                                       string.Format(
                                                                     "Samples of the same name, {0}, must both be control or non-control samples.",
                                                                     sample.Name));
                }
                else sampleControl[sample.Name] = sample.Control;
            }
        }

        /// <summary>
        /// Reads amplicon options from the sample sheet into a fresh AmpliconWorkflowSettings,
        /// after checking the manifest and genome paths. It then requires every sample to be
        /// paired, and finally parses the control columns, which needs CallCNV to be set first.
        /// </summary>
        protected override void OverrideWorkflowSettingsFromSampleSheet()
        {
            // Manifest and genome problems are collected in one builder, so all of them are
            // reported in a single exception.
            var errors = new StringBuilder();
            Sheet.CheckManifestSettings(errors, RunJob.RunFolder);
            Sheet.CheckGenomePaths(errors, Config.GenomePath);

            if (errors.Length > 0)
                throw new ApplicationException(string.Format("Error validating Sample Sheet:\n{0}", errors));

            SecondaryAnalysisWorkflow workflow = RunJob.Workflow;
            // Replaces any earlier amplicon settings, so every value below starts from the class
            // defaults.
            workflow.AmpliconSettings = new AmpliconWorkflowSettings();

            int intValue;
            bool boolValue;
            var found = Sheet.GetBooleanSetting(AmpliconDSSampleSheetSettings.StitchReads, out boolValue);
            if (found)
                workflow.AmpliconSettings.StitchReads = boolValue;

            found = Sheet.GetIntegerSetting(AmpliconDSSampleSheetSettings.CustomAmpliconAlignerMaxIndelSize, out intValue);
            // Sets the TruSeq aligner indel size from the custom-aligner key, or 25 when that key
            // is absent.
            workflow.AmpliconSettings.TruSeqAmpliconAlignerMaxIndelSize = found ? intValue : 25;

            found = Sheet.GetIntegerSetting(AmpliconDSSampleSheetSettings.TruSeqAmpliconAlignerMaxIndelSize, out intValue);
            // The TruSeq key is applied second, so it takes precedence when both keys are given.
            if (found)
                workflow.AmpliconSettings.TruSeqAmpliconAlignerMaxIndelSize = intValue;

            found = Sheet.GetBooleanSetting(AmpliconDSSampleSheetSettings.CallCNV, out boolValue);
            workflow.AmpliconSettings.CallCNV = found ? boolValue : false;

            float pseudoCount;
            found = Sheet.GetFloatSetting(AmpliconDSSampleSheetSettings.PseudoCount, out pseudoCount);
            // Example: with no pseudocount setting the value is 0.5; with "pseudocount,1" it is 1.
            workflow.AmpliconSettings.PseudoCount = found ? pseudoCount : 0.5;

            // Aggregates are switched on by default when the sheet has more than one sample row;
            // the explicit setting below can still turn them off.
            if (!workflow.AmpliconSettings.GenerateAggregates && Sheet.Samples.Count > 1)
            {
                workflow.AmpliconSettings.GenerateAggregates = true;
            }
            found = Sheet.GetBooleanSetting(AmpliconDSSampleSheetSettings.GenerateAggregates, out boolValue);
            if (found)
                workflow.AmpliconSettings.GenerateAggregates = boolValue;

            // Every sample needs both a manifest A and a manifest B row; the first unpaired sample
            // name is reported.
            var pairer = new SamplePairer(Sheet);
            Tuple<bool, string> result = pairer.AreAllSamplesPaired();
            if (!result.Item1)
            {
                var errorMessage = string.Format(
                                                 "Sample: {0} is not paired (the sample sheet is missing either a manifest A or manifest B sample entry in the [Data] section).",
                                                 result.Item2);
                throw new Exception(errorMessage);
            }

            ParseAmpliconSampleColumns(workflow.AmpliconSettings);
        }

        /// <summary>
        /// Fixed amplicon caller filters, written onto RunJob's VarCallerSettings: calls only
        /// inside regions of interest, a 3% variant frequency cutoff, an emit depth of 300, a
        /// minimum depth of 1000, phased SNV calling and the poisson quality model.
        /// </summary>
        protected override void SetWorkflowSpecificVariantFilters(VariantCallingFilterSettings filters)
        {
            var varCallerInfo = RunJob.Workflow.WorkflowSettings.VarCallerSettings;
            varCallerInfo.Filters.OnlyCallInROI = true;
            varCallerInfo.Filters.VariantFrequencyFilterCutoff = 0.03;
            varCallerInfo.Filters.MinimumCoverageDepthEmitCutoff = 300;

            varCallerInfo.Filters.MinimumDepthCutoff = 1000;
            varCallerInfo.Filters.CallPhasedSNVs = true;

            varCallerInfo.Filters.QualityModel = "poisson";
        }

        /// <summary>
        /// Runs the whole analysis. Setup work runs on every invocation. Each later step runs only
        /// if StartJobStep allows it, and a true result from SaveAnalysisCheckpoint ends the run
        /// right after that step. FixFileNames is reached only when no step returns early.
        /// </summary>
        protected override void PerformAnalysis(string alignmentFolder)
        {
            SecondaryAnalysisWorkflow workflow = RunJob.Workflow;
            // The manifest arrays are loaded here and passed to the aligner, variant calling, pool
            // combining and statistics.
            var manifests = LoadAmpliconManifests(useRiddlerManifest: false);

            var manifestsBySample = ManifestHelper.GetAmpliconManifestsBySample(manifests, Sheet);

            // Saved before any step runs, so later steps see the checkpoint the run was started
            // with.
            this.UserSuppliedCheckPoint = Checkpointing.AnalysisCheckpoint;

            #region Setup

            string thisExeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // An options file next to the executable, when present, replaces the built-in defaults
            // in DefaultCSVParams.
            string DefaultParamsFile = System.IO.Path.Combine(thisExeDir, "SomaticVariantCallerOptions.xml");
            if (System.IO.File.Exists(DefaultParamsFile))
            {
                this.DefaultCSVParams = ApplicationOptions.LoadFromFile(DefaultParamsFile);
            }

            // Create the pseudogenome for each amplicon manifest
            string referenceSeqFolder = System.IO.Path.Combine(this.AnalysisInfo.AlignmentFolder, "Reference");
            // The pseudogenomes are written before the checkpoint-complete check, so every run
            // rebuilds them and refreshes each manifest's PositionMapping and PseudogenomeLength.
            System.IO.Directory.CreateDirectory(referenceSeqFolder);
            foreach (var am in manifests)
            {
                GeneratePseudogenome(this.AnalysisInfo, am, referenceSeqFolder);
            }
            // If the run's checkpoint shows all nine steps are already done, only the setup above
            // is performed.
            if (IsCheckpointComplete(stepCount)) return;
            JobStep.Initialize(stepCount);
            #endregion

            // Also checks every manifest target against its sample's reference genome, so a
            // mismatched genome fails here, before any reads are processed.
            var ampliconChromosomeMetadata = GetAmpliconChromosomeMetadata(manifests);

            // Store the genome info so that we can generate consistent outputs without reloading manifest info
            this.AnalysisInfo.GenomeInfo = ampliconChromosomeMetadata;
            this.SetWholeGenomeFASTAPaths();

            if (StartJobStep(JobStepNames.Demultiplexing))
                {
                AssignClustersToSamples();

                if (SaveAnalysisCheckpoint()) return;
            }
            if (StartJobStep(JobStepNames.FASTQ))
            {
                GenerateSampleFastqFiles(Config.FilterNonPFReads, DefaultMinTrimmedReadLength);

                if (SaveAnalysisCheckpoint()) return;
            }
            if (StartJobStep(JobStepNames.Alignment))
            {
                // With no read numbers to align, the error is reported and the run stops without
                // saving a checkpoint.
                if (AnalysisInfo.AlignReadNumbers.Count == 0)
                {
                    this.OnError("Error in amplicon workflow - no reads found to align");
                    return;
                }

                // Use the new amplicon-specific aligner
                var align = new AmpliconWorkflow(Sheet, AnalysisInfo, manifests, manifestsBySample, Config, this.RunJob.Workflow.AmpliconSettings.IsCFTRScreen, OnLog, OnError, RunJob.Workflow.WorkflowSettings.MaximumThreadCount)
                {
                              TruSeqAmpliconAlignerMaxIndelSize = RunJob.Workflow.AmpliconSettings.TruSeqAmpliconAlignerMaxIndelSize
                };
                // The stitching flag comes from the sample sheet's stitchreads setting, read in
                // OverrideWorkflowSettingsFromSampleSheet.
                align.StitchReads = RunJob.Workflow.AmpliconSettings.StitchReads;
                // The aligner does not store every target hit of a read.
                align.Align(storeTargetHits: false);

                // Send BAMs back to BSSH (for CNV analysis)
                QueueBAMFilesForCopy(AnalysisInfo.AlignmentFolder, RunJob.CopyQueueFolder);

                if (SaveAnalysisCheckpoint()) return;
            }
            if (StartJobStep("Variant Analysis (individual samples)"))
            {
                // Perform variant calling on each sample
                PerformVariantCalling(manifests, manifestsBySample);

                if (SaveAnalysisCheckpoint()) return;
            }

            // Combine variant calls for samples appearing in multiple probe pools
            if (StartJobStep("Variant Analysis (combine probe pools)"))
            {
                // Must follow per-sample calling: it reads each sample's "_S<n>.genome.vcf" and
                // replaces the pair with one combined VCF per sample name.
                CombineProbePoolVariantCalls(manifests, manifestsBySample);
                if (SaveAnalysisCheckpoint()) return;
            }

            // Variant annotation
            var varSettings = RunJob.Workflow.WorkflowSettings.VarCallerSettings;
            {
                string stepName = null;
                // Only the step name differs here; the same two annotation calls run either way.
                if (varSettings.Annotation == SupportedVariantAnnotators.None)
                    stepName = "Variant Post-Processing (combined results only)";
                else
                    stepName = "Variant Annotation and Post-Processing (combined results only)";
                if (StartJobStep(stepName))
                {
                    try
                    {
                        // Annotation runs twice over the combined results, once over the VCFs and
                        // once over the genome VCFs.
                        AnnotateSampleVCFFiles(UsePairedSamples: true, isGenomeVCF: false);
                        // A failure in either annotation call is logged and the run continues, so
                        // the checkpoint after this step is still saved.
                        AnnotateSampleVCFFiles(UsePairedSamples: true, isGenomeVCF: true);
                    }
                    catch (Exception e)
                    {
                        OnError(string.Format("Error encountered annotating variants; continuing.  Error message: {0}", e));
                    }

                    if (SaveAnalysisCheckpoint()) return;
                }
            }

            // Runs on every pass that reaches this point, outside any job step, so it is not
            // checkpointed.
            this.GenerateReport();   // Virtual 

            if (StartJobStep(AnalysisWorker.JobStepNames.Statistics))
            {
                var totalTime = new Benchmark();
                var statsAnalysis = new StatisticsAnalysisAmpliconDS(AnalysisInfo,
                                                                     RunJob,
                                                                     Sheet,
                                                                     OnLog,
                                                                     OnError,
                                                                     manifests,
                                                                     manifestsBySample,
                                                                     BarcodeToRunFolderIndex,
                                                                     TileKeys,
                                                                     GetAlignedReadLengths());

                // The statistics receive the tile keys, barcode-to-run-folder index and aligned
                // read lengths built during the earlier steps.
                statsAnalysis.EvaluateRunStatistics();
                OnLog(string.Format(">>>Total statistics evaluation time: {0}", totalTime.GetElapsedTime()));

                var ableToSave = SaveAnalysisCheckpoint();

                // The variant concordance file is removed unless temp files are kept, and this
                // happens even when the checkpoint save below ends the run.
                if (!Config.RetainTempFiles)
                {
                    Utilities.SafeDelete(IsisFilePaths.VariantConcordance(AnalysisInfo.AlignmentFolder));
                }

                if (ableToSave) return;
            }
            // Generate the overall report
            if (StartJobStep("Report Generation"))
            {
                var totalTime = new Benchmark();

                // Report images are embedded in the output.
                var generator = new AmpliconDSReportGenerator(AnalysisInfo, Sheet, this.OnLog, this.OnError, embedImages: true);
                generator.WorkflowSettings = RunJob.Workflow;
                generator.CreateReports();

                OnLog(string.Format(">>>Total report generation time: {0}", totalTime.GetElapsedTime()));

                if (SaveAnalysisCheckpoint()) return;
            }

            // Aggregate Report Generation
            if (RunJob.Workflow.AmpliconSettings.GenerateAggregates && StartJobStep("Aggregate Generation"))
            {
                var totalTime = new Benchmark();
                var aggregateGenerator = new AmpliconDSAggregateGenerator(AnalysisInfo, Sheet, this.OnLog, this.OnError, embedImages: true);
                aggregateGenerator.CreateAggregateFiles();

                OnLog(string.Format(">>>Total aggregate generation time: {0}", totalTime.GetElapsedTime()));

                if (SaveAnalysisCheckpoint()) return;
            }

            // Reached only when no step above returned early.
            FixFileNames();
        }
        /// <summary>
        /// This method is an ugly hack - on downloading the files from BSSh, the file names get mangled
        /// </summary>
        protected void FixFileNames()
        {

            // Files whose names end with one of these are renamed by dropping everything from the
            // first "_S" in the part before the first dot.
            var namesToFix = new List<string>() { "summary.csv", "report.pdf",  "report.html", "coverage.csv"};
            
            foreach( var file in Directory.EnumerateFiles(AnalysisInfo.AlignmentFolder))
            {
                foreach (var name in namesToFix)
                {
                    if(file.EndsWith(name))
                    {
                        // Example: "Sample1_S2.summary.csv" splits on dots into "Sample1_S2",
                        // "summary" and "csv"; the first part, cut at "_S", gives "Sample1", and
                        // the new name is "Sample1.summary.csv".
                        var directory = Path.GetDirectoryName(file);
                        var splitParts = Path.GetFileName(file).Split('.');
                        var fileNamePart = splitParts[0];
                        var extension = Path.GetExtension(file);
                        var fileNameParts = fileNamePart.Split(new string[] { "_S" }, StringSplitOptions.None);
                        var newFileName = Path.Combine(directory, fileNameParts[0]);
                        // The suffix keeps every dot-separated part after the first, so multi-part
                        // endings such as "summary.csv" survive intact.
                        var suffix = string.Join(".", splitParts.Skip(1));
                        newFileName = $"{newFileName}.{suffix}";
                        File.Move(file, newFileName);
                        // Stops at the first matching ending, so each file is moved at most once
                        // in this loop.
                        break;
                    }
                        
                }
            }
            // A second pass re-reads the folder after the renames. It strips a trailing ".strand",
            // for example "Sample1.vcf.strand" becomes "Sample1.vcf".
            foreach (var file in Directory.EnumerateFiles(AnalysisInfo.AlignmentFolder))
            {
                var strandExtension = ".strand";
                if (file.EndsWith(strandExtension))
                {
                    var newFileName = file.Substring(0, file.Length - strandExtension.Length);
                    File.Move(file, newFileName);
                }
            }
        }

        /// <summary>
        /// Pairs sample rows by identical name and combines each pair's genome VCFs. Example: with
        /// rows named A, B, A, rows 0 and 2 are combined, and B gets the only-one-sample warning.
        /// </summary>
        protected void CombineProbePoolVariantCalls(AmpliconManifest[] manifests, AmpliconManifest[] manifestsBySample)
        {
            // Marks rows already used in a pair, so the later row of a pair is not processed again
            // as a start row.
            bool[] Combined = new bool[Sheet.Samples.Count];

            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                if (!Combined[i])
                {
                    int ComplementIndex = -1;    // Index of an unprocessed sample with matching name; -1 if not found yet

                    // Find matching sample by name
                    for (int j = (i + 1); j < Sheet.Samples.Count; j++)
                    {
                        if (!Combined[j])
                        {
                            // Only later, unpaired rows are searched, so each pair is found from
                            // its first row.
                            if (Sheet.Samples[j].Name == Sheet.Samples[i].Name)
                            {
                                // A third row with the same name stops the search. The pair made
                                // from the first two matches is kept, and the extra row is left
                                // for a later pass of the outer loop.
                                if (ComplementIndex != -1)
                                {
                                    OnError(String.Format("Warning: 3+ samples seen with same name '{0}'; evaluating {1} vs {2}",
                                        new Object[] {   Sheet.Samples[i].Name,
                                        (i + 1).ToString(),   // sample indexing starts at 1
                                        (ComplementIndex + 1).ToString()}));
                                    break;
                                }
                                else
                                {
                                    ComplementIndex = j;
                                }
                            }
                        }
                    }

                    // Process a sample matching our current
                    if (ComplementIndex < 0)
                    {
                        // A row without a partner is left unmarked, and no combined VCF is written
                        // for that name.
                        OnError(String.Format("Warning: Only one sample seen with same name '{0}'; no joint varcalling performed",
                            new Object[] { Sheet.Samples[i].Name}));
                    }
                    else
                    {
                        OnLog(String.Format("Combining variant calls for {0}", new Object[] { Sheet.Samples[i].Name}));
                        // Calls the per-pair overload with the zero-based row indices; file names
                        // use index plus one.
                        CombineProbePoolVariantCalls(i, ComplementIndex);
                        Combined[i] = true;
                        Combined[ComplementIndex] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Combines two rows' genome VCFs into "&lt;name&gt;.genome.vcf", derives
        /// "&lt;name&gt;.vcf" from it, and moves the per-row VCFs into the VariantCallingLogs
        /// folder. Example: rows 0 and 2 named "A" read "A_S1.genome.vcf" and "A_S3.genome.vcf".
        /// </summary>
        protected void CombineProbePoolVariantCalls(int SampleIndexA, int SampleIndexB)
        {
            string SampleName = Sheet.Samples[SampleIndexA].Name;

            // The file names pass through GetStrictFilenameFriendlyName, so the combined files
            // follow the same name conversion as the per-row ones.
            string CombinedVcfPath = Path.Combine(RunJob.AlignmentFolder, string.Format("{0}.genome.vcf",
                        SequencingFiles.FileCommon.GetStrictFilenameFriendlyName(SampleName)));
            string VcfPathA = Path.Combine(RunJob.AlignmentFolder, string.Format("{0}_S{1}.genome.vcf",
                        SequencingFiles.FileCommon.GetStrictFilenameFriendlyName(SampleName), (SampleIndexA + 1)));
            string VcfPathB = Path.Combine(RunJob.AlignmentFolder, string.Format("{0}_S{1}.genome.vcf",
                        SequencingFiles.FileCommon.GetStrictFilenameFriendlyName(SampleName), (SampleIndexB + 1)));

            // Move the source files again if needs be
            string logsFolder = Path.Combine(RunJob.AlignmentFolder, "VariantCallingLogs");
            if (!Directory.Exists(logsFolder)) Directory.CreateDirectory(logsFolder);
            // The log-folder copies have the same file names, with the alignment folder swapped
            // for VariantCallingLogs.
            string VcfPathALogSrc = VcfPathA.Replace(RunJob.AlignmentFolder, logsFolder);
            string VcfPathBLogSrc = VcfPathB.Replace(RunJob.AlignmentFolder, logsFolder);

            var settings = RunJob.Workflow.WorkflowSettings.VarCallerSettings;

            // On a run restarted at the VariantAnalysis checkpoint, an earlier pass may already
            // have moved the per-row genome VCF to the logs folder, so it is copied back before
            // combining.
            if (!File.Exists(VcfPathA) && UserSuppliedCheckPoint == (int)WorkerCheckpointing.AnalysisCheckpointEnum.VariantAnalysis)
                File.Copy(VcfPathALogSrc, VcfPathA, overwrite: true);
            if (!File.Exists(VcfPathB) && UserSuppliedCheckPoint == (int)WorkerCheckpointing.AnalysisCheckpointEnum.VariantAnalysis)
                File.Copy(VcfPathBLogSrc, VcfPathB, overwrite: true);

            // Uses the caller settings together with DefaultCSVParams for the merge.
            CombineVCF.CombineProbePoolVcfFiles(SampleName, CombinedVcfPath, VcfPathA, VcfPathB, settings, DefaultCSVParams, OnError, OnLog);

            string NonGenomeCombinedVcfPath = Path.Combine(RunJob.AlignmentFolder, string.Format("{0}.vcf",
                    SequencingFiles.FileCommon.GetStrictFilenameFriendlyName(SampleName)));

            // The non-genome VCF is derived from the combined genome VCF.
            Starling2Wrapper.ExtractVcfFromGenomeVcf(CombinedVcfPath, NonGenomeCombinedVcfPath);

            // Now move the individual sample files into the logs folder and remove them from the alignment folder
            File.Copy(VcfPathA, VcfPathALogSrc, overwrite: true);
            // The copy-then-delete sequence leaves the per-row genome VCFs only in the logs
            // folder, which is where the restore step above looks for them.
            File.Copy(VcfPathB, VcfPathBLogSrc, overwrite: true);
            Utilities.SafeDelete(VcfPathA);
            Utilities.SafeDelete(VcfPathB);

            // Re-write the log file locations to be well formed
            string VcfPathALogSrcNonGenomic = VcfPathA.Replace(".genome", "");
            // Removing ".genome" gives the per-row plain VCF path, such as "A_S1.vcf".
            string VcfPathBLogSrcNonGenomic = VcfPathB.Replace(".genome", "");

            if (File.Exists(VcfPathALogSrcNonGenomic))
                File.Copy(VcfPathALogSrcNonGenomic, VcfPathALogSrcNonGenomic.Replace(RunJob.AlignmentFolder, logsFolder), overwrite: true);
            if (File.Exists(VcfPathBLogSrcNonGenomic))
                File.Copy(VcfPathBLogSrcNonGenomic, VcfPathBLogSrcNonGenomic.Replace(RunJob.AlignmentFolder, logsFolder), overwrite: true);
            // The plain per-row VCFs are removed from the alignment folder whether or not they
            // existed, leaving only the combined "<name>.vcf" there.
            Utilities.SafeDelete(VcfPathALogSrcNonGenomic);
            Utilities.SafeDelete(VcfPathBLogSrcNonGenomic);
        }

        /// <summary>
        /// Runs somatic calling over every sample; any other configured caller is rejected with an
        /// exception.
        /// </summary>
        protected void PerformVariantCalling(AmpliconManifest[] manifests, AmpliconManifest[] manifestsBySample)
        {
            if (RunJob.Workflow.WorkflowSettings.VariantCaller == SupportedVariantCallers.SomaticVariantCaller)
            {
                // Generate the intervals file
                var intervalFiles = BuildIntervalFiles(manifestsBySample);

                // Genome VCFs are switched on because CombineProbePoolVariantCalls reads
                // "_S<n>.genome.vcf" files.
                RunJob.Workflow.WorkflowSettings.VarCallerSettings.OutputGenomeVcf = true;
                // Single-strand variants are not filtered out during per-sample calling.
                RunJob.Workflow.WorkflowSettings.VarCallerSettings.Filters.FilterOutSingleStrandVariants =
                    false;

                // The maximum variant Q score comes from DefaultCSVParams, so an options file next
                // to the executable can change it.
                EvaluateSomaticSNPsAndIndels(RunJob.AlignmentFolder, AnalysisInfo.GenomeFolders,
                                             "SomaticVariantCaller", DefaultCSVParams.MaximumVariantQScore,
                                             RunJob.Workflow.WorkflowSettings.VarCallerSettings
                    );
                // Clean up

                if (!Config.RetainTempFiles)
                {
                    // The per-sample interval files written above are deleted after calling unless
                    // temp files are kept.
                    foreach (var i in intervalFiles) { Utilities.SafeDelete(i); }
                }
            }
            else
            {
                throw new ApplicationException(
                    string.Format("ERROR: Variant caller {0} not supported with the {1} workflow.",
                                  RunJob.Workflow.WorkflowSettings.VariantCaller, GetWorkflowName()));
            }
        }

        /// <summary>
        /// Writes one tab-separated "chromosome start end" file per sample row, named
        /// Intervals_&lt;n&gt;.picard with n starting at 1, and returns the paths in row order.
        /// </summary>
        private List<string> BuildIntervalFiles(AmpliconManifest[] manifestsBySample)
        {
            var filelist = new List<string>();
            for (int SampleIdx = 0; SampleIdx < Sheet.Samples.Count; SampleIdx++)
            {
                string filename = Path.Combine(RunJob.AlignmentFolder, string.Format("Intervals_{0}.picard", (SampleIdx + 1)));   // We index starting at 1
                filelist.Add(filename);
                using (var writer = new StreamWriter(filename))
                {
                    // When no explicit interval files exist write a full manifest of the amplicon targets *but only for this sample*
                    var ConstrainedVarCalls = manifestsBySample[SampleIdx + 1].Intervals;
                    // A manifest with no intervals yields every target's full span; otherwise only
                    // the parts of targets overlapping that chromosome's intervals are written.
                    if (ConstrainedVarCalls.Count == 0)
                    {
                        foreach (ProbeSetTarget target in manifestsBySample[SampleIdx + 1].Targets)
                        {
                            writer.WriteLine("{0}\t{1}\t{2}", target.Chromosome, target.StartPosition, target.EndPosition);
                        }
                    }
                    else
                    {
                        // Otherwise write the overlaps of the amplicon targets with the intervals for that sample
                        foreach (ProbeSetTarget target in manifestsBySample[SampleIdx + 1].Targets)
                        {
                            // Targets on chromosomes with no intervals write nothing when
                            // intervals exist, so they are left out of that sample's file.
                            if (manifestsBySample[SampleIdx + 1].Intervals.ContainsKey(target.Chromosome))
                            {
                                List<GenomicInterval> constraints = manifestsBySample[SampleIdx + 1].Intervals[target.Chromosome];

                                foreach (GenomicInterval o in GetOverlaps(target, constraints))
                                {
                                    writer.WriteLine("{0}\t{1}\t{2}", target.Chromosome, o.Start, o.End);
                                }
                            }
                        }
                    }
                }
            }
            return filelist;
        }

        /// <summary>
        /// Returns the intersection of the target with each overlapping constraint, one entry per
        /// constraint, in constraint order. Ends are inclusive: a target 100–200 against 150–300
        /// gives 150–200, and against 200–250 gives 200–200.
        /// </summary>
        private static List<GenomicInterval> GetOverlaps(ProbeSetTarget target, List<GenomicInterval> Constraints)
        {
            var overlaps = new List<GenomicInterval>();
            foreach (var constraint in Constraints)
            {
                if (target.StartPosition <= constraint.End && target.EndPosition >= constraint.Start)
                {
                    var o = new GenomicInterval(Math.Max(target.StartPosition, constraint.Start), Math.Min(target.EndPosition, constraint.End));
                    overlaps.Add(o);
                }
            }
            return overlaps;
        }

        /// <summary>
        /// Builds a concatenated reference for one manifest: the sorted targets are merged into
        /// blocks, each block gets a run of Ns in front of it, and one more run ends the sequence.
        /// The result is written as "&lt;manifest name&gt;.fa". It also records each target's
        /// offset and a "chromosome:position" to offset table on the manifest.
        /// </summary>
        private void GeneratePseudogenome(AnalysisInfo analysisInfo, AmpliconManifest manifest, string referenceSequenceFolder)
        {
            const int NUM_SPACERS = 50;         // Optional blocks of dead space between amplicons in the pseudo-genome
            var SpacerBlock = "";
            // Builds the run of 50 Ns placed before each block and after the last one.
            for (int i = 0; i < NUM_SPACERS; i++) SpacerBlock += "N";

            var targetList = new List<ReferenceSequenceBlock>();
            foreach (var target in manifest.Targets)
            {
                var block = new ReferenceSequenceBlock(target);
                targetList.Add(block);
            }

            // Sorting uses ReferenceSequenceBlock's own ordering, and the merge below only
            // compares neighbours in that order.
            targetList.Sort();

            // merge overlapping/adjacent blocks; for simplicity will not merge an input block
            // with more than one target
            {
                int a = 0;
                // After a merge the index does not move, so the grown block is compared with its
                // new neighbour. A run of mutually overlapping targets therefore collapses into
                // one block.
                while (a < targetList.Count - 1)
                {
                    var targetA = targetList[a];
                    var targetB = targetList[a + 1];
                    // A pair where either block is a reference alignment is never merged.
                    bool ReferenceAlignment = targetA.IsReferenceAlignment || targetB.IsReferenceAlignment;

                    // Blocks merge when on the same chromosome and the first ends at or past the
                    // second's start, such as 100–200 and 200–300.
                    if (!ReferenceAlignment && targetA.Chromosome == targetB.Chromosome && targetA.EndPosition >= targetB.StartPosition)
                    {
                        // Merge the blocks
                        targetA.AssimilateBlock(targetB);
                        targetList.Remove(targetB);
                    }
                    else
                    {
                        a++;
                    }
                }
            }

            // Generate a sequenece out of the pieces
            var sequence = new StringBuilder();
            string path = Path.Combine(referenceSequenceFolder, string.Format("{0}.fa", manifest.Name));

            // Example: blocks of 120 and 90 bases start at offsets 50 and 220, and the sequence is
            // 360 bases long with the final 50 Ns.
            int current = 0;
            foreach (var block in targetList)
            {
                sequence.Append(SpacerBlock);
                current += SpacerBlock.Length;
                sequence.Append(block.Sequence);
                for (int t = 0; t < block.Targets.Count; t++)
                {
                    // A target's offset is its block's start in the sequence plus its recorded
                    // start within the block.
                    block.Targets[t].ConcatenatedOffset = current + block.TargetStartPositions[t];      // Assuming the ReferenceSequenceBlocks haven't been messed with since creation...
                }
                current += block.Sequence.Length;
            }
            sequence.Append(SpacerBlock);
            current += SpacerBlock.Length;
            var sequenceString = sequence.ToString();

            // Write to disk
            using (var writer = new StreamWriter(path))
            {
                // The FASTA header is the manifest name without its extension, while the file name
                // above keeps the full manifest name.
                writer.WriteLine(">" + Path.GetFileNameWithoutExtension(manifest.Name));
                // Sequence lines are wrapped at 80 characters, and the last line holds the
                // remainder.
                for (int i = 0; i < sequenceString.Length; i += 80)
                {
                    int len = Math.Min(80, (sequenceString.Length - i));
                    writer.WriteLine(sequenceString.Substring(i, len));
                }
            }

            // A new table replaces any mapping from an earlier run.
            manifest.PositionMapping = new Dictionary<string, int>();
            // Generate a mapping table
            foreach (var target in manifest.Targets)
            {
                // Covers positions Start to End − 1. Example: a target chr1 1000–1003 at offset 50
                // maps chr1:1000→50, chr1:1001→51 and chr1:1002→52.
                int len = target.EndPosition - target.StartPosition;
                for (int i = 0; i < len; i++)
                {
                    var key = string.Format("{0}:{1}", target.Chromosome, target.StartPosition + i);
                    var value = target.ConcatenatedOffset + i;
                    // Keys are assigned rather than added, so targets sharing a position keep the
                    // last target's offset.
                    manifest.PositionMapping[key] = value;    // (all values should be unique)
                }
            }

            // Length of the whole sequence, including all spacer runs.
            manifest.PseudogenomeLength = sequenceString.Length;
        }

        /// <summary>
        /// Manifest driven set of GenomeMetadata for an Amplicon-DS run
        /// </summary>
        /// <param name="manifests"></param>
        /// <returns></returns>
        private List<GenomeMetadata> GetAmpliconChromosomeMetadata(AmpliconManifest[] manifests)
        {

            // The genome paths come from the sample sheet resolved against Config.GenomePath; an
            // empty result fails the run.
            var genomePaths = Sheet.GetGenomes(Config.GenomePath);
            if (genomePaths.Length == 0)
            {
                throw new ArgumentException(
                    "Reference genome folder must be specified in the sample sheet for the amplicon workflow");
            }
            // Genome metadata is built in the order of the genome paths, and samples index it by
            // GenomeNumber − 1.
            var metadatas = SequenceUtilities.GetGenomeMetadata(genomePaths, Config.TempFolder, true, false, false);
            // Check every manifest target against the genome of each sample
            foreach (var sample in Sheet.Samples)
            {
                // The manifest whose Name equals the sample's manifest file name is used; with no
                // match, index 0 stays selected.
                var manifestIndex = 0;

                // If you use two identical manifests, then the manifestIndex will always be 0...
                if (manifests.Length > 0)
                {
                    for (var i = 0; i < manifests.Length; i++)
                    {
                        if (manifests[i].Name == Path.GetFileName(sample.ManifestFileName))
                        {
                            manifestIndex = i;
                            break;
                        }
                    }
                }
                var manifest = manifests[manifestIndex];

                // GenomeNumber counts from 1, so genome 1 is metadatas[0].
                var genomeIndex = sample.GenomeNumber - 1;

                // Lookup table on this needs to be based on SequenceMetadata.Name
                // (Sadly, GenomeMetadata does not generate its own lookup
                // table)
                var lookup = new Dictionary<string, GenomeMetadata.SequenceMetadata>();
                // Sequences are keyed by name, and a repeated name keeps the last entry.
                foreach (var smd in metadatas[genomeIndex].Sequences)
                {
                    lookup[smd.Name] = smd;
                }

                foreach (var target in manifest.Targets)
                {
                    // Every target must name a chromosome present in the sample's genome and must
                    // end within that chromosome's length; the first failure throws.
                    if (!lookup.ContainsKey(target.Chromosome))
                    {
                        throw new Exception(
                            String.Format(
                                "Chromosome {0} from manifest not found in reference genome.  Reference genome must match the reference genome the manifest was generated from.",
                                target.Chromosome));
                    }
                    if (target.EndPosition > lookup[target.Chromosome].Length)
                    {
                        throw new Exception(
                            String.Format(
                                "Position {0} for chromosome {1} from manifest is out of bounds in reference genome. Reference genome must match the reference genome the manifest was generated from.",
                                target.EndPosition, target.Chromosome));
                    }
                }
            }
            // The same metadata list, now checked, is stored on AnalysisInfo.GenomeInfo by
            // PerformAnalysis.
            return metadatas;
        }

        /// <summary>
        /// Override in child classes.
        /// 
        /// Called by PerformAnalysis after variant annotation.
        /// </summary>
        protected virtual void GenerateReport()
        {
        }
    }
}
