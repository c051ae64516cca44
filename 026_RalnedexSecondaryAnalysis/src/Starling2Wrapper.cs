/*
 * Runs the starling2 variant caller on every BAM in the alignment folder whose name matches
 * "<name>_S<number>.bam", and turns the per-interval gVCF fragments it writes into one genome VCF
 * and one variant VCF per sample. CallVariants drives the whole flow: GetVariantCallingSets splits
 * each BAM into calling sets (25 Mb chromosome blocks, or manifest intervals), BuildJobsForSample
 * turns each set into a shell pipeline, and the jobs run in parallel. Afterwards come optional
 * ploidy correction, concatenation, then either the LocalIAS gVCF path or the extract, filter,
 * annotate and merge path, then indexing and cleanup. UseManifests must be called before
 * CallVariants for enrichment runs, because it switches the settings and fills the interval
 * dictionaries keyed by manifest file name. _temporaryFiles collects paths from every step so that
 * they can be deleted at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Isis.Shared;
using SequencingFiles;
using static SequencingFiles.SampleSheet;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Error, Log, Config, ShellExecutable, ShellCommandSwitch and ShellQuote used below come from
    /// ToolWrapper.
    /// </summary>
    public class Starling2Wrapper : ToolWrapper
    {
        /// <summary>
        /// Gap size in bases below which UseManifests merges two neighbouring calling intervals
        /// when optimizing; gaps of 250000 or more stop merging unless one of the other two limits
        /// still applies.
        /// </summary>
        private const int _minIntervalSpacing = 250000;
        /// <summary>
        /// While the running interval count in UseManifests exceeds this cap, gaps are merged
        /// whatever their size.
        /// </summary>
        private const int _maxIntervalsPerManifest = 10000;
        /// <summary>
        /// While added off-target bases (totalExtension) divided by targeted bases stays below this
        /// ratio, gaps keep being merged, so merging goes on at least until the bases added equal
        /// the bases targeted.
        /// </summary>
        private const double _maxOffTargetBasesRatio = 1.0;
        /// <summary>
        /// Whole-genome calling splits each chromosome into 1-based inclusive windows of this size;
        /// e.g. a 60,000,000-base chromosome gives 1-25000000, 25000001-50000000 and
        /// 50000001-60000000.
        /// </summary>
        private const int ChromosomeBlockSize = 25000000;

        /// <summary>
        /// Set by UseManifests and forced to false there when manifest intervals are not used for
        /// calling.
        /// </summary>
        private bool _optimizeIntervals;
        private readonly string _bamFolder;
        private readonly Regex _bamRegex;
        private readonly AnalysisInfo _info;
        private readonly List<string> _inputIndels;
        private readonly string _logFolder;
        private readonly int _minPairedEndAlignmentQuality;
        private readonly bool _isUpstreamOligo;
        private readonly int _processorCoreCount;
        private readonly List<Sample> _samples;
        private readonly string _samtoolsExecutable;
        private readonly string _bgzfCatExecutable;
        private readonly string _starlingExecutable;
        private readonly string _starlingFolder;
        private readonly List<UnitOfWork> _starlingJobs;
        /// <summary>
        /// True only after UseManifests; it drops the chromosome depth file from jobs and can turn
        /// on off-target filtering in FilterVCFFiles.
        /// </summary>
        private bool _useEnrichmentSettings;

        /// <summary>
        /// Manifest file name to chromosome to sorted, overlap-merged target intervals;
        /// FilterVCFFiles uses these to drop off-target variants.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<TargetInterval>>> _targetIntervalsByManifestAndChromosome;
        /// <summary>
        /// Intervals starling2 is actually run on, keyed the same way; the same object as the
        /// target dictionary unless optimizing merged them across gaps.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<TargetInterval>>> _callingTargetIntervalsByManifestAndChromosome;

        private readonly string _tempFolder;
        /// <summary>
        /// Paths gathered by several steps; CallVariants deletes them at the end unless
        /// Config.RetainTempFiles is set.
        /// </summary>
        private readonly List<string> _temporaryFiles;
        private readonly SecondaryAnalysisWorkflow _workflow;
        /// <summary>
        /// When true, calling intervals come from the sample's manifest; when false, from fixed
        /// chromosome blocks even in enrichment mode.
        /// </summary>
        private bool _starlingEnrichmentWithManifest;
        /// <summary>
        /// Optional; when assigned, CallVariants corrects ploidy in the raw gVCF fragments before
        /// they are concatenated.
        /// </summary>
        public PloidyCorrector PloidyFixer;

        /// <summary>
        /// Stores the run inputs, derives and creates the log, Starling2 and Temp folders, resolves
        /// tool paths and caps the thread count; no job is built until CallVariants.
        /// </summary>
        public Starling2Wrapper(int minPairedEndAlignmentQuality, AnalysisInfo info, IsisConfiguration config, SecondaryAnalysisWorkflow workflow,
            List<Sample> samples, List<string> inputIndels, ErrorHandler log, ErrorHandler error, Dictionary<string, string> customPaths, bool isUpstreamOligo = false)
            : base(error, log, customPaths, config)
        {
            _info = info;
            _workflow = workflow;
            _samples = samples;
            _isUpstreamOligo = isUpstreamOligo;
            _inputIndels = inputIndels;

            _logFolder = info.LoggingFolder;
            _bamFolder = info.AlignmentFolder;
            // Holds the per-interval raw gVCF fragments; the folder is deleted at cleanup.
            _starlingFolder = Path.Combine(_bamFolder, "Starling2");
            _tempFolder = Path.Combine(info.AlignmentFolder, "Temp");
            _minPairedEndAlignmentQuality = minPairedEndAlignmentQuality;
            _temporaryFiles = new List<string>();
            _targetIntervalsByManifestAndChromosome = new Dictionary<string, Dictionary<string, List<TargetInterval>>>();
            _callingTargetIntervalsByManifestAndChromosome = new Dictionary<string, Dictionary<string, List<TargetInterval>>>();

            if (!Directory.Exists(_logFolder))
            {
                Directory.CreateDirectory(_logFolder);
            }

            if (!Directory.Exists(_starlingFolder))
            {
                Directory.CreateDirectory(_starlingFolder);
            }

            if (!Directory.Exists(_tempFolder))
            {
                Directory.CreateDirectory(_tempFolder);
            }

            _starlingExecutable = Utilities.GetExecutablePath("starling2", customPaths);
            _samtoolsExecutable = Utilities.GetExecutablePath("samtools", customPaths);
            // bgzf_cat is resolved only under Mono; on other platforms the field stays null.
            if (Utilities.IsThisMono())
            {
                _bgzfCatExecutable = Utilities.GetExecutablePath("bgzf_cat", customPaths);
            }

            // Group 1 is the text before the first underscore and group 2 the sample number:
            // "Tumor_S12.bam" gives "12", while "A_B_S1.bam" does not match because group 1 cannot
            // contain an underscore.
            _bamRegex = new Regex("^([^_]+)_S(\\d+).bam$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            _starlingJobs = new List<UnitOfWork>();
            // E.g. 16 cores with MaximumThreadCount 8 gives 8; a setting of 0 or less leaves 16.
            _processorCoreCount = Environment.ProcessorCount;
            if (workflow.WorkflowSettings.MaximumThreadCount > 0)
            {
                _processorCoreCount = Math.Min(_processorCoreCount, workflow.WorkflowSettings.MaximumThreadCount);
            }
        }

        /// <summary>
        /// Forwards to the base Error delegate when one is set; it is wrapped in an ErrorHandler
        /// for LocalIASWrapper in PostProcessGVCFFiles.
        /// </summary>
        private void OnError(string message)
        {
            if (Error != null)
            {
                Error(message);
            }
        }

        /// <summary>
        /// Forwards to the base Log delegate when one is set, and does nothing otherwise.
        /// </summary>
        private void OnLog(string message)
        {
            if (Log != null)
            {
                Log(message);
            }
        }

        /// <summary>
        /// Adds one UnitOfWork per calling set of a single sample to _starlingJobs; each job runs
        /// starling2 with its gVCF on standard output, piped through bgzip into
        /// set.RawGenomeVcfPath.
        /// </summary>
        private void BuildJobsForSample(List<Starling2VariantCallingSet> sampleCallSets)
        {
            // Only a sample's first fragment keeps the gVCF header, so that
            // ConcatenateGenomeVcfFiles, which joins the fragments in this same order, produces a
            // single header.
            bool firstcall = true;

            foreach (Starling2VariantCallingSet set in sampleCallSets)
            {

                var filters = _workflow.WorkflowSettings.VarCallerSettings.Filters;
                var starlingOptions = new StringBuilder();

                if (!firstcall)
                    starlingOptions.Append("--gvcf-skip-header ");
                firstcall = false;

                // "-" sends the gVCF to standard output, which the command built below pipes into
                // bgzip.
                starlingOptions.AppendFormat("--gvcf-file - ");
                // Depth files exist only in whole-genome mode; GetVariantCallingSetsForBam fills
                // ChromosomeDepthPath only when enrichment settings are off.
                if (!_useEnrichmentSettings)
                    starlingOptions.AppendFormat("--chrom-depth-file \"{0}\" ", set.ChromosomeDepthPath);

                // Null when SeekIndelCandidatesForBam found no SV candidates or failed to filter
                // them.
                if (set.IndelCandidatesPath != null)
                    starlingOptions.AppendFormat("--candidate-indel-input-vcf \"{0}\" ", set.IndelCandidatesPath);

                starlingOptions.AppendFormat("--gvcf-min-gqx {0} ", filters.MinimumGQXCutoff);
                starlingOptions.AppendFormat("--gvcf-max-snv-strand-bias {0} ", filters.StrandBiasFilterCutoff);
                // A cutoff of zero or less is passed as -1 rather than as its own value.
                if (filters.IndelRepeatFilterCutoff > 0)
                    starlingOptions.AppendFormat("--gvcf-max-indel-ref-repeat {0} ", filters.IndelRepeatFilterCutoff);
                else
                    starlingOptions.AppendFormat("--gvcf-max-indel-ref-repeat -1 ");
                starlingOptions.AppendFormat("-min-qscore {0} ", filters.MinQScore);
                starlingOptions.AppendFormat("-bam-file \"{0}\" ", set.BamPath);
                starlingOptions.AppendFormat("-samtools-reference \"{0}\" ", set.ReferenceFASTAPath);
                starlingOptions.AppendFormat("-bam-seq-name {0} ", set.ReferenceName);
                // The report range is the interval's Begin and End, so each job calls only its own
                // block or target region of the chromosome.
                starlingOptions.AppendFormat("-report-range-begin {0} ", set.ReferenceStart);
                starlingOptions.AppendFormat("-report-range-end {0} ", set.ReferenceEnd);
                // The minor-allele BED is passed only under Mono, and only when
                // GetVariantCallingSetsForBam found RefMinorAllele.bed.
                if (!String.IsNullOrEmpty(set.RefMinorAlleleBedPath) && Utilities.IsThisMono())
                    starlingOptions.AppendFormat("--minor-allele-bed-file {0} ", set.RefMinorAlleleBedPath);
                if (Utilities.IsThisMono()) starlingOptions.AppendFormat("--do-short-range-phasing ");
                starlingOptions.Append("-clobber ");
                starlingOptions.AppendFormat("-min-single-align-score {0} ", _minPairedEndAlignmentQuality);
                starlingOptions.AppendFormat("-min-paired-align-score {0} ", _minPairedEndAlignmentQuality);
                starlingOptions.Append("-bsnp-ssd-no-mismatch 0.35 ");
                starlingOptions.Append("-bsnp-ssd-one-mismatch 0.6 ");
                starlingOptions.Append("-min-vexp 0.25 ");
                starlingOptions.Append("-max-window-mismatch 2 20 ");
                starlingOptions.Append("-max-indel-size 50 ");
                starlingOptions.AppendFormat("-genome-size {0} ", set.GenomeSize);
                // The calibration model is read from model.json beside the assembly, and only
                // under Mono.
                if (Utilities.IsThisMono())
                {
                    string modelFilePath = Path.Combine(Utilities.GetAssemblyFolder(typeof(Starling2Wrapper)), "model.json");
                    starlingOptions.AppendFormat("--calibration-model-file \"{0}\" --scoring-model QScoreProduction ", modelFilePath);
                }

                // Each extra indel VCF is added as a further candidate input after the SV-derived
                // one.
                if (_inputIndels != null)
                {
                    foreach (var indel in _inputIndels)
                    {
                        starlingOptions.AppendFormat("--candidate-indel-input-vcf \"{0}\" ", indel);
                    }
                }

                if (_isUpstreamOligo)
                    starlingOptions.Append("--upstream-oligo-size 10 ");

                // The workflow's AdditionalStarlingOptions are merged into the built options by
                // Utilities.MergeCommandLineOptions.
                string joinedOptions = Utilities.MergeCommandLineOptions(starlingOptions.ToString(), _workflow.WorkflowSettings.AdditionalStarlingOptions);
                // bgzip9 ships beside the assembly; ".exe" is appended only when not running under
                // Mono.
                string bgzipPath = Path.Combine(Utilities.GetAssemblyFolder(typeof(Starling2Wrapper)), "bgzip9");
                if (!Utilities.IsThisMono()) bgzipPath += ".exe";

                string pipe = ">";

                // In POSIX shells ">|" overwrites the output file even when noclobber is set;
                // elsewhere a plain ">" is used.
                if (Utilities.IsThisMono())
                {
                    pipe = ">|";
                }

                // The starling2 pipe into bgzip is wrapped in ShellQuote and run by
                // ShellExecutable with ShellCommandSwitch, so the shell rather than the job runner
                // handles the pipe and redirect.
                string cmd = string.Format("{0} {1}\"{2}\" {3}", ShellCommandSwitch, ShellQuote, _starlingExecutable, joinedOptions);
                cmd += string.Format(" | \"{0}\" -c {1} \"{2}\" {3}", bgzipPath, pipe, set.RawGenomeVcfPath, ShellQuote);

                // Naming the logs after the fragment file keeps the logs of jobs for the same
                // sample apart.
                var job = new UnitOfWork
                {
                    ExecutablePath = ShellExecutable,
                    LoggingFolder = _logFolder,
                    LoggingStub = Path.GetFileName(set.RawGenomeVcfPath),
                    CommandLine = cmd
                };

                _starlingJobs.Add(job);
            }
        }

        /// <summary>
        /// LocalIAS path: for each genome, renames each sample's .genome.vcf.gz to
        /// .genome.raw.vcf.gz, deletes any old .vcf and asks LocalIASWrapper to write the annotated
        /// genome VCF and variant VCF. The closing loop then makes sure both outputs exist for
        /// every sample whether or not annotation ran.
        /// </summary>
        private void PostProcessGVCFFiles(List<List<Starling2VariantCallingSet>> perSampleCallSets)
        {
            for (int genome = 0; genome < _info.GenomeInfo.Count; genome++)
            {
                var genomeInfo = _info.GenomeInfo[genome];
                string referenceFASTAFolder = null;
                var rawVcfs = new List<string>();
                var genomeVcfs = new List<string>();
                var finalVcfs = new List<string>();
                string minorAlleleBed = null;

                foreach (var sampleCallSets in perSampleCallSets)
                {
                    // All sets of a sample share BamPath and GenomeIndex, as
                    // GetVariantCallingSetsForBam sets them from the same BAM and lookup, so the
                    // first set stands for the sample.
                    string bamPath = sampleCallSets[0].BamPath;
                    if (sampleCallSets[0].GenomeIndex != genome)
                        continue;

                    // The reference folder is taken from the first sample on this genome; it stays
                    // null when no sample uses the genome.
                    if (referenceFASTAFolder == null)
                        referenceFASTAFolder = Path.GetDirectoryName(sampleCallSets[0].ReferenceFASTAPath);

                    string genomeVcfPath = bamPath.Replace(".bam", ".genome.vcf.gz");
                    string rawGenomeVcfPath = bamPath.Replace(".bam", ".genome.raw.vcf.gz");
                    if (File.Exists(rawGenomeVcfPath)) File.Delete(rawGenomeVcfPath);
                    // Moving the concatenated file away frees the .genome.vcf.gz name for the
                    // annotated output.
                    File.Move(genomeVcfPath, rawGenomeVcfPath);
                    string rawVcfPath = bamPath.Replace(".bam", ".vcf");

                    // The three lists are filled together, so index i refers to the same sample in
                    // each.
                    rawVcfs.Add(rawGenomeVcfPath);
                    genomeVcfs.Add(genomeVcfPath);
                    finalVcfs.Add(rawVcfPath);
                    if (File.Exists(rawVcfPath)) //make sure any stale vcf file from a previous run is blown away
                        File.Delete(rawVcfPath);

                    // The BED path from the last matching sample is used for the whole genome.
                    minorAlleleBed = sampleCallSets[0].RefMinorAlleleBedPath;

                }

                // The workflow's annotation folder wins; otherwise the folder is derived from the
                // reference folder, and its IAS subfolder must exist for annotation to run.
                string annotationFolder = _workflow.WorkflowSettings.AnnotationFolder;
                if (string.IsNullOrEmpty(annotationFolder))
                {
                    annotationFolder = SequencingFiles.SequenceUtilities.GetAnnotationFolder(referenceFASTAFolder);
                }
                string annotationSourceFolder = null;
                if (!string.IsNullOrEmpty(annotationFolder))
                    annotationSourceFolder = Path.Combine(annotationFolder, "IAS");
                if (annotationSourceFolder == null || !Directory.Exists(annotationSourceFolder))
                {
                    // Without annotation nothing is renamed back here; the loop below restores the
                    // raw gVCF.
                    Log(string.Format("No annotation available for reference genome folder {0}", referenceFASTAFolder));
                }
                else
                {
                    var iasWrapper = new LocalIASWrapper(new ErrorHandler(OnError), new ErrorHandler(OnLog), null, Config);
                    iasWrapper.Genome = genomeInfo;
                    iasWrapper.RefMinorAlleleBedPath = minorAlleleBed;
                    iasWrapper.AnnotateVCFFiles(rawVcfs, genomeVcfs, finalVcfs, _info.LoggingFolder, _workflow.WorkflowSettings.VarCallerSettings.AnnotationSource, annotationSourceFolder, _workflow.WorkflowSettings.VarCallerSettings.IASDatabaseVersion, false);
                }

                // Any missing genome VCF is restored from the raw copy, and any missing variant
                // VCF is extracted from the genome VCF, so each sample ends with both files.
                for (int i = 0; i < genomeVcfs.Count; i++)
                {
                    if (!File.Exists(genomeVcfs[i]))
                        File.Move(rawVcfs[i], genomeVcfs[i]);

                    if (!File.Exists(finalVcfs[i]))
                        ExtractVcfFromGenomeVcf(genomeVcfs[i], finalVcfs[i]);
                }

            }
        }

        /// <summary>
        /// Annotates each sample's filtered .vcf in place: the file is renamed to .unannotated.vcf,
        /// which becomes temporary, and the chosen annotator writes the result back under the .vcf
        /// name. Samples with no .vcf and genomes with no such sample are skipped.
        /// </summary>
        private void AnnotateVCFFiles(List<List<Starling2VariantCallingSet>> perSampleCallSets)
        {
            // Returns at once when no annotator is configured, leaving the filtered .vcf files as
            // they are.
            if (_workflow.WorkflowSettings.VarCallerSettings.Annotation == SupportedVariantAnnotators.None) return;

            for (int genome = 0; genome < _info.GenomeInfo.Count; genome++)
            {
                string referenceFASTAFolder = null;
                var rawVcfs = new List<string>();
                var annotatedVcfs = new List<string>();
                GenomeMetadata genomeInfo = _info.GenomeInfo[genome];
                foreach (var sampleCallSets in perSampleCallSets)
                {
                    if (sampleCallSets[0].GenomeIndex != genome)
                        continue;

                    if (referenceFASTAFolder == null)
                        referenceFASTAFolder = Path.GetDirectoryName(sampleCallSets[0].ReferenceFASTAPath);

                    string bamPath = sampleCallSets[0].BamPath;

                    string genomeVcfPath = bamPath.Replace(".bam", ".unannotated.vcf");
                    string variantVcfPath = bamPath.Replace(".bam", ".vcf");
                    if (File.Exists(variantVcfPath))
                    {
                        if (File.Exists(genomeVcfPath))
                            File.Delete(genomeVcfPath);
                        File.Move(variantVcfPath, genomeVcfPath);

                        rawVcfs.Add(genomeVcfPath);
                        annotatedVcfs.Add(variantVcfPath);
                        _temporaryFiles.Add(genomeVcfPath);
                    }

                }

                if (rawVcfs.Count == 0)
                    continue;

                string annotationFolder = null;

                switch (_workflow.WorkflowSettings.VarCallerSettings.Annotation)
                {
                    // Annovar gets the workflow annotation folder when it is set and null
                    // otherwise.
                    case SupportedVariantAnnotators.Annovar:
                        if (!string.IsNullOrEmpty(_workflow.WorkflowSettings.AnnotationFolder))
                            annotationFolder = _workflow.WorkflowSettings.AnnotationFolder;
                        VariantAnnotator.AnnotateVCFFiles(rawVcfs, annotatedVcfs, referenceFASTAFolder, annotationFolder, _workflow.WorkflowSettings.VarCallerSettings.DbSNPVersion, genomeInfo, Error, Log);
                        break;
                    // annotationFolder is still null here, so the folder is always derived from
                    // the reference FASTA folder.
                    case SupportedVariantAnnotators.LocalIAS:
                        var iasWrapper = new LocalIASWrapper(Error, Log, null, Config);
                        if (annotationFolder == null)
                            annotationFolder = SequencingFiles.SequenceUtilities.GetAnnotationFolder(referenceFASTAFolder);
                        string annotationSourceFolder = Path.Combine(annotationFolder, "IAS");
                        iasWrapper.AnnotateVCFFiles(rawVcfs, annotatedVcfs, null, _info.LoggingFolder, _workflow.WorkflowSettings.VarCallerSettings.AnnotationSource, annotationSourceFolder, _workflow.WorkflowSettings.VarCallerSettings.IASDatabaseVersion, false);
                        break;
                    case SupportedVariantAnnotators.GeminiServerIAS:
                        // The Gemini server annotator takes its service address, token and
                        // time-outs from Config.
                        IASWrapper.AnnotateVCFFiles(rawVcfs, annotatedVcfs, _info.LoggingFolder, _workflow.WorkflowSettings.VarCallerSettings.AnnotationConfig, _workflow.WorkflowSettings.VarCallerSettings.AnnotationSource, Config.EldeNoServiceUri, Config.EldeNoServiceBaseSpaceToken, Config.EldeNoServiceChunkTimeOut, Config.EldeNoServiceTotalTimeOut, _workflow.WorkflowSettings.VarCallerSettings.IASDatabaseVersion, Error, Log, _workflow.WorkflowSettings.VarCallerSettings.AnnotateHGMD, _workflow.WorkflowSettings.VarCallerSettings.SkipAnnotationForVariantFilter, false);
                        break;
                    case SupportedVariantAnnotators.None:
                        VariantAnnotator.MoveRawToAnnotated(rawVcfs, annotatedVcfs);
                        break;
                    default:
                        // Any annotator value not handled above stops the run with an exception.
                        throw new Exception("Error: Unknown variant annotator - please update configuration to use a valid variant annotator (or None)");
                }

            }

        }

        /// <summary>
        /// Reads each sample's .raw.vcf made by ExtractVcfFromGenomeVcf and writes the final .vcf
        /// through VCFPostProcessor with the filters from GetPostProcessingFilters. In enrichment
        /// runs whose calls are not limited to manifest intervals, it can also drop variants
        /// outside the sample's targets.
        /// </summary>
        private void FilterVCFFiles(List<List<Starling2VariantCallingSet>> perSampleCallSets)
        {
            // Filter postprocessing for enrichment samples.
            List<string> manifestNamesForNonmanifestSettingsSamples = new List<string>();
            // E.g. a BAM named "X_S3.bam" gives the manifest of _samples[2], since sample numbers
            // in names start at 1.
            if (_useEnrichmentSettings)
            {
                // This list follows the order of perSampleCallSets (from the directory listing),
                // and each manifest is taken from the sample number in the BAM name.
                if (!_starlingEnrichmentWithManifest || _optimizeIntervals)
                {
                    //  This scenario happens for small variant check (which doesn't use manifests) or TruSeq Genome (which uses manifests but ignores the intervals).
                    //  In this scenario, intervals still need to be set somewhere so set them here after the merge step.
                    foreach (var sampleCallSets in perSampleCallSets)
                        manifestNamesForNonmanifestSettingsSamples.Add(Path.GetFileName(_samples[int.Parse(_bamRegex.Match(Path.GetFileName(sampleCallSets[0].BamPath)).Groups[2].Value) - 1].ManifestFileName));
                }
            }

            // The raw and final lists are filled in the order of perSampleCallSets, skipping
            // samples on other genomes.
            for (int genome = 0; genome < _info.GenomeInfo.Count; genome++)
            {
                var rawVcfs = new List<string>();
                var finalVcfs = new List<string>();
                GenomeMetadata genomeInfo = _info.GenomeInfo[genome];
                string referenceFASTAFolder = null;
                foreach (var sampleCallSets in perSampleCallSets)
                {
                    if (sampleCallSets[0].GenomeIndex != genome)
                        continue;

                    if (referenceFASTAFolder == null)
                        referenceFASTAFolder = Path.GetDirectoryName(sampleCallSets[0].ReferenceFASTAPath);

                    string bamPath = sampleCallSets[0].BamPath;

                    string rawVcfPath = bamPath.Replace(".bam", ".raw.vcf");
                    string variantVcfPath = bamPath.Replace(".bam", ".vcf");
                    rawVcfs.Add(rawVcfPath);
                    finalVcfs.Add(variantVcfPath);
                    // The .raw.vcf files become temporary once the filtered .vcf is written from
                    // them.
                    _temporaryFiles.Add(rawVcfPath);
                }

                if (rawVcfs.Count == 0)
                    continue;

                VariantCallingFilterSettings postProcessingFilters;
                postProcessingFilters = GetPostProcessingFilters(_workflow.WorkflowSettings.VarCallerSettings.Filters);

                if (_useEnrichmentSettings)
                {
                    if (!_starlingEnrichmentWithManifest || _optimizeIntervals)
                    {
                        // This is the small variant check workflow.
                        if (_workflow.ResequencingSettings.FilterOffTargetVariants)
                        {
                            // The Where keeps manifest names only for samples on this genome,
                            // using the same test as the loop above, so the name at index k
                            // matches rawVcfs[k].
                            VCFPostProcessor.PostProcessVCFFiles(rawVcfs, finalVcfs, genomeInfo, postProcessingFilters, _targetIntervalsByManifestAndChromosome, manifestNamesForNonmanifestSettingsSamples.Where((name, index) => perSampleCallSets[index][0].GenomeIndex == genome).ToList());
                            // Skips the unfiltered call below for this genome.
                            continue;
                        }
                    }
                }

                // Every other case filters variants without any target intervals.
                VCFPostProcessor.PostProcessVCFFiles(rawVcfs, finalVcfs, genomeInfo, postProcessingFilters, null, null);
            }

        }

        /// <summary>
        /// Returns a clone so the workflow's own filter settings keep the values BuildJobsForSample
        /// passes to starling2; only the three cutoffs already given to starling2 are zeroed.
        /// </summary>
        private VariantCallingFilterSettings GetPostProcessingFilters(VariantCallingFilterSettings originalFilters)
        {
            VariantCallingFilterSettings filters = originalFilters.Clone();
            filters.MinimumGQXCutoff = 0;
            filters.IndelRepeatFilterCutoff = 0;
            filters.StrandBiasFilterCutoff = 0;
            return filters;
        }

        /// <summary>
        /// Main entry. Keys of sampleToGenomeLookupTable are 0-based sample indexes and its values
        /// are 1-based genome numbers. For enrichment runs UseManifests must be called first. Steps
        /// run in a fixed order because each reads files that the one before it wrote.
        /// </summary>
        public void CallVariants(Dictionary<int, int> sampleToGenomeLookupTable)
        {
            // (*-1-*) create the table of variant calling sets
            List<List<Starling2VariantCallingSet>> perSampleCallSets = GetVariantCallingSets(sampleToGenomeLookupTable);

            foreach (var sampleCallSets in perSampleCallSets)
            {
                // Jobs from all samples go into one list and run together below, bounded by
                // _processorCoreCount.
                BuildJobsForSample(sampleCallSets);
            }

            var benchmark = new Benchmark();
            Utilities.DoWorkParallelThreads(Config, Log, Error, _starlingJobs, _processorCoreCount);
            OnLog(String.Format(">>>Total variant calling time: {0}", benchmark.GetElapsedTime()));

            if (PloidyFixer != null && perSampleCallSets.Count > 0)
            {
                bool parRegionsLoaded = false;
                // Samples with no calling sets are skipped; PAR regions are loaded once, from the
                // reference of the first sample that has sets.
                foreach (var callset in perSampleCallSets.Where(callset => callset.Count >= 1))
                {
                    if (!parRegionsLoaded)
                    {
                        PloidyFixer.LoadPARRegions(callset[0].ReferenceFASTAPath);
                        parRegionsLoaded = true;
                    }

                    // PloidyKnown is set only by a caller that gives the ploidy in advance; otherwise
                    // the ploidy is estimated again from each sample's own BAM.
                    if (!PloidyFixer.PloidyKnown)
                        PloidyFixer.EstimatePloidyFromBAM(callset[0].BamPath);

                    if (PloidyFixer.IsCorrectionNeeded())
                    {
                        // The filter header line goes into the first fragment only, since later
                        // fragments carry no header and concatenation keeps the first one.
                        PloidyFixer.AddFilterToHeader(callset[0].RawGenomeVcfPath);
                        foreach (var set in callset)
                        {
                            // Only fragments on chromosomes with a ploidy setting are rewritten.
                            if (PloidyFixer.ChromosomePloidySettings.ContainsKey(set.ReferenceName))
                            {
                                PloidyFixer.ProcessVCFFile(set.RawGenomeVcfPath);
                            }
                        }
                    }
                }
            }
            Console.WriteLine(">>> Ploidy fix (if applicable) complete.");

            Benchmark cat_timer = new Benchmark();
            // Samples are concatenated in parallel; each writes only its own .genome.vcf.gz.
            Parallel.ForEach(perSampleCallSets, sampleCallSets =>
            {
                ConcatenateGenomeVcfFiles(sampleCallSets);
            });
            OnLog(String.Format(">>>Total variant concatenation time: {0}", cat_timer.GetElapsedTime()));

            if (_workflow.WorkflowSettings.VarCallerSettings.Annotation == SupportedVariantAnnotators.LocalIAS)
            {
                Benchmark ann_timer = new Benchmark();
                PostProcessGVCFFiles(perSampleCallSets);
                OnLog(String.Format(">>>Total gvcf annotation/splitting time: {0}", ann_timer.GetElapsedTime()));
            }
            else
            {
                Benchmark ev_timer = new Benchmark();
                foreach (var sampleCallSets in perSampleCallSets)
                {
                    // Variant records go to .raw.vcf, which FilterVCFFiles turns into .vcf, which
                    // AnnotateVCFFiles then annotates in place, so these calls must stay in this
                    // order.
                    string genomeVcfPath = sampleCallSets[0].BamPath.Replace(".bam", ".genome.vcf.gz");
                    string variantVcfPath = sampleCallSets[0].BamPath.Replace(".bam", ".raw.vcf");
                    ExtractVcfFromGenomeVcf(genomeVcfPath, variantVcfPath);
                }
                OnLog(String.Format(">>>Total vcf extraction time: {0}", ev_timer.GetElapsedTime()));

                var filter_timer = new Benchmark();
                FilterVCFFiles(perSampleCallSets);
                OnLog(String.Format(">>>Total vcf filtering time: {0}", filter_timer.GetElapsedTime()));

                Benchmark ann_timer = new Benchmark();
                AnnotateVCFFiles(perSampleCallSets);
                OnLog(String.Format(">>>Total annotation time: {0}", ann_timer.GetElapsedTime()));

                Benchmark merge_timer = new Benchmark();
                // Annotated records are merged back into the genome VCF; when no annotator is set,
                // .genome.vcf.gz stays the concatenated starling2 output.
                if (_workflow.WorkflowSettings.VarCallerSettings.Annotation != SupportedVariantAnnotators.None)
                {
                    foreach (var sampleCallSets in perSampleCallSets)
                    {
                        string genomeVcfPath = sampleCallSets[0].BamPath.Replace(".bam", ".genome.vcf.gz");
                        string tempGenomeVcfPath = sampleCallSets[0].BamPath.Replace(".bam", ".unannotated.genome.vcf.gz");

                        // The concatenated gVCF is moved to .unannotated.genome.vcf.gz, which
                        // becomes temporary once the merged gVCF is written.
                        if (File.Exists(tempGenomeVcfPath))
                            File.Delete(tempGenomeVcfPath);

                        File.Move(genomeVcfPath, tempGenomeVcfPath);
                        string rawVariantVcfPath = sampleCallSets[0].BamPath.Replace(".bam", ".vcf");
                        OnLog(String.Format("Merging variants from {0} into {1}", rawVariantVcfPath, tempGenomeVcfPath));
                        MergeVariantsIntoGenomeVcf(tempGenomeVcfPath, rawVariantVcfPath, genomeVcfPath);
                        if (_workflow.WorkflowSettings.VarCallerSettings.Annotation == SupportedVariantAnnotators.GeminiServerIAS)
                            IASWrapper.UpdateChecksum(rawVariantVcfPath+".ant", genomeVcfPath, true);
                        _temporaryFiles.Add(tempGenomeVcfPath);
                    }
                    OnLog(String.Format(">>>Total variant merging and gzip time: {0}", merge_timer.GetElapsedTime()));
                }
            }

            // Tabix indexing of the genome VCFs runs only under Mono.
            if (Utilities.IsThisMono())
            {
                Benchmark tabix_timer = new Benchmark();
                IndexGenomeVcfFiles(perSampleCallSets);
                OnLog(String.Format(">>>Total gvcf indexing time: {0}", tabix_timer.GetElapsedTime()));
            }

            if (!Config.RetainTempFiles)
            {
                Benchmark clean_timer = new Benchmark();
                Utilities.SafeDelete(_temporaryFiles);
                Utilities.SafeDeleteFolder(_tempFolder);
                Utilities.SafeDeleteFolder(_starlingFolder);
                // The SV candidate folder is found from the first sample's BAM via MantaWrapper
                // and removed with the other temporary output.
                if (perSampleCallSets.Count > 0 && perSampleCallSets[0].Count > 0 && perSampleCallSets[0][0] != null)
                {
                    string srcBam = perSampleCallSets[0][0].BamPath;
                    string starlingCandidateIndelFolder = Path.GetDirectoryName(MantaWrapper.GetStarlingCandidateIndelsPath(srcBam));
                    Utilities.SafeDeleteFolder(starlingCandidateIndelFolder);
                }
                OnLog(String.Format(">>>Total temp file cleanup time: {0}", clean_timer.GetElapsedTime()));
            }
        }

        /// <summary>
        /// Walks the genome gVCF and the annotated variant VCF in step. Header lines are copied
        /// from the variant file only, while non-variant gVCF lines are copied through. Each
        /// variant gVCF line is replaced by the variant-file line at the same position. The variant
        /// file must hold one record per variant gVCF record, in the same order, or an exception is
        /// thrown; variant records left over after the gVCF ends are not written.
        /// </summary>
        private static void MergeVariantsIntoGenomeVcf(string inputGenomeVcf, string variantsVcf, string outputGenomeVcf)
        {
            using (var genomeStream = new GzipReader(inputGenomeVcf))
            using (var variantsStream = new StreamReader(variantsVcf))
            using (var outputGenomeVcfStream = new BgzipWriter(outputGenomeVcf))
            {
                var variants = new VcfMergeUtil.VcfState(new VcfMergeUtil.StreamLineReader(variantsStream));
                var genomeVcf = new VcfMergeUtil.VcfState(new VcfMergeUtil.GzipLineReader(genomeStream));

                //adding just the header for the variants vcf (because we know that that is necessarily a subset of the header lines of the genomeVcf)
                while ((variants.Pos == 0) && (variants.IsValid))
                {
                    outputGenomeVcfStream.WriteLine(variants.Line);
                    variants.NextPos();
                }

                //advancing the genomeVcf to the first non-header position
                while ((genomeVcf.Pos == 0) && (genomeVcf.IsValid))
                {
                    genomeVcf.NextPos();
                }

                // Non-variant blocks before the first variant are copied unchanged.
                while ((genomeVcf.IsValid) && (GatkWrapper.IsNonvariant(genomeVcf.Bits)))
                {
                    outputGenomeVcfStream.WriteLine(genomeVcf.Line);
                    genomeVcf.NextPos();
                }

                while (genomeVcf.IsValid)
                {
                    // Only positions are compared, so a filtered-out or extra variant record
                    // breaks the pairing and stops the merge.
                    if (!variants.IsValid || variants.Pos != genomeVcf.Pos)
                        throw new Exception(string.Format("ERROR: Expected variant in vcf file at position {0}", genomeVcf.Pos));
                    outputGenomeVcfStream.WriteLine(variants.Line);
                    genomeVcf.NextPos();
                    variants.NextPos();
                    while ((genomeVcf.IsValid) && (GatkWrapper.IsNonvariant(genomeVcf.Bits)))
                    {
                        outputGenomeVcfStream.WriteLine(genomeVcf.Line);
                        genomeVcf.NextPos();
                    }
                }

            }
        }

        /// <summary>
        /// Copies header lines and variant records from a bgzipped gVCF into a plain VCF, dropping
        /// empty lines and records that GatkWrapper.IsNonvariant flags; lines are written with "\n"
        /// endings on every platform.
        /// </summary>
        public static void ExtractVcfFromGenomeVcf(string genomeVcfPath, string variantVcfPath)
        {
            using (var reader = new GzipReader(genomeVcfPath))
            using (var writer = new StreamWriter(variantVcfPath))
            {
                writer.NewLine = "\n";
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                        break;
                    if (line.Length == 0)
                        continue;
                    if (line[0] == '#')
                    {
                        writer.WriteLine(line);
                        continue;
                    }

                    string[] bits = line.Split('\t');

                    if (!GatkWrapper.IsNonvariant(bits))
                        writer.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Builds one tabix job per sample's .genome.vcf.gz and runs them in parallel up to
        /// _processorCoreCount threads.
        /// </summary>
        private void IndexGenomeVcfFiles(List<List<Starling2VariantCallingSet>> perSampleCallSets)
        {
            var jobs = new List<UnitOfWork>();
            foreach (var sampleCallSet in perSampleCallSets)
            {
                string genomeVcfPath = sampleCallSet[0].BamPath.Replace(".bam", ".genome.vcf.gz");
                jobs.Add(GetTabixJob(genomeVcfPath));
            }
            Utilities.DoWorkParallelThreads(Config, Log, Error, jobs, _processorCoreCount);
        }

        /// <summary>
        /// "-f" overwrites an existing index and "-p vcf" selects the VCF preset; tabix writes the
        /// .tbi beside the input.
        /// </summary>
        private UnitOfWork GetTabixJob(string genomeVcfPath)
        {
            var job = new UnitOfWork
            {
                ExecutablePath = Path.Combine(Utilities.GetAssemblyFolder(typeof(Starling2Wrapper)), "tabix"),
                LoggingFolder = _logFolder,
                LoggingStub = Path.GetFileName(genomeVcfPath),
                CommandLine = string.Format(" -f -p vcf {0}", genomeVcfPath)
            };
            return job;
        }

        /// <summary>
        /// Joins the sample's fragments in set order (genome sequence order, then interval order)
        /// with BgzfCat into .genome.vcf.gz; only the first fragment carries a header.
        /// </summary>
        private void ConcatenateGenomeVcfFiles(List<Starling2VariantCallingSet> sampleCallSets)
        {
            string genomeVcfPath = sampleCallSets[0].BamPath.Replace(".bam", ".genome.vcf.gz");
            List<string> rawVcfFilePaths = new List<string>();
            foreach (var variantSet in sampleCallSets)
                rawVcfFilePaths.Add(variantSet.RawGenomeVcfPath);
            BgzipWriter.BgzfCat(rawVcfFilePaths, genomeVcfPath);
        }

        /// <summary>
        /// Returns a sorted copy with overlapping neighbours merged; the input list is left
        /// unchanged.
        /// </summary>
        private List<TargetInterval> GetNonOverlappingIntervals(List<TargetInterval> intervals)
        {
            var ret = new List<TargetInterval>();
            ret.AddRange(intervals);
            ret.Sort(); // might be some better way, but we can probably live with this for now

            // i stays put after a merge, so the widened interval is tested against the next one;
            // e.g. 100-200, 150-300, 250-350, 400-500 becomes 100-350, 400-500.
            int i = 0;
            while (i < ret.Count - 1)
            {
                if (ret[i].Overlaps(ret[i + 1]))
                {
                    TargetInterval t = ret[i];
                    // The interval is copied before Begin and End change, so TargetInterval
                    // objects shared with the manifest dictionaries are not altered.
                    ret[i] = new TargetInterval(t.ReferenceName, t.ReferenceIndex, t.Begin, t.End);
                    ret[i].End = Math.Max(t.End, ret[i + 1].End);
                    ret[i].Begin = Math.Min(t.Begin, ret[i + 1].Begin);
                    ret.RemoveAt(i + 1);
                }
                else
                {
                    i++;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns a filtered, tabix-indexed copy of the SV caller's candidate indel VCF for this
        /// BAM, or null when the source is missing or the filtering fails. A null return only means
        /// starling2 runs without these candidates. Both the copy and its index become temporary
        /// files.
        /// </summary>
        public string SeekIndelCandidatesForBam(string bamPath)
        {
            string srcVcfName = MantaWrapper.GetStarlingCandidateIndelsPath(bamPath);
            if (!File.Exists(srcVcfName))
            {
                // A missing file counts as an error only when SV detection was enabled for the
                // run.
                if (_workflow.ResequencingSettings != null && _workflow.ResequencingSettings.SVDetection != SupportedSVCallers.None)
                {
                    // show error if SV detection was enabled
                    // don't show it otherwise (e.g. if SV detection was not enabled)
                    OnError(string.Format("Error: missing candidate indels file from SV caller: {0}. Starling may not detect large indels up to 50 bp. If you have resumed the analysis from a checkpoint, try starting from the SV Detection step to regenerate the candidate indels.", srcVcfName));
                }
                return null;
            }

            string workFolder = Path.GetDirectoryName(bamPath);
            string shortName = Path.GetFileNameWithoutExtension(bamPath);
            string destVcfName = Path.Combine(workFolder, string.Format("{0}.SV.FilteredIndelCandidates.vcf.gz", shortName));

            try
            {
                using (var dest = new BgzipWriter(destVcfName, GzipCompressionLevel.Fastest))
                {
                    _temporaryFiles.Add(destVcfName);
                    using (var reader = new GzipReader(srcVcfName))
                    {
                        while (true)
                        {
                            string line = reader.ReadLine();
                            if (line == null)
                                break;
                            // Empty lines and header lines pass through unchanged.
                            if (line.Length == 0 || line[0] == '#')
                            {
                                dest.WriteLine(line);
                                continue;
                            }

                            string[] bits = line.Split('\t');
                            // Records with fewer than 8 columns are dropped; column 8 is the VCF
                            // INFO field, split into key=value pairs below.
                            if (bits.Length < 8) continue;
                            string[] kvps = bits[7].Split(';');

                            string upstreamBase = null;
                            string downstreamBase = null;
                            string svType = null;
                            int? svLength = null;

                            foreach (string kvp in kvps)
                            {
                                if (kvp.StartsWith("SVLEN="))
                                {
                                    // A non-numeric SVLEN throws and lands in the catch below, so
                                    // the whole candidate file is given up.
                                    svLength = int.Parse(kvp.Split('=')[1]);
                                }
                                if (kvp.StartsWith("SVTYPE="))
                                {
                                    svType = kvp.Split('=')[1];
                                    if (svType != "INS" && svType != "DEL")
                                    {
                                        continue;
                                    }
                                }
                                if (kvp.StartsWith("UPSTREAM="))
                                {
                                    upstreamBase = kvp.Split('=')[1];
                                }
                                if (kvp.StartsWith("DOWNSTREAM="))
                                {
                                    downstreamBase = kvp.Split('=')[1];
                                }
                            }

                            // E.g. a DEL with SVLEN=-60 or an INS with SVLEN=51 is dropped,
                            // SVLEN=30 is kept, and a record without SVTYPE is kept whatever its
                            // length.
                            if (svType != null && svLength != null && (svLength > 50 || svLength < -50))
                            {
                                continue; // too long
                            }

                            // Insertions whose flanking bases are "." are dropped.
                            if (svType == "INS" && (upstreamBase == "." || downstreamBase == "."))
                            {
                                continue; // can't determine insertion sequence if bases are unknown
                            }

                            dest.WriteLine(line);
                        }
                    }
                }

                string outDestIndex = destVcfName + ".tbi";

                var tabix = new UnitOfWork
                {
                    ExecutablePath = System.IO.Path.Combine(Utilities.GetAssemblyFolder(typeof(Starling2Wrapper)), "tabix"),
                    LoggingFolder = _logFolder,
                    LoggingStub = System.IO.Path.GetFileName(destVcfName),
                    CommandLine = string.Format(" -f -p vcf {0}", destVcfName)
                };

                var allWork = new List<UnitOfWork> { tabix };
                // The single tabix job runs on one thread and finishes before the path is
                // returned.
                Utilities.DoWorkParallelThreads(Config, Log, Error, allWork, 1);

                _temporaryFiles.Add(outDestIndex);
            }
            catch (Exception ex)
            {
                OnError(string.Format("Error preparing candidate indels from SV calls.  Details: {0}", ex.ToString()));
                destVcfName = null;
            }

            return destVcfName; // could be null, if an error was encountered
        }

        /// <summary>
        /// In manifest mode, returns the calling intervals stored by UseManifests for the sample's
        /// manifest file name and throws when that name was never loaded. Otherwise it builds
        /// ChromosomeBlockSize windows for every sequence in the genome.
        /// </summary>
        private Dictionary<string, List<TargetInterval>> GetVariantCallingIntervalsByChromosome(int sampleIndex, GenomeMetadata genomeMetadata)
        {
            Dictionary<string, List<TargetInterval>> files = null;
            if (_starlingEnrichmentWithManifest)
            {
                // if we are using Starling2 in enrichment setting, set the intervals according to current manifest
                string manifestName = Path.GetFileName(_samples[sampleIndex].ManifestFileName);
                if (!_callingTargetIntervalsByManifestAndChromosome.TryGetValue(manifestName, out files))
                {
                    throw new ApplicationException(string.Format("ERROR: Unable to find the intervals associated with the current manifest ({0})", manifestName));
                }
            }
            else
            {
                files = new Dictionary<string, List<TargetInterval>>();
                for (int i = 0; i < genomeMetadata.Sequences.Count; i++)
                {
                    GenomeMetadata.SequenceMetadata currentReference = genomeMetadata.Sequences[i];

                    List<TargetInterval> intervals = new List<TargetInterval>();
                    // j steps 1, 25000001, 50000001 and so on; the last window is cut at the
                    // sequence length.
                    for (int j = 1; j <= currentReference.Length; j += ChromosomeBlockSize)
                    {
                        int windowEnd = Math.Min(j + ChromosomeBlockSize - 1, (int)currentReference.Length);
                        TargetInterval interval = new TargetInterval(currentReference.Name, i, j, windowEnd);
                        intervals.Add(interval);
                    }

                    files[currentReference.Name] = intervals;
                }
            }
            return files;
        }

        /// <summary>
        /// Builds the calling sets for one BAM: one per non-overlapping interval per sequence. Each
        /// set carries the BAM path, range, FASTA path, genome size, 0-based genome index,
        /// candidate indels, minor-allele BED and, in whole-genome mode, a depth file. sampleNumber
        /// comes from the file name and starts at 1.
        /// </summary>
        private List<Starling2VariantCallingSet> GetVariantCallingSetsForBam(string filePath, int sampleNumber, Dictionary<int, int> sampleToGenomeLookupTable)
        {
            // (*-1-*) prepare indel candidates
            int sampleIndex = sampleNumber - 1;
            string shortName = Path.GetFileName(filePath);

            string candidateIndelPath = SeekIndelCandidatesForBam(filePath);

            int genomeIndex;
            if (!sampleToGenomeLookupTable.TryGetValue(sampleIndex, out genomeIndex))
            {
                throw new ApplicationException(string.Format("ERROR: Unable to find the sample index ({0}) in the sample-to-genome lookup table.", sampleNumber));
            }
            // Lookup values start at 1, while GenomeInfo and GenomeIndex start at 0.
            int zeroBasedGenomeIndex = genomeIndex - 1;
            var genomeMetadata = _info.GenomeInfo[zeroBasedGenomeIndex];
            long genomeSize;
            // A KnownBases of 0 falls back to the full genome length, with a warning.
            if (genomeMetadata.KnownBases == 0)
            {
                Log("Warning: GenomeSize.xml did not contain 'knownBases' attribute. Using genome length instead.");
                genomeSize = genomeMetadata.Length;
            }
            else
                genomeSize = genomeMetadata.KnownBases;

            var intervalsByReference = GetVariantCallingIntervalsByChromosome(sampleIndex, genomeMetadata);

            var depthFilesByReferencePath = new Dictionary<string, string>();

            var variantCallingSetsForFile = new List<Starling2VariantCallingSet>();
            foreach (GenomeMetadata.SequenceMetadata referenceFile in genomeMetadata.Sequences)
            {
                List<TargetInterval> intervals;
                // Sequences without an entry get no sets; a manifest entry with an empty list
                // gives none either.
                if (!intervalsByReference.TryGetValue(referenceFile.Name, out intervals))
                    continue;

                intervals = GetNonOverlappingIntervals(intervals);

                string chrToSplit = SequencingFiles.FileCommon.GetChromosomeFilenameFriendlyName(referenceFile.Name);

                // The annotation folder is worked out per sequence from its own FASTA folder
                // unless the workflow sets one.
                string rootAnnotationFolder = _workflow.WorkflowSettings.AnnotationFolder;
                if (string.IsNullOrEmpty(rootAnnotationFolder))
                {
                    rootAnnotationFolder = SequencingFiles.SequenceUtilities.GetAnnotationFolder(Path.GetDirectoryName(referenceFile.FastaPath));
                }
                string refMinorAlleleBedPath = null;
                if (!string.IsNullOrEmpty(rootAnnotationFolder))
                {
                    string minorAlleleBed = Path.Combine(rootAnnotationFolder, "RefMinorAllele.bed");
                    if (File.Exists(minorAlleleBed))
                        refMinorAlleleBedPath = minorAlleleBed;
                }

                for (int i = 0; i < intervals.Count; i++)
                {
                    TargetInterval interval = intervals[i];
                    var set = new Starling2VariantCallingSet
                    {
                        BamPath = filePath,
                        ReferenceName = interval.ReferenceName,
                        ReferenceStart = interval.Begin,
                        ReferenceEnd = interval.End,
                        ReferenceFASTAPath = referenceFile.FastaPath,
                        GenomeSize = genomeSize,
                        GenomeIndex = zeroBasedGenomeIndex,
                        IndelCandidatesPath = candidateIndelPath,
                        RefMinorAlleleBedPath = refMinorAlleleBedPath,
                    };

                    if (!_useEnrichmentSettings)
                    {
                        string depthPath;
                        // Each FASTA path gets one depth file per BAM, computed with samtools the
                        // first time it is needed and reused for later intervals.
                        if (!depthFilesByReferencePath.TryGetValue(set.ReferenceFASTAPath, out depthPath))
                        {
                            depthPath = set.BamPath + ".depth";
                            GatkWrapper.GetChromosomeDepthFile(set.ReferenceFASTAPath, filePath, _samtoolsExecutable, depthPath, Config.RetainTempFiles);
                            depthFilesByReferencePath.Add(set.ReferenceFASTAPath, depthPath);
                            _temporaryFiles.Add(depthPath);
                        }
                        set.ChromosomeDepthPath = depthFilesByReferencePath[set.ReferenceFASTAPath];
                    }

                    // E.g. "Tumor_S1.bam", sequence "chr2" and interval 3 give
                    // "Tumor_S1_chr2.3.raw.genome.vcf.gz" in the Starling2 folder.
                    set.RawGenomeVcfPath = Path.Combine(_starlingFolder, shortName).Replace(".bam", String.Format("_{0}.{1}.raw.genome.vcf.gz", chrToSplit, i));
                    variantCallingSetsForFile.Add(set);
                }
            }
            return variantCallingSetsForFile;
        }

        /// <summary>
        /// Returns one list of calling sets per matching BAM, in the order Directory.GetFiles lists
        /// them; FilterVCFFiles relies on that order being kept within one run.
        /// </summary>
        private List<List<Starling2VariantCallingSet>> GetVariantCallingSets(Dictionary<int, int> sampleToGenomeLookupTable)
        {
            var ret = new List<List<Starling2VariantCallingSet>>();
            foreach (string filePath in Directory.GetFiles(_bamFolder))
            {
                string fileName = Path.GetFileName(filePath);
                Match match = _bamRegex.Match(fileName);
                if (match.Success)
                {
                    int sampleNumber = 0;
                    try
                    {
                        // Group 2 holds only digits, so this parse fails only for numbers beyond
                        // int range.
                        sampleNumber = int.Parse(match.Groups[2].Value);
                    }
                    catch
                    {
                        throw new ApplicationException(string.Format("ERROR: Unable to convert the sample index to a number ({0})", match.Groups[2].Value));
                    }

                    var variantCallingSetsForFile = GetVariantCallingSetsForBam(filePath, sampleNumber, sampleToGenomeLookupTable);
                    ret.Add(variantCallingSetsForFile);
                }
            }
            return ret;
        }

        /// <summary>
        /// Turns on enrichment settings and, for each manifest, stores the sorted and merged target
        /// intervals per chromosome. Calling intervals are either the same intervals or, when
        /// optimizing, those intervals merged across small gaps. Must run before CallVariants.
        /// </summary>
        public void UseManifests(IntervalSet[] intervalSetsPerManifest, bool starlingEnrichmentWithManifest = true, bool optimizeIntervals = false)
        {
            _useEnrichmentSettings = true;
            int numIntervalSets = intervalSetsPerManifest.Length;
            _starlingEnrichmentWithManifest = starlingEnrichmentWithManifest;
            _optimizeIntervals = optimizeIntervals;

            if (!_starlingEnrichmentWithManifest)
                _optimizeIntervals = false;     //  If we're not using the manifests, these intervals are inappropriate.

            for (int i = 0; i < numIntervalSets; i++)
            {
                // Without a matching sample, genome 0 is used; with several, the last matching
                // sample decides.
                int genome = 0;
                foreach (Sample sample in _samples)
                {
                    if (Path.GetFileName(sample.ManifestFileName) == intervalSetsPerManifest[i].ManifestName)
                        genome = (sample.GenomeNumber - 1);
                }
                IntervalSet intervalSet = intervalSetsPerManifest[i];
                ConcurrentDictionary<string, List<TargetInterval>> refIntervals = new ConcurrentDictionary<string, List<TargetInterval>>();
                // Every sequence of the genome gets a list, empty if it has no targets; names not
                // in the genome get a list when their first interval arrives.
                foreach (GenomeMetadata.SequenceMetadata sequenceMetadata in _info.GenomeInfo[genome].Sequences)
                    refIntervals[sequenceMetadata.Name] = new List<TargetInterval>();

                foreach (TargetInterval interval in intervalSet.TargetIntervals)
                {
                    List<TargetInterval> sorted;
                    if (!refIntervals.TryGetValue(interval.ReferenceName, out sorted))
                    {
                        sorted = new List<TargetInterval>();
                        sorted.Add(interval);
                        refIntervals[interval.ReferenceName] = sorted;
                    }
                    else
                    {
                        sorted.Add(interval);
                    }
                }

                // Each list is sorted by exactly one thread, so the lists need no locking.
                Parallel.ForEach(refIntervals, kvp =>
                {
                    //  Sorted required for merging step.
                    kvp.Value.Sort();
                });

                ConcurrentDictionary<string, LinkedList<TargetInterval>> refIntervalsOptimized = new ConcurrentDictionary<string, LinkedList<TargetInterval>>();
                // E.g. sorted 10-50, 40-80, 100-120 merge to 10-80, 100-120; which intervals count
                // as overlapping is decided by TargetInterval.Overlaps.
                Parallel.ForEach(refIntervals.Keys, key =>
                {
                    //  Merge overlapping and adjacent intervals.
                    LinkedList<TargetInterval> merged = new LinkedList<TargetInterval>();
                    List<TargetInterval> sorted = refIntervals[key];

                    TargetInterval lastInterval = null;
                    if (sorted.Count > 0)
                        lastInterval = sorted[0];

                    for (int j = 1; j < sorted.Count; j++)
                    {
                        if (sorted[j].Overlaps(lastInterval))
                        {
                            lastInterval = new TargetInterval(lastInterval.ReferenceName, lastInterval.ReferenceIndex,
                                lastInterval.Begin, Math.Max(lastInterval.End, sorted[j].End));
                        }
                        else
                        {
                            merged.AddLast(lastInterval);
                            lastInterval = sorted[j];
                        }
                    }

                    if (lastInterval != null)
                        merged.AddLast(lastInterval);
                    refIntervalsOptimized[key] = merged;
                    // Writing refIntervals during the loop over its keys is allowed because it is
                    // a ConcurrentDictionary.
                    refIntervals[key] = merged.ToList();
                });

                int total = 0;
                long totalTargeted = 0;
                long totalExtension = 0;
                foreach (KeyValuePair<string, List<TargetInterval>> kvp in refIntervals)
                {
                    total += kvp.Value.Count;
                    foreach (TargetInterval interval in kvp.Value)
                    {
                        // Lengths are inclusive, so 10-80 counts 71 bases.
                        totalTargeted += interval.End - interval.Begin + 1;
                    }
                }
                // The dictionary is copied, but its interval lists are the same objects as in
                // refIntervals.
                _targetIntervalsByManifestAndChromosome[intervalSet.ManifestName] = new Dictionary<string, List<TargetInterval>>(refIntervals);

                int minSpacingForSelectedWindows = 0;

                if (_optimizeIntervals)
                {
                    //  The optimized intervals are used for starling2 settings and variant set postprocessing.
                    //  This step creates the new intervals from the targeted regions.
                    //  1.  Create new intervals as singleton intervals at the previous ends and starts of intervals.
                    //      This information is used to filter intervals consisting mostly of off-target bases.
                    List<LinkedListNode<TargetInterval>> addedIntervals = new List<LinkedListNode<TargetInterval>>();
                    foreach (KeyValuePair<string, List<TargetInterval>> kvp in refIntervals)
                    {
                        LinkedList<TargetInterval> intervals = new LinkedList<TargetInterval>(kvp.Value);

                        // The loop steps onto the inserted placeholder, then the for-step moves to
                        // the next real interval, so placeholders and real intervals alternate.
                        for (LinkedListNode<TargetInterval> node = intervals.First; node != null; node = node.Next)
                        {
                            if (node.Next != null)
                            {
                                // The placeholder has a null name, index -1, End -1 and the gap
                                // length as Begin; e.g. between 100-200 and 501-600 the gap is 501
                                // - 200 - 1 = 300.
                                intervals.AddAfter(node, new TargetInterval(null, -1, node.Next.Value.Begin - node.Value.End - 1, -1));
                                addedIntervals.Add(node.Next);
                                node = node.Next;
                            }
                        }

                        refIntervalsOptimized[kvp.Key] = intervals;
                    }

                    //  This step optimizes spacing by merging intervals.
                    //  The inputs are adjusted interval regions, where each is separated by a singleton region consisting
                    //      of off-target bases.  The process proceeds by selecting the interval bordering the shortest off-
                    //      target window and merging the pair of target regions, repeating until the spacing between adjacent
                    //      intervals is greater than some min distance threshold (250kbp).
                    //      This will also merge adjacent regions.
                    addedIntervals.Sort(delegate(LinkedListNode<TargetInterval> x, LinkedListNode<TargetInterval> y) { return x.Value.Begin.CompareTo(y.Value.Begin); });
                    foreach (LinkedListNode<TargetInterval> interval in addedIntervals)
                    {
                        int gapLength = interval.Value.Begin;
                        LinkedListNode<TargetInterval> prevInterval = interval.Previous;
                        LinkedListNode<TargetInterval> nextInterval = interval.Next;
                        // Once all three tests fail the loop can stop, since later gaps are no
                        // shorter, total only falls and extension only grows. E.g. 1,000,000
                        // targeted bases with gaps 300,000 and 800,000: the first merges on the
                        // ratio (0 < 1.0) and the second on the ratio too (0.3 < 1.0).
                        if (gapLength < _minIntervalSpacing || total > _maxIntervalsPerManifest || (double)totalExtension / totalTargeted < _maxOffTargetBasesRatio)
                        {
                            if (prevInterval.List != nextInterval.List)
                                throw new ApplicationException("Intervals are not in the same LinkedList. There is a bug in the merging code!");
                            totalExtension += gapLength;

                            //  The non-singleton interval supplies the chromosome name.
                            prevInterval.Value = new TargetInterval(prevInterval.Value.ReferenceName, prevInterval.Value.ReferenceIndex, prevInterval.Value.Begin, nextInterval.Value.End);
                            // Removing the right interval and the placeholder leaves the next
                            // placeholder, if any, right after prevInterval, so placeholders
                            // always sit between real intervals.
                            prevInterval.List.Remove(nextInterval);
                            prevInterval.List.Remove(interval);
                            total--;
                        }
                        else
                        {
                            // Stays 0 if every gap was merged; it is used only in the log line
                            // below.
                            minSpacingForSelectedWindows = gapLength;
                            break;
                        }
                    }

                    //  Remove the artifactual end regions as well as any other intervals left in the interval sets.
                    ConcurrentDictionary<string, List<TargetInterval>> tempIntervalsByChromosome = new ConcurrentDictionary<string, List<TargetInterval>>();
                    // Placeholders are the only entries with End -1, so this keeps exactly the
                    // real intervals.
                    Parallel.ForEach(refIntervalsOptimized, kvp =>
                    {
                        List<TargetInterval> optimizedIntervals = new List<TargetInterval>(kvp.Value.Count);
                        foreach (TargetInterval interval in kvp.Value)
                        {
                            //  Artifacts from singleton regions.
                            if (interval.End != -1)
                                optimizedIntervals.Add(interval);
                        }
                        tempIntervalsByChromosome[kvp.Key] = optimizedIntervals;
                    });
                    _callingTargetIntervalsByManifestAndChromosome[intervalSet.ManifestName] = new Dictionary<string, List<TargetInterval>>(tempIntervalsByChromosome);
                }
                else
                {
                    // Without optimizing, calling and target intervals are the same dictionary
                    // object.
                    _callingTargetIntervalsByManifestAndChromosome[intervalSet.ManifestName] = _targetIntervalsByManifestAndChromosome[intervalSet.ManifestName];
                }

                if (starlingEnrichmentWithManifest && _optimizeIntervals)
                {
                    // E.g. 1,000,000 targeted and 1,100,000 added bases give about 47.62% on
                    // target; with nothing targeted the ratio is taken as 1.
                    double intervalBaseRatio = totalTargeted == 0 ? 1 : (double)totalTargeted / (totalTargeted + totalExtension);
                    string intervalBasesStr = intervalBaseRatio.ToString("P");
                    Log(String.Format("Starling2 manifest {0} with {1} targeted regions: {2} calling intervals ({3} of called bases will be on target). Minimum interval spacing {4}",
                        intervalSetsPerManifest[i].ManifestName, intervalSet.TargetIntervals.Count, total, intervalBasesStr,
                        minSpacingForSelectedWindows));
                }
            }
        }
    }
}
