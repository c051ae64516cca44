/*
 * Runs germline variant calling over the aligned BAM files in the alignment folder by building
 * command lines for an external Java genotyper and post-processing its VCF output. The constructor
 * locates the tools and reads per-genome recalibration resources. UseManifests, when called before
 * CallVariants, writes merged interval files and switches calling to manifest mode. CallVariants
 * then groups BAMs into calling sets, queues and runs whole or 50 Mb segmented jobs, optionally
 * rewrites segments for ploidy, concatenates, recalibrates, splits per sample, filters and
 * annotates, and merges variants back into genome VCFs. Paths gathered in _temporaryFiles across
 * all these steps are deleted at the end unless temp files are retained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using Isis.Shared;
using SequencingFiles;
using System.Diagnostics;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Holds per-run state: _gatkJobs and _temporaryFiles only grow, and nothing in this class
    /// clears them, so each instance is meant to drive a single CallVariants pass over one sample
    /// sheet.
    /// </summary>
    public class GatkWrapper : ToolWrapper
    {
        /// <summary>
        /// Maximum distance (in bases) between two target intervals to be considered a single target region
        /// </summary>
        private const int CloseRegionDistance = 0;
        /// <summary>
        /// Any of the digits 1 to 9 in a GT value marks a non-reference allele. For example "0/1"
        /// or "1|1" contain one and count as variant, while "0/0", "./." and "0|0" contain none and
        /// count as non-variant.
        /// </summary>
        private static readonly char[] GenotypeVariantChar = new char[] {'1','2','3','4','5','6','7','8','9'};

        //******************************************************************************
        // Member Variables
        //******************************************************************************

        private readonly Regex _bamRegex;
        /// <summary>
        /// Set only on Mono when genome VCF output is on; ConcatenateSegmentedGenomeVCFFiles uses
        /// it only in that same Mono branch, so it is never read while null.
        /// </summary>
        private readonly string _bgzfCatExecutable;
        private readonly string _bgzip9Executable;
        private readonly string _gatkJarPath;
        /// <summary>
        /// Path of the block compressor that reads genotyper output from a pipe in segmented genome
        /// VCF jobs; null when genome VCF output is off.
        /// </summary>
        private readonly string _gvcfBlockExecutable;
        /// <summary>
        /// Genotyper jobs queued by BuildJobQueues or BuildJobQueuesSegmented and run together by
        /// one DoWorkParallelThreads call in CallVariants.
        /// </summary>
        private readonly List<UnitOfWork> _gatkJobs;
        /// <summary>
        /// Interval files written by UseManifests. A non-empty list switches GetVariantCallingSets
        /// to group BAMs by manifest and stops CallVariants from choosing segmented calling on core
        /// count alone.
        /// </summary>
        private readonly List<string> _intervalPathsPerManifest;
        private readonly string _javaExecutable;
        private readonly string _logFolder;
        /// <summary>
        /// Physical core count, capped by MaximumThreadCount when that setting is positive; it
        /// sizes the worker pool and the samples per genotyper run.
        /// </summary>
        private readonly int _numProcessorCores;
        private readonly int _numSamples;
        private readonly string _outputFolder;
        /// <summary>
        /// Maps each sample ID to its per-sample raw VCF path; filled in GetVariantCallingSets and
        /// handed to the splitter so each sample's calls land in its own file.
        /// </summary>
        private readonly Dictionary<string, string> _sampleIdToSampleVcfPath;
        /// <summary>
        /// Zero-based genome index for each sample sheet row, derived from the sheet's one-based
        /// GenomeNumber.
        /// </summary>
        private readonly int[] _sampleIndexToGenomeIndex;
        /// <summary>
        /// Zero-based manifest index per sample sheet row; only UseManifests fills it, so without
        /// manifests every entry stays 0 and is not read.
        /// </summary>
        private readonly int[] _sampleIndexToManifestIndex;
        private readonly string _samtoolsExecutable;
        private readonly SampleSheet _sheet;
        /// <summary>
        /// Non-null only on Mono with genome VCF output; when null the merged genome VCF files are
        /// written without a tabix index.
        /// </summary>
        private readonly string _tabixExecutable;
        /// <summary>
        /// Paths to delete at the end of CallVariants unless RetainTempFiles is set; entries that
        /// were never created are queued too.
        /// </summary>
        private readonly List<string> _temporaryFiles;
        private readonly SecondaryAnalysisWorkflow.VariantCallerSettings _variantCallingSettings;
        private readonly SecondaryAnalysisWorkflow.GeneralWorkflowSettings _workflowSettings;
        private AnalysisInfo _info;
        private int[] _manifestIndexToGenomeIndex;
        /// <summary>
        /// Indexed by zero-based genome index. A null or empty entry means that genome skips VQSR
        /// and keeps its filters when variants are pulled from the genome VCF.
        /// </summary>
        public List<VariantRecalibrationResource>[] RecalibrationResources;
        /// <summary>
        /// Set by UseManifests and read by GenerateSegmentIntervalsFile, which indexes it by a
        /// set's ManifestIndex; it is null until UseManifests runs.
        /// </summary>
        private IntervalSet[] IntervalSetsPerManifest;

        //******************************************************************************
        // Public Properties
        //******************************************************************************

        public bool UseIndexedAnnotationMode { get; set; }
        /// <summary>
        /// When true every BAM gets its own calling set and genotyper run instead of being grouped
        /// with up to eight others.
        /// </summary>
        public bool CallSamplesIndividually { get; set; }
        /// <summary>
        /// When non-null and calling is segmented, each segment VCF is checked and rewritten for
        /// ploidy before segments are concatenated.
        /// </summary>
        public PloidyCorrector PloidyFixer;
        /// <summary>
        /// When false CallVariants skips RecalibrateVariantCalls entirely, even for genomes with
        /// recalibration resources.
        /// </summary>
        public bool EnableVariantRecalibration = true;
        //******************************************************************************
        // Constructors and Destructors
        //******************************************************************************

        public GatkWrapper(AnalysisInfo info, IsisConfiguration config, SecondaryAnalysisWorkflow workflow,
            SampleSheet sheet, ErrorHandler log, ErrorHandler error)
            : base(error, log, null, config)
        {
            _info = info;
            _sheet = sheet;
            _workflowSettings = workflow.WorkflowSettings;
            _variantCallingSettings = _workflowSettings.VarCallerSettings;
            _logFolder = info.LoggingFolder;
            _outputFolder = info.AlignmentFolder;
            _temporaryFiles = new List<string>();
            _intervalPathsPerManifest = new List<string>();

            // The log folder must exist before any job writes its logging stub into it.
            if (!Directory.Exists(_logFolder))
                Directory.CreateDirectory(_logFolder);

            // All helper tools are looked up in the folder holding this assembly, not on the PATH.
            string assemblyFolder = Utilities.GetAssemblyFolder(typeof (GatkWrapper));
            //
            // Jar is packed with the IAP
            //
            _javaExecutable = Utilities.GetJavaExecutable();
            _gatkJarPath = Path.Combine(assemblyFolder, "GATK", "GenomeAnalysisTK.jar");
            // CheckFile throws FileNotFoundException here, so a missing tool stops construction
            // rather than failing after variant calling has started.
            CheckFile(_gatkJarPath, "GATK jar");
            // The block compressor, samtools and bgzip9 are required only for genome VCF output;
            // without it these paths stay null.
            if (_variantCallingSettings.OutputGenomeVcf)
            {
                _gvcfBlockExecutable = Path.Combine(assemblyFolder, "gatk_to_gvcf");
                // Windows builds of the native tools carry an .exe suffix that the Mono build does
                // not.
                if (!Utilities.IsThisMono()) _gvcfBlockExecutable += ".exe";
                CheckFile(_gvcfBlockExecutable, "gVCF block compressor");

                _samtoolsExecutable = Path.Combine(assemblyFolder, "samtools");
                if (!Utilities.IsThisMono()) _samtoolsExecutable += ".exe";
                CheckFile(_samtoolsExecutable, "samtools executable");

                _bgzip9Executable = Path.Combine(assemblyFolder, "bgzip9");
                if (!Utilities.IsThisMono()) _bgzip9Executable += ".exe";
                CheckFile(_bgzip9Executable, "bgzip9 executable");

                // tabix and bgzf_cat are only required on Mono; elsewhere segment concatenation
                // runs in-process through BgzipWriter.BgzfCat and no tabix index is written.
                if (Utilities.IsThisMono())
                {
                    _tabixExecutable = Path.Combine(assemblyFolder, "tabix");
                    CheckFile(_tabixExecutable, "tabix executable");

                    _bgzfCatExecutable = Path.Combine(assemblyFolder, "bgzf_cat");
                    CheckFile(_bgzfCatExecutable, "bgzf_cat executable");
                }
            }
            // Matches names such as "Name_S3.bam": group 1 is the part before the only underscore
            // and group 2 is the one-based sample number, here 3. The match ignores case, and
            // names with a second underscore do not match.
            _bamRegex =
                new Regex(@"^([^_]+)_S(\d+).bam$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            _gatkJobs = new List<UnitOfWork>();

            // Both sample index arrays are sized to the sample sheet, so a BAM sample number above
            // the sheet's sample count later indexes past their end.
            _numSamples = sheet.Samples.Count;
            _sampleIndexToGenomeIndex = new int[_numSamples];
            _sampleIndexToManifestIndex = new int[_numSamples];
            _sampleIdToSampleVcfPath = new Dictionary<string, string>();

            //
            // Collect reference indices for each sample in the sample sheet and
            // all possible valid reference genomes
            //
            int maximumGenomeIndex = 0;
            // GenomeNumber is one-based, so the maximum also counts the reference slots needed.
            // For genome numbers 1 and 3 the maximum is 3, giving slots 0 to 2.
            for (int i = 0; i < _numSamples; i++)
            {
                SampleSheet.Sample s = sheet.Samples[i];
                _sampleIndexToGenomeIndex[i] = s.GenomeNumber-1;
                maximumGenomeIndex = Math.Max(maximumGenomeIndex, s.GenomeNumber);
            }
            //
            // Collect a map of the valid references
            //
            string [] references = new string[maximumGenomeIndex];
            // Each slot holds the FASTA path of the last sample using that genome; a genome number
            // that no sample uses leaves its slot null.
            for (int i = 0; i < _numSamples; i++)
            {
                SampleSheet.Sample s = sheet.Samples[i];
                references[s.GenomeNumber-1] = s.WholeGenomeFastaPath;
            }

            // Example: 16 physical cores with MaximumThreadCount 8 gives 8, while a
            // MaximumThreadCount of 0 or below leaves all 16.
            _numProcessorCores = MachineInfo.GetPhysicalProcessorCoreCount();
            if (_workflowSettings.MaximumThreadCount > 0)
            {
                _numProcessorCores = Math.Min(_numProcessorCores, _workflowSettings.MaximumThreadCount);
            }
            // Recalibration resources are loaded once per distinct reference genome index gathered
            // above.
            ParseVariantRecalibrationResources(maximumGenomeIndex, references);
        }

        /// <summary>
        /// Throws FileNotFoundException naming the label and path when the file is absent;
        /// otherwise does nothing.
        /// </summary>
        private static void CheckFile(string file, string label)
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(string.Format("ERROR: Could not find {0} file: '{1}'.", label, file));
            }
        }

        /// <summary>
        /// Reads "Recalibration.txt" from each reference's annotation folder into
        /// RecalibrationResources. Each non-blank line must have at least three tab-separated
        /// fields, the third parsed with bool.Parse; fewer fields or other text throws.
        /// </summary>
        private void ParseVariantRecalibrationResources(int genomeCount, string[] referencePaths)
        {
            // The array is allocated even when VQSR is disabled, so later lookups by genome index
            // find null entries instead of a null array.
            RecalibrationResources = new List<VariantRecalibrationResource>[genomeCount];
            if(Config.DisableVQSR)
            {
                return;
            }
            
            for (int i = 0; i < referencePaths.Length; i++)
            {
                // A genome without an annotation folder or without the resource file is skipped
                // and keeps a null entry, which later means no recalibration for it.
                string annotationFolder = SequenceUtilities.GetAnnotationFolder(Path.GetDirectoryName(referencePaths[i]));
                if (annotationFolder == null)
                    continue;
                string resourcePath = Path.Combine(annotationFolder, "Recalibration.txt");
                if (!File.Exists(resourcePath))
                    continue;
                RecalibrationResources[i] = new List<VariantRecalibrationResource>();
                using (StreamReader reader = new StreamReader(resourcePath))
                {
                    while (reader.ReadLine() is String line)
                    {
                        // Surrounding whitespace is trimmed before splitting, so blank or
                        // whitespace-only lines are skipped.
                        line = line.Trim();
                        if (line.Length == 0)
                            continue;
                        string[] bits = line.Split('\t');
                        VariantRecalibrationResource resource = new VariantRecalibrationResource(bits[0], bits[1],
                            bool.Parse(bits[2]));
                        RecalibrationResources[i].Add(resource);
                    }
                }
            }
        }

        /// <summary>
        /// For each genome, filters every per-sample raw VCF into an unannotated VCF and then
        /// annotates it into the final VCF. Paths derive from the raw name: "Name_S1.raw.vcf"
        /// becomes "Name_S1.unannotated.vcf" and then "Name_S1.vcf".
        /// </summary>
        private void FilterAndAnnotateVcfFiles(List<GatkVariantCallingSet> variantSets)
        {
            // Genome indices run from zero up to the largest GenomeIndex among the sets, so every
            // set is processed even when genome numbers are not contiguous.
            int genomeCount = variantSets.Count == 0 ? 0 : variantSets.Max(v => v.GenomeIndex) + 1;
            
            //
            // Perform filtering and annotation for each genome (if we have any work to process)
            //
            for (int genomeIndex = 0; genomeIndex < genomeCount; genomeIndex++)
            {
                // The three lists stay parallel: entry k of each refers to the same sample, which
                // the post-processor and annotators rely on when pairing inputs with outputs.
                List<string> rawSampleVcfPaths = new List<string>();
                List<string> unannotatedSampleVcfPaths = new List<string>();
                List<string> annotatedSampleVcfPaths = new List<string>();
                GenomeMetadata metadata = null;
                string referenceFolder = null;
                
                //
                // Collect up all of the work to be performed for this genome
                //
                foreach (var variantSet in variantSets)
                {
                    // Only sets of the current genome are gathered, so all of one genome's samples
                    // are filtered and annotated in a single batch.
                    if (variantSet.GenomeIndex != genomeIndex)
                        continue;

                    foreach (var rawSampleVcfPath in variantSet.RawSampleVcfPaths)
                    {
                        string unannotatedSampleVcfPath = rawSampleVcfPath.Replace(".raw.vcf", ".unannotated.vcf");
                        string annotatedSampleVcfPath = rawSampleVcfPath.Replace(".raw.vcf", ".vcf");
                        
                        rawSampleVcfPaths.Add(rawSampleVcfPath);
                        unannotatedSampleVcfPaths.Add(unannotatedSampleVcfPath);
                        annotatedSampleVcfPaths.Add(annotatedSampleVcfPath);

                        // Raw and unannotated VCFs are queued for deletion; only the annotated VCF
                        // is kept as output.
                        _temporaryFiles.Add(unannotatedSampleVcfPath);
                        _temporaryFiles.Add(rawSampleVcfPath);
                    }

                    // Genome metadata is read once per genome, from the GenomeSize.xml beside the
                    // reference of the first set seen for that genome.
                    if (metadata == null)
                    {
                        referenceFolder = Path.GetDirectoryName(variantSet.ReferencePath);
                        metadata = new GenomeMetadata();
                        metadata.Deserialize(Path.Combine(referenceFolder, "GenomeSize.xml"));
                    }
                }

                //
                // No work for this genome, skip it
                //
                if (rawSampleVcfPaths.Count == 0)
                    continue;

                //
                // Filter VCF files.  This operation is serial, and is split out into it's own pass since variant recalibration may introduce extra
                // work which needs to be batched with available filtering
                //
                VCFPostProcessor.PostProcessVCFFiles(rawSampleVcfPaths, unannotatedSampleVcfPaths, metadata, _variantCallingSettings.Filters, null, null);
                
                //
                // Perform annotation using the provided annotation service
                //
                string annotationFolderOverride = null;
                // Annotation turns each unannotated VCF into its final-named VCF; every case
                // writes the annotated paths except the default, which throws.
                switch (_variantCallingSettings.Annotation)
                {
                    case SupportedVariantAnnotators.Ralnedex:
                        // A configured annotation folder replaces the default for this annotator
                        // only; annotationFolderOverride is set nowhere else, so in the LocalIAS
                        // case it is still null.
                        if (!string.IsNullOrEmpty(_workflowSettings.AnnotationFolder))
                        {
                            annotationFolderOverride = _workflowSettings.AnnotationFolder;
                        }
                        VariantAnnotator.AnnotateVCFFiles(
                            unannotatedSampleVcfPaths,
                            annotatedSampleVcfPaths,
                            referenceFolder,
                            annotationFolderOverride,
                            _workflowSettings.VarCallerSettings.DbSNPVersion,
                            metadata,
                            Error,
                            Log);
                        break;

                    case SupportedVariantAnnotators.IAS:
                        IASWrapper.AnnotateVCFFiles(
                            unannotatedSampleVcfPaths,
                            annotatedSampleVcfPaths,
                            _info.LoggingFolder,
                            _variantCallingSettings.AnnotationConfig,
                            _variantCallingSettings.AnnotationSource,
                            Config.EldeNoServiceUri,
                            Config.EldeNoServiceBaseSpaceToken,
                            Config.EldeNoServiceChunkTimeOut,
                            Config.EldeNoServiceTotalTimeOut,
                            _variantCallingSettings.IASDatabaseVersion,
                            Error,
                            Log,
                            _variantCallingSettings.AnnotateHGMD,
                            _variantCallingSettings.SkipAnnotationForVariantFilter,
                            false);
                        break;
                    case SupportedVariantAnnotators.LocalIAS:
                        LocalIASWrapper wrapper = new LocalIASWrapper(Error, Log, null, Config);
                        // Resources come from the "IAS" subfolder of the annotation folder next to
                        // the reference.
                        if (annotationFolderOverride == null)
                            annotationFolderOverride = SequenceUtilities.GetAnnotationFolder(referenceFolder);
                        string resourcesFolder = Path.Combine(annotationFolderOverride, "IAS");
                        wrapper.AnnotateVCFFiles(unannotatedSampleVcfPaths, annotatedSampleVcfPaths, null, _info.LoggingFolder, _variantCallingSettings.AnnotationSource, resourcesFolder, _variantCallingSettings.IASDatabaseVersion, false);
                        break;
                    case SupportedVariantAnnotators.None:
                        // With no annotator the unannotated files are moved to the final names
                        // unchanged.
                        VariantAnnotator.MoveRawToAnnotated(unannotatedSampleVcfPaths, annotatedSampleVcfPaths);
                        break;
                    default:
                        throw new Exception("Error: Unknown variant annotator - please update configuration to use a valid variant annotator (or None)");
                }
            }
        }

        /// <summary>
        /// Builds the genotyper arguments shared by both job builders: UnifiedGenotyper calling
        /// SNPs and indels together, the reference, downsampling and one -I per BAM. Several BAMs
        /// therefore produce one joint multi-sample VCF. Example: GATKDownsampleDepth 250 adds "
        /// -dcov 250", while 0 or below adds " -dt NONE".
        /// </summary>
        private string GetCommonGatkGenotyperArguments(GatkVariantCallingSet variantSet)
        {
            StringBuilder cmdLine = new StringBuilder();
            
            cmdLine.Append("-T UnifiedGenotyper -glm BOTH -et NO_ET");
            cmdLine.AppendFormat(" -R \"{0}\"", variantSet.ReferencePath);
            if (Config.GATKDownsampleDepth <= 0)
            {
                cmdLine.AppendFormat(" -dt NONE");
            }
            else
            {
                cmdLine.AppendFormat(" -dcov {0}", Config.GATKDownsampleDepth);
            }
            foreach (var bamPath in variantSet.BamPaths)
            {
                cmdLine.AppendFormat(" -I \"{0}\"", bamPath);
            }
            return cmdLine.ToString();
        }

        /// <summary>
        /// Writes a per-chromosome depth table for the block compressor. samtools idxstats output
        /// is saved to outputPath + ".idx"; its third column is the mapped read count, so
        /// chrLengths maps each sequence name to mapped reads. Each output row is the name, an
        /// estimated depth, the number of sampled reads and the mean aligned bases per sampled
        /// read.
        /// </summary>
        public static void GetChromosomeDepthFile(string referencePath, string bamPath, string samtoolsExecutablePath, string outputPath, bool retainTempFiles)
        {
            string outputIndex = outputPath + ".idx";
            // Standard output is redirected and read to the end before WaitForExit, so the child
            // cannot block on a full pipe.
            Process process = new Process {StartInfo = {UseShellExecute = false, RedirectStandardOutput = true}};
            process.StartInfo.FileName = samtoolsExecutablePath;
            process.StartInfo.Arguments = string.Format("idxstats \"{0}\"", bamPath);

            Console.WriteLine("Arguments: {0}", process.StartInfo.Arguments);
            process.Start();
            using (StreamWriter indexWriter = new StreamWriter(outputIndex))
            {
                indexWriter.Write(process.StandardOutput.ReadToEnd());
            }
            process.WaitForExit();

            //
            // Obtain a list of chromosome lengths, to compute the fraction of the genome covered
            //
            Dictionary<string, int> chrLengths = new Dictionary<string, int>();
            using (StreamReader reader = new StreamReader(outputIndex))
            {
                // Each idxstats row is tab-separated; int.Parse throws if the third field is not a
                // number.
                while (reader.ReadLine() is { } line)
                {
                    string [] bits = line.Split('\t');
                    chrLengths[bits[0]] = int.Parse(bits[2]);
                }
            }

            //
            // Need metadata to tell us the chromosome names, in order
            //
            GenomeMetadata metadata = new GenomeMetadata();
            metadata.Deserialize(Path.Combine(Path.GetDirectoryName(referencePath), "GenomeSize.xml"));

            BamAlignment alignment = new BamAlignment();

            using (StreamWriter writer = new StreamWriter(outputPath))
            using (BamReader reader = new BamReader(bamPath))
            {
                // The loop index doubles as the BAM reference ID, so the BAM header must list
                // sequences in the same order as GenomeSize.xml.
                for (int i = 0; i < metadata.Sequences.Count; i++)
                {
                    int alignmentCounter = 0;
                    //
                    // For now, just compute in O(n) time (as opposed to using the BAM index or the presence/absence of numbers in the alignment IDs)
                    //
                    GenomeMetadata.SequenceMetadata sequence = metadata.Sequences[i];
                    int chromosomeIndex = i;
                    int baseCounter = 0;
                    int readCounter = 0;
                    //
                    // Jump to the beginning of this chromosome.  We use the index data in the header to handle this
                    //
                    reader.Jump(chromosomeIndex, 0);
                    // Reading stops once an alignment belongs to another reference or the file
                    // ends.
                    while (reader.GetNextAlignment(ref alignment, true) && alignment.RefID == chromosomeIndex)
                    {
                        //
                        // Skip if read is unmapped or if we're not going to analyze it
                        //
                        if ((alignment.AlignmentFlag & 4u) != 0
                            || (++alignmentCounter % 10) != 0)
                            continue;

                        readCounter += 1;
                        foreach (var cigarOp in alignment.CigarData)
                        {
                            // Only 'M' CIGAR operations add aligned bases; soft clips, insertions
                            // and deletions are not counted.
                            if (cigarOp.Type == 'M')
                                baseCounter += (int) cigarOp.Length;
                        }

                        // At most 200,000 sampled reads, about two million mapped reads scanned,
                        // are used per chromosome.
                        if (readCounter >= 200000)
                            break;
                    }

                    // The denominator is at least 1, so a chromosome with no sampled reads gives 0
                    // instead of dividing by zero.
                    float coverageSample = baseCounter / Math.Max(1.0f, (float) readCounter);
                    // Throws KeyNotFoundException if idxstats did not report a sequence named in
                    // GenomeSize.xml.
                    int chromosomeLength = chrLengths[sequence.Name];
                    // Example: 1,000,000 mapped reads with a mean of 150 aligned bases on a
                    // 50,000,000-base sequence gives 1,000,000 × 150 / 50,000,000 = 3.00.
                    float fractionCovered = (float) ((float) chromosomeLength * coverageSample) / ((float) sequence.Length);
                    writer.WriteLine("{0}\t{1:F2}\t{2}\t{3:F2}\t", sequence.Name, fractionCovered, readCounter,
                        coverageSample);
                }
            }

            if (!retainTempFiles)
                Utilities.SafeDelete(outputIndex);
        }

        /// <summary>
        /// Queues one genotyper job per 50,000,000-base window of every sequence for each set,
        /// recording each window's VCF path and chromosome in parallel lists on the set. Example: a
        /// 120,000,000-base sequence gives windows 1-50000000, 50000001-100000000 and
        /// 100000001-120000000.
        /// </summary>
        private void BuildJobQueuesSegmented(List<GatkVariantCallingSet> variantSets)
        {
            const int GatkVariantCallerSegmentIntervalSize = 50000000;
            StringBuilder cmdLine = new StringBuilder();

            foreach (GatkVariantCallingSet variantSet in variantSets)
            {
                variantSet.OutputGenomeVcf = _variantCallingSettings.OutputGenomeVcf;
                // A depth file is built only for genome VCF output without an interval file,
                // matching the one case where GetGvcfBlockCompressorArguments passes
                // --chrom-depth-file; it is sampled from the set's first BAM.
                if (_variantCallingSettings.OutputGenomeVcf && string.IsNullOrEmpty(variantSet.IntervalPath))
                {
                    variantSet.ChromosomeDepthFile = variantSet.BamPaths[0] + ".depth";
                    GetChromosomeDepthFile(variantSet.ReferencePath, variantSet.BamPaths[0], _samtoolsExecutable,
                        variantSet.ChromosomeDepthFile, Config.RetainTempFiles);
                    CheckFile(variantSet.ChromosomeDepthFile, "Chromosome Depth");
                }
                if (!string.IsNullOrEmpty(variantSet.IntervalPath))
                {
                    _temporaryFiles.Add(variantSet.IntervalPath);  
                }

                // The builder is reused across sets, so it is emptied before each set's base
                // command.
                cmdLine.Length = 0;

                GenomeMetadata metadata = new GenomeMetadata();
                metadata.Deserialize(Path.Combine(Path.GetDirectoryName(variantSet.ReferencePath), "GenomeSize.xml"));
                // In genome VCF mode the whole pipeline runs through the shell: the shell switch
                // and an opening quote wrap the java command, and the final bgzip stage closes the
                // quote.
                if (variantSet.OutputGenomeVcf)
                {
                    cmdLine.AppendFormat("{0} {1} \"{2}\" ", ShellCommandSwitch, ShellQuote, _javaExecutable);
                }
                cmdLine.AppendFormat("-Xmx2g -jar \"{0}\"", _gatkJarPath);
                cmdLine.AppendFormat(" {0}", GetCommonGatkGenotyperArguments(variantSet));
                if (variantSet.OutputGenomeVcf)
                {
                    // No -o is given in this mode, so the genotyper writes every site, reference
                    // calls included, to standard output for the block compressor.
                    cmdLine.AppendFormat(" --output_mode EMIT_ALL_SITES");
                    cmdLine.AppendFormat(" -gvcf");
                    cmdLine.Append(" -l OFF");
                    const int gvcfMinEmitConfidence = 1; // value of 1 forces ref call junction, so 0 is not needed
                    cmdLine.AppendFormat(" -stand_call_conf {0}", gvcfMinEmitConfidence);
                }
                else
                {
                    // Example: MinimumGQCutoff 30 gives emit and call confidence 10, while a
                    // cutoff of 5 gives 5.
                    cmdLine.Append(" -l INFO");
                    // these thresholds should match the filter thresholds
                    cmdLine.AppendFormat(" -stand_emit_conf {0}", Math.Min(10, _variantCallingSettings.Filters.MinimumGQCutoff));
                    cmdLine.AppendFormat(" -stand_call_conf {0}", Math.Min(10, _variantCallingSettings.Filters.MinimumGQCutoff));
                }
                
                // Segment files are named after the set's output. "tempvariants_G1.1.vcf" yields
                // segments "tmp.segment.tempvariants_G1.1.0.vcf", ".1.vcf" and so on; genome VCF
                // segments get ".gz" added.
                string outputPath = variantSet.OutputGenomeVcf ? variantSet.RawGenomeVcfPath : variantSet.AggregateVcfPath;
                string outputFolder = Path.GetDirectoryName(outputPath);
                string outputSegment = "tmp.segment." + Path.GetFileNameWithoutExtension(outputPath);
                variantSet.SegmentVcfPaths = new List<string>();
                variantSet.SegmentChromosomes = new List<string>();
                foreach (GenomeMetadata.SequenceMetadata sequence in metadata.Sequences)
                {
                    for (int startPosition = 0; startPosition < sequence.Length; startPosition += GatkVariantCallerSegmentIntervalSize)
                    {
                        // The sum is computed as long so it cannot overflow int before being
                        // clamped to the sequence length.
                        int endPosition = (int) Math.Min(sequence.Length, (long) startPosition + GatkVariantCallerSegmentIntervalSize);
                        string segmentPath = Path.Combine(outputFolder,
                            string.Format("{0}.{1}.vcf", outputSegment, variantSet.SegmentVcfPaths.Count));
                        if(variantSet.OutputGenomeVcf)
                        {
                            segmentPath += ".gz";
                        }

                        UnitOfWork job = new UnitOfWork
                        {
                            ExecutablePath = _javaExecutable,
                            LoggingFolder = _logFolder,
                            LoggingStub = Path.GetFileName(segmentPath),
                            CommandLine = cmdLine.ToString()
                        };
                        // In manifest mode each window gets its own interval file. When no target
                        // overlaps the window, no file is written and the job is dropped before it
                        // is queued, though the path is still queued for deletion.
                        if (!string.IsNullOrEmpty(variantSet.IntervalPath))
                        {
                            string segmentIntervalPath = Path.Combine(outputFolder, string.Format("Segment_{0}.{1}.picard", Path.GetFileNameWithoutExtension(variantSet.IntervalPath), variantSet.SegmentVcfPaths.Count));
                            string modifiedGenomePath = Path.Combine(Path.GetDirectoryName(variantSet.ReferencePath),
                                Path.GetFileNameWithoutExtension(variantSet.ReferencePath) + ".dict");
                            int intervalCount = GenerateSegmentIntervalsFile(variantSet.ManifestIndex,
                                modifiedGenomePath, segmentIntervalPath, sequence.Name, startPosition, endPosition);
                            job.CommandLine +=
                                string.Format(" -L \"{0}\"", segmentIntervalPath);
                            _temporaryFiles.Add(segmentIntervalPath);
                            if (intervalCount == 0)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // GATK intervals are one-based and inclusive, so the zero-based start
                            // is shifted by one while the exclusive end stays as is.
                            job.CommandLine += string.Format(" -L {0}:{1}-{2}", sequence.Name, startPosition+1, endPosition);
                        }
                        if (variantSet.OutputGenomeVcf)
                        {
                            job.ExecutablePath = ShellExecutable;
                            job.CommandLine +=
                                string.Format(" | \"{0}\"", _gvcfBlockExecutable);
                            job.CommandLine +=
                                GetGvcfBlockCompressorArguments(variantSet);
                            // Only the first segment keeps its VCF header, so byte-wise
                            // concatenation of the compressed segments yields a single header.
                            if (variantSet.SegmentVcfPaths.Count > 0)
                            {
                                job.CommandLine +=
                                    " --skip-header";
                            }

                            // On Mono the shell redirect ">|" overwrites an existing segment file
                            // even when noclobber is set.
                            string redirect = ">";
                            if (Utilities.IsThisMono())
                            {
                                redirect = ">|";
                            }
                            job.CommandLine +=
                                string.Format(" | \"{0}\" -c {1} \"{2}\" {3}", _bgzip9Executable, redirect, segmentPath, ShellQuote);
                        }
                        else
                        {
                            job.ExecutablePath = _javaExecutable;
                            job.CommandLine += string.Format(" -o \"{0}\"", segmentPath);
                        }
                        // User-supplied extra genotyper options are merged into the finished
                        // command line.
                        job.CommandLine = Utilities.MergeCommandLineOptions(job.CommandLine, _workflowSettings.AdditionalGatkOptions, true);
                        _gatkJobs.Add(job);
                        // SegmentVcfPaths and SegmentChromosomes are appended together, so index j
                        // in both describes the same segment; ploidy correction depends on this
                        // pairing.
                        variantSet.SegmentVcfPaths.Add(segmentPath);
                        variantSet.SegmentChromosomes.Add(sequence.Name);
                        _temporaryFiles.Add(segmentPath);
                    }
                }
            }
        }

        /// <summary>
        /// Builds block compressor options: the depth file when no interval file is used, then the
        /// QD, GQX and MQ cutoffs with four decimals. For example a QD cutoff of 2.5 is written as
        /// "2.5000". Block compression is disabled on request.
        /// </summary>
        private string GetGvcfBlockCompressorArguments(GatkVariantCallingSet variantSet)
        {
            StringBuilder cmdLine = new StringBuilder();
            if (string.IsNullOrEmpty(variantSet.IntervalPath))
            {
                cmdLine.AppendFormat(" --chrom-depth-file=\"{0}\"", variantSet.ChromosomeDepthFile);
            }

            cmdLine.Append(" --no-default-filters");
            cmdLine.AppendFormat(" --min-qd {0:F4}", _variantCallingSettings.Filters.MinimumQDCutoff);
            cmdLine.AppendFormat(" --min-gqx {0:F4}", _variantCallingSettings.Filters.MinimumGQXCutoff);
            cmdLine.AppendFormat(" --min-mq {0:F4}", _variantCallingSettings.Filters.MinimumMQCutoff);
            if (!_variantCallingSettings.GVcfBlockCompression)
            {
                cmdLine.Append(" --no-block-compression");
            }

            return cmdLine.ToString();
        }

        /// <summary>
        /// Writes a Picard-style interval file for one window: the reference .dict header copied
        /// first, then each manifest target on ChromsomeName that overlaps
        /// StartPosition..EndPosition, clipped to the window. Example: target 49,999,900-50,000,200
        /// in window 0-50,000,000 is written as 49,999,900-50,000,000. Returns the number of
        /// targets written; with none, returns 0 and writes no file.
        /// </summary>
        private int GenerateSegmentIntervalsFile(int ManifestIndex, string dictPath, string FilePath, string ChromsomeName, int StartPosition, int EndPosition)
        {
            int intervalCount = 0;
            List<TargetInterval> selectedIntervals = new List<TargetInterval>();
            foreach (TargetInterval interval in IntervalSetsPerManifest[ManifestIndex].TargetIntervals)
            {
               if (interval.ReferenceName != ChromsomeName)
                    continue;
                if (interval.End < StartPosition)
                    continue;
                if (interval.Begin > EndPosition)
                    continue;
                selectedIntervals.Add(interval);
            }
            if(selectedIntervals.Count == 0)
            {
                return 0;
            }
            // The copy overwrites any previous file, and the writer then appends, so the file
            // holds exactly one header followed by this window's targets.
            File.Copy(dictPath, FilePath, true);
            using (StreamWriter writer = new StreamWriter(FilePath, true))
            foreach (TargetInterval interval in selectedIntervals)
            {
                int realStartPosition = Math.Max(interval.Begin, StartPosition);
                int realEndPosition = Math.Min(interval.End, EndPosition);
                intervalCount++;
                // Target names restart at "target1" in every segment file.
                string name = string.Format("target{0}", intervalCount);
                writer.WriteLine("{0}\t{1}\t{2}\t+\t{3}", ChromsomeName, realStartPosition, realEndPosition, name);

            }
            return intervalCount;
        }

        /// <summary>
        /// Queues one unsegmented genotyper job per set with an 8 GB heap, writing straight to the
        /// set's aggregate VCF. The -nt value is the literal token "[NUM_PROCESSORS]"; no number is
        /// put in its place here.
        /// </summary>
        private void BuildJobQueues(List<GatkVariantCallingSet> variantSets)
        {
            StringBuilder cmdLine = new StringBuilder();

            foreach (GatkVariantCallingSet variantSet in variantSets)
            {
                cmdLine.Length = 0;

                cmdLine.AppendFormat("-Xmx8g -jar \"{0}\"", _gatkJarPath);
                cmdLine.AppendFormat(" {0}", GetCommonGatkGenotyperArguments(variantSet));
                cmdLine.Append(" -l INFO");
                cmdLine.AppendFormat(" -nt {0}", "[NUM_PROCESSORS]");
                // With an interval file the run is restricted to the manifest targets; without one
                // the whole genome is called.
                if (!string.IsNullOrEmpty(variantSet.IntervalPath))
                {
                    cmdLine.AppendFormat(" -L \"{0}\"", variantSet.IntervalPath);
                }
                cmdLine.AppendFormat(" -o \"{0}\"", variantSet.AggregateVcfPath);
                cmdLine.AppendFormat(" -stand_emit_conf {0}", Math.Min(10, _variantCallingSettings.Filters.MinimumGQCutoff));
                cmdLine.AppendFormat(" -stand_call_conf {0}",Math.Min(10, _variantCallingSettings.Filters.MinimumGQCutoff));
                UnitOfWork job = new UnitOfWork
                                     {
                                         ExecutablePath = _javaExecutable,
                                         LoggingFolder = _logFolder,
                                         LoggingStub = Path.GetFileName(variantSet.AggregateVcfPath),
                                         CommandLine = Utilities.MergeCommandLineOptions(cmdLine.ToString(), _workflowSettings.AdditionalGatkOptions, true)
                                     };
                _gatkJobs.Add(job);
                if (!string.IsNullOrEmpty(variantSet.IntervalPath))
                {
                    _temporaryFiles.Add(variantSet.IntervalPath);
                }
            }
        }

        /// <summary>
        /// Joins plain-text segment VCFs into the aggregate VCF in segment order. Header lines are
        /// copied only from the first segment, and output lines end in "\n" regardless of platform.
        /// Each segment and its .idx are queued for deletion.
        /// </summary>
        private void ConcatenateSimpleSegmentedVCFFiles(GatkVariantCallingSet variantSet)
        {
            using (FileStream writeStream = new FileStream(variantSet.AggregateVcfPath, FileMode.Create))
            using (StreamWriter writer = new StreamWriter(writeStream))
            {
                writer.NewLine = "\n";
                int segmentCounter = 0;
                foreach (string segmentVcfPath in variantSet.SegmentVcfPaths)
                {
                    // Waits until the segment file is no longer locked before opening it.
                    Utilities.WaitForFileUnlock(segmentVcfPath, Error);
                    using (FileStream readStream = new FileStream(segmentVcfPath, FileMode.Open))
                    using (StreamReader reader = new StreamReader(readStream))
                    {
                        while (reader.ReadLine() is { } line)
                        {
                            if (line[0] == '#')
                            {
                                if (segmentCounter > 0)
                                    continue;
                            }
                            writer.WriteLine(line);
                        }
                    }
                    segmentCounter++;
                    _temporaryFiles.Add(segmentVcfPath);
                    _temporaryFiles.Add(segmentVcfPath + ".idx");
                }
            }
        }

        /// <summary>
        /// Concatenates compressed genome VCF segments into RawGenomeVcfPath, then extracts only
        /// the variant rows into AggregateVcfPath. Each segment is a complete BGZF stream, so
        /// joining them in order yields a valid compressed file. On Mono the bgzf_cat tool does the
        /// join; elsewhere BgzipWriter.BgzfCat does it at compression level 9.
        /// </summary>
        private void ConcatenateSegmentedGenomeVCFFiles(GatkVariantCallingSet variantSet)
        {
            if (Utilities.IsThisMono())
            {
                string bigCat = string.Format("{0} -o {1}", _bgzfCatExecutable, variantSet.RawGenomeVcfPath);
                foreach (var segmentVcfPath in variantSet.SegmentVcfPaths)
                {
                    bigCat += " " + segmentVcfPath;
                }
                Utilities.ExecuteShellCommand(bigCat);
            }
            else
            {
                BgzipWriter.BgzfCat(variantSet.SegmentVcfPaths, variantSet.RawGenomeVcfPath, GzipCompressionLevel.Level9);
            }

            //
            // Filter non-variants here
            //
            bool removeAllFilters = RecalibrationResources[variantSet.GenomeIndex] != null && RecalibrationResources[variantSet.GenomeIndex].Count > 0;
            GetVariantsFromGenomeVcf(variantSet.RawGenomeVcfPath, variantSet.AggregateVcfPath, removeAllFilters);
        }

        /// <summary>
        /// Chooses per set between compressed genome VCF concatenation and plain-text
        /// concatenation, based on the set's OutputGenomeVcf flag.
        /// </summary>
        private void ConcatenateSegmentedVCFFiles(List<GatkVariantCallingSet> variantCallingSets)
        {
            foreach (GatkVariantCallingSet variantSet in variantCallingSets)
            {
                if (variantSet.OutputGenomeVcf)
                {
                    ConcatenateSegmentedGenomeVCFFiles(variantSet);
                }
                else
                {
                    ConcatenateSimpleSegmentedVCFFiles(variantSet);
                }
            }
        }

        /// <summary>
        /// Removes the chromosome depth files made for genome VCF sets without an interval file;
        /// called only when temp files are not retained.
        /// </summary>
        private void CleanTempDepthFiles(List<GatkVariantCallingSet> variantSets)
        {
            foreach (GatkVariantCallingSet variantSet in variantSets)
            {
                Utilities.SafeDelete(variantSet.ChromosomeDepthFile);
            }
        }

        /// <summary>
        /// Rewrites a genome VCF with each variant row replaced by the matching row of the variants
        /// VCF. Header lines, where VcfState reports position 0, are taken from the variants file
        /// and those of the genome file are dropped. Non-variant genome rows are copied unchanged.
        /// The variants file must hold exactly the genome file's variant rows in the same order; a
        /// missing or shifted row throws with its position.
        /// </summary>
        private static void MergeVariantsIntoGenomeVcf(string inputGenomeVcf, string variantsVcf, string outputGenomeVcf)
        {
            using (GzipReader genomeReader = new GzipReader(inputGenomeVcf))
            using (StreamReader variantsReader = new StreamReader(variantsVcf))
            using (BgzipWriter writer = new BgzipWriter(outputGenomeVcf, GzipCompressionLevel.Level9))
            {
                VcfMergeUtil.VcfState genomeState = new VcfMergeUtil.VcfState(new VcfMergeUtil.GzipLineReader(genomeReader));
                VcfMergeUtil.VcfState variantsState = new VcfMergeUtil.VcfState(new VcfMergeUtil.StreamLineReader(variantsReader));
                //
                // Start by skipping all header lines
                //
                while(variantsState.Pos == 0 && variantsState.IsValid)
                {
                    writer.WriteLine(variantsState.Line);
                    variantsState.NextPos();
                }
                while(genomeState.Pos == 0 && genomeState.IsValid)
                    genomeState.NextPos();
                //
                // Main loop: walk along the genome VCF until we find a position in the variants VCF
                // Duplicate genome VCF positions until we find a matching variant VCF position
                // If the variant is at the same position, copy the variant instead of the gVCF entry
                //
                
                while (genomeState.IsValid)
                {
                    while (genomeState.IsValid && IsNonvariant(genomeState.Bits))
                    {
                        writer.WriteLine(genomeState.Line);
                        genomeState.NextPos();
                    }
                    if (!genomeState.IsValid)
                        break;
                    // Example: if the genome file's next variant is at 12,345 but the variants
                    // file is exhausted or positioned elsewhere, an exception names position
                    // 12,345.
                    if (!variantsState.IsValid || variantsState.Pos != genomeState.Pos)
                        throw new Exception(string.Format("ERROR: Expected variant in vcf file at position {0}", genomeState.Pos));
                    writer.WriteLine(variantsState.Line);
                    genomeState.NextPos();
                    variantsState.NextPos();
                }
            }
        }
        
        /// <summary>
        /// Replaces the gVCF entries with detailed variant reports for a given genome
        /// </summary>
        /// <param name="variantSets"></param>
        private void MergeVariantsIntoGenomeVcf(List<GatkVariantCallingSet> variantSets)
        {
            // Builds a final genome VCF per sample from the raw genome VCF and the annotated
            // per-sample VCF.
            foreach (GatkVariantCallingSet variantSet in variantSets)
            {
                //
                // For now only do this for samples called individually
                //
                if(!variantSet.OutputGenomeVcf || variantSet.RawSampleVcfPaths.Count != 1)
                    continue;

                foreach (string unannotatedSampleGenomeVcfPath in variantSet.RawSampleVcfPaths)
                {
                    // Example: "/out/Name_S1.raw.vcf" gives annotated "/out/Name_S1.vcf" and
                    // output "/out/Name_S1.genome.vcf.gz".
                    string annotatedSampleVcfPath = unannotatedSampleGenomeVcfPath.Replace(".raw.vcf", ".vcf");
                    string outputGenomeVcfPath = annotatedSampleVcfPath.Replace(".vcf", ".genome.vcf.gz");
                    MergeVariantsIntoGenomeVcf(variantSet.RawGenomeVcfPath, annotatedSampleVcfPath, outputGenomeVcfPath);
                    // The tabix index is written only when the tabix tool was located, which
                    // happens only on Mono.
                    if (_tabixExecutable != null)
                    {
                        Utilities.ExecuteCommand(_tabixExecutable, string.Format(" -f -p vcf {0}", outputGenomeVcfPath));
                    }
                    if (_variantCallingSettings.Annotation == SupportedVariantAnnotators.IAS)
                    {
                        // For IAS annotation the checksum is updated from the annotated VCF's
                        // ".ant" file against the new genome VCF.
                        IASWrapper.UpdateChecksum(annotatedSampleVcfPath + ".ant", outputGenomeVcfPath, true);
                    }
                }

                // The raw genome VCF is only an intermediate once merged output exists.
                _temporaryFiles.Add(variantSet.RawGenomeVcfPath);
            }
        }

        /// <summary>
        /// Example: "Name_S12.bam" gives base name "Name_S12", second field "S12" and sample number
        /// 12. Names accepted by _bamRegex have exactly one underscore, so field 1 always exists
        /// for them.
        /// </summary>
        private int GetSampleNumberForBam(string filePath)
        {
            string bamBaseName = Path.GetFileNameWithoutExtension(filePath);
            string[] bits = bamBaseName.Split('_'); //sample,S1
            return Int32.Parse(bits[1].Substring(1));
        }
        private int GetSampleNumberForSegmentVCF(string filePath)
        {
            string bamBaseName = Path.GetFileNameWithoutExtension(filePath);
            string[] bits = bamBaseName.Split('.');
            // Relies on segment names "tmp.segment.<stub>.<n>.vcf.gz". With the extension removed,
            // field 3 is the part after the first dot in the stub: the set number, 2 for
            // "tempvariants_G1.2".
            return Int32.Parse(bits[3]);
        }

        /// <summary>
        /// Runs the full calling pipeline. Segmented calling is chosen when no manifests are loaded
        /// and more than four cores are available, and always for genome VCF output. The step order
        /// matters: ploidy correction edits segments before they are joined, recalibration replaces
        /// the aggregate VCF before splitting, annotation reads the split files, and genome VCF
        /// merging reads the annotated files.
        /// </summary>
        public void CallVariants()
        {
            var variantCallingSets = GetVariantCallingSets();
            bool segmentedCalling = false;
            if (_intervalPathsPerManifest.Count == 0 && _numProcessorCores > 4)
            {
                segmentedCalling = true;
            }
            if (_variantCallingSettings.OutputGenomeVcf)
            {
                segmentedCalling = true;
            }
            // Memory per genotyper process is 5.5 GB for segmented jobs and 9.0 GB for
            // whole-genome jobs, used to cap concurrency.
            float gbPerJavaProcess; // increased requirement of genome calling
            if (segmentedCalling)
            {
                BuildJobQueuesSegmented(variantCallingSets);
                gbPerJavaProcess = 5.5f;
            }
            else
            {
                BuildJobQueues(variantCallingSets);
                gbPerJavaProcess = 9.0f;
            }

            Benchmark variantCallingBenchmark = new Benchmark();

            // Example: 16 cores with 8 samples per run and no segmentation gives 2 threads; 32 GB
            // of RAM allows (32 - 1) / 9 = 3, so 2 remain. Segmented on the same machine gives
            // min(16, 31 / 5.5 = 5) = 5 threads. The result is never below 1.
            int numThreads = _numProcessorCores;
            if (!segmentedCalling)
                numThreads = Math.Max(1, _numProcessorCores / GetSamplesPerGATKInvocation());
            numThreads = Math.Min(numThreads, (int) ((MachineInfo.TotalPhysicalMemoryGB() - 1)/gbPerJavaProcess));
            if (numThreads < 1)
                numThreads = 1;
            // All queued genotyper jobs run here; segment files are complete once this returns.
            Utilities.DoWorkParallelThreads(Config, Log, Error, _gatkJobs, numThreads, true, true, true);

            OnLog(String.Format(">>>Total variant calling time: {0}", variantCallingBenchmark.GetElapsedTime()));
            
            // Ploidy correction runs only for segmented calling, because it edits individual
            // segment files before concatenation.
            if(PloidyFixer != null)
            {
                if(segmentedCalling) 
                {
                    bool parSet = false;
                    Console.WriteLine(">>> Ploidy time for {0} call sets", variantCallingSets.Count);
                    foreach (GatkVariantCallingSet var in variantCallingSets)
                    {
                        // Sets with no segments, such as manifest sets whose windows all lacked
                        // targets, are skipped.
                        if (var.SegmentVcfPaths.Count == 0)
                            continue;
                        // PAR regions are loaded once, from the reference of the first set that
                        // has segments.
                        if(!parSet)
                        {
                            PloidyFixer.LoadPARRegions(var.ReferencePath);
                            parSet = true;
                        }
                        for (int i=0; i < var.BamPaths.Count; i++)
                        {
                            Console.WriteLine(">>> Ploidy time for {0}", var.BamPaths[i]);
                            // PloidyKnown is set only by a caller that gives the ploidy in advance;
                            // otherwise the ploidy is estimated again from each BAM.
                            if (!PloidyFixer.PloidyKnown)
                            {
                                PloidyFixer.EstimatePloidyFromBAM(var.BamPaths[i]);
                            }
                            int sampleNum = GetSampleNumberForBam(var.BamPaths[i]);
                            // Segments are rewritten only when the corrector reports a correction
                            // is needed for the current ploidy estimate.
                            if (PloidyFixer.IsCorrectionNeeded())
                            {
                                bool hasChanged = false;
                                for (int j=0; j< var.SegmentVcfPaths.Count; j++) 
                                {
                                    string segment = var.SegmentVcfPaths[j];
                                    // A segment name carries its set's number, not a sample
                                    // number; the segments of a one-BAM set all hold that BAM's
                                    // sample.
                                    if (var.BamPaths.Count > 1 && GetSampleNumberForSegmentVCF(segment) != sampleNum)
                                        continue;
                                    // The filter header line goes only into the first rewritten
                                    // segment, because concatenation keeps only the first
                                    // segment's header.
                                    if (!hasChanged)
                                    {
                                        PloidyFixer.AddFilterToHeader(segment);
                                        hasChanged = true;
                                    }
                                    string chr = var.SegmentChromosomes[j];
                                    // Only segments on chromosomes with a ploidy setting are
                                    // rewritten; other segments stay as called.
                                    if(PloidyFixer.ChromosomePloidySettings.ContainsKey(chr))
                                    {
                                        Console.WriteLine(">>> Process: {0}", segment);
                                        PloidyFixer.ProcessVCFFile(segment);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Segments are joined only after ploidy correction, since it rewrites the segment
            // files in place.
            if (segmentedCalling)
            {
                ConcatenateSegmentedVCFFiles(variantCallingSets);
            }
            if (!Config.RetainTempFiles)
            {
                CleanTempDepthFiles(variantCallingSets);
            }
            if (EnableVariantRecalibration)
            {
                Benchmark variantRecalibrationBenchmark = new Benchmark();
                RecalibrateVariantCalls(variantCallingSets);
                OnLog(String.Format(">>>Total variant recalibration time: {0}",
                    variantRecalibrationBenchmark.GetElapsedTime()));
            }
            Benchmark splittingBenchmark = new Benchmark();
            SplitAggregateVcfFiles(variantCallingSets);
            OnLog(String.Format(">>>Total vcf sample splitting time: {0}", splittingBenchmark.GetElapsedTime()));
            Benchmark annotationBenchmark = new Benchmark();
            FilterAndAnnotateVcfFiles(variantCallingSets);
            OnLog(String.Format(">>>Total vcf annotation time: {0}", annotationBenchmark.GetElapsedTime()));

            // Genome VCF merging runs after annotation because it reads each sample's annotated
            // VCF.
            MergeVariantsIntoGenomeVcf(variantCallingSets);
            if (!Config.RetainTempFiles)
                Utilities.SafeDelete(_temporaryFiles);
        }

        /// <summary>
        /// Returns how many BAMs share one genotyper run: 1 when samples are called individually or
        /// genome VCF output is on, otherwise up to 8 and no more than the core count. Example: 4
        /// cores gives 4; 16 cores gives 8.
        /// </summary>
        private int GetSamplesPerGATKInvocation()
        {
            if (CallSamplesIndividually) return 1;
            if (_variantCallingSettings.OutputGenomeVcf) return 1;
            return Math.Min(8, _numProcessorCores);
        }

        /// <summary>
        /// Groups BAM files found in the alignment folder into calling sets: by manifest index when
        /// interval files exist, otherwise by genome index, then in chunks of
        /// GetSamplesPerGATKInvocation BAMs. Each set gets output paths, the reference and genome
        /// index of its samples, and an interval file in manifest mode. It also records each sample
        /// ID's raw VCF path for later splitting.
        /// </summary>
        private List<GatkVariantCallingSet> GetVariantCallingSets()
        {
            List<GatkVariantCallingSet> results = new List<GatkVariantCallingSet>();
            Dictionary<int, GatkVariantCallingSet> sampleIndexToVariantSetMap = new Dictionary<int, GatkVariantCallingSet>();
            int samplesPerGATK = GetSamplesPerGATKInvocation();
            //
            // Keep track of all possible reference targets, for variant calling
            //
            bool useManifestIndices = _intervalPathsPerManifest.Count > 0;
            // Starting at 1 keeps at least one group slot even when every index is 0.
            int biggestGenomeOrManifestIndex = 1;
            if (useManifestIndices)
            {
                foreach (int index in _sampleIndexToManifestIndex)
                    biggestGenomeOrManifestIndex = Math.Max(biggestGenomeOrManifestIndex, index + 1);
            }
            else
            {
                foreach (int index in _sampleIndexToGenomeIndex)
                    biggestGenomeOrManifestIndex = Math.Max(biggestGenomeOrManifestIndex, index + 1);
            }
            //
            // Map each reference index to a set of BAM files which use that reference index
            //
            List<string>[] bamFilesPerGenomeOrManifest = new List<string>[biggestGenomeOrManifestIndex];
            for (int i = 0; i < biggestGenomeOrManifestIndex; i++)
            {
                bamFilesPerGenomeOrManifest[i] = new List<string>();
            }
            // Set membership follows the order returned by Directory.GetFiles, which is not sorted
            // here.
            foreach (var bamFilePath in Directory.GetFiles(_outputFolder))
            {
                string bamFileBasename = Path.GetFileName(bamFilePath);
                Match m = _bamRegex.Match(bamFileBasename);
                if (m.Success)
                {
                    int sampleIndex = 0;
                    try
                    {
                        // The group matches only digits, so parsing fails only when the number
                        // exceeds the int range.
                        sampleIndex = int.Parse(m.Groups[2].Value);
                    }
                    catch
                    {
                        throw new ApplicationException(string.Format("ERROR: Unable to convert the sample index to a number ({0})",  m.Groups[2].Value));
                    }

                    // Example: "Name_S3.bam" maps to sample sheet row 2; a sample number of 0 or
                    // above the row count indexes outside the arrays.
                    int arrayIndex = sampleIndex - 1;

                    int targetIndex = useManifestIndices ? _sampleIndexToManifestIndex[arrayIndex] : _sampleIndexToGenomeIndex[arrayIndex];
                    bamFilesPerGenomeOrManifest[targetIndex].Add(bamFilePath);
                }
            }

            //
            // Generate a list of work units to be performed, including the input .bam files, reference genome, etc.
            // NB: this is a pretty long list in whole genome mode
            // 
            for (int i = 0; i < bamFilesPerGenomeOrManifest.Length; i++)
            {
                var files = bamFilesPerGenomeOrManifest[i];
                if (files.Count == 0)
                    continue;

                int numSets = 0;
                int setIndex = 0;
                // Example: 10 BAMs with 4 per run give sets holding files 0-3, 4-7 and 8-9, named
                // with suffixes "G1.1", "G1.2" and "G1.3" for genome index 0.
                while (numSets < files.Count)
                {
                    string suffixStub = string.Format("{0}{1}.{2}", useManifestIndices ? 'M' : 'G', i + 1,
                        setIndex + 1);
                    string stub = string.Format("tempvariants_{0}.vcf", suffixStub);

                    string flankStub = string.Format("flanking_bases_{0}.tsv", suffixStub);

                    GatkVariantCallingSet item = new GatkVariantCallingSet
                    {
                        AggregateVcfPath = Path.Combine(_outputFolder, stub),
                        FlankingBasesPath = Path.Combine(_outputFolder, flankStub),
                    };

                    // ManifestIndex is assigned only in manifest mode, where
                    // GenerateSegmentIntervalsFile needs it.
                    if (useManifestIndices) item.ManifestIndex = i;

                    if (_variantCallingSettings.OutputGenomeVcf)
                    {
                        // The genome VCF path shares the set suffix, for example
                        // "genome_G1.2.vcf.gz".
                        item.RawGenomeVcfPath =
                            Path.Combine(_outputFolder, string.Format("genome_{0}.vcf.gz", suffixStub));
                    }

                    // Example: group index 2 and set index 3 give ID 20003.
                    item.ID = i*10000 + setIndex;

                    if (useManifestIndices)
                    {
                        // GetIntervalPathForManifest returns null when no interval file was
                        // written for the manifest, and the set is then called over the whole
                        // genome.
                        item.IntervalPath = GetIntervalPathForManifest(i);
                    }

                    results.Add(item);

                    int finalIndex = Math.Min(files.Count, (numSets + samplesPerGATK));
                    for (int j = numSets; j < finalIndex; j++)
                    {
                        string bamFilePath = files[j];
                        item.BamPaths.Add(bamFilePath);
                        // Example: "/out/Name_S1.bam" gives "/out/Name_S1.raw.vcf".
                        string vcfPath = bamFilePath.Replace(".bam", ".raw.vcf");
                        item.RawSampleVcfPaths.Add(vcfPath);

                        string bamFileBasename = Path.GetFileName(bamFilePath);
                        Match m = _bamRegex.Match(bamFileBasename);
                        if (m.Success)
                        {
                            int sampleId = int.Parse(m.Groups[2].Value);
                            int sampleIndex = sampleId - 1;
                            // Reference and genome index are overwritten by each BAM's sample, so
                            // the set ends with the values of its last matching BAM.
                            item.ReferencePath = _sheet.Samples[sampleIndex].WholeGenomeFastaPath;
                            item.GenomeIndex = _sheet.Samples[sampleIndex].GenomeNumber - 1;
                            // Samples are keyed by sample ID; a later BAM for the same ID replaces
                            // the earlier path.
                            _sampleIdToSampleVcfPath[_sheet.Samples[sampleIndex].SampleID] = vcfPath;
                            if (useManifestIndices)
                            {
                                item.IntervalPath = GetIntervalPathForManifest(i);
                            }
                            sampleIndexToVariantSetMap[i] = item;
                        }
                    }

                    numSets += samplesPerGATK;
                    setIndex++;
                }
            }
            //
            // Sort so that the longer-executing hunks of work are scheduled first
            //
            results.Sort();
            return results;
        }

        /// <summary>
        /// Splits a VCF into SNV and indel files for separate recalibration. Header lines go to
        /// both, rows with ALT "." are dropped, and a row counts as SNV only when REF and ALT are
        /// both one character. Example: REF "A", ALT "G" is an SNV, while ALT "G,T" or REF "AT"
        /// goes to the indel file.
        /// </summary>
        private void SplitSNVsAndIndels(string inputPath, string outputPathSNV, string outputPathIndel)
        {
            using (GzipReader reader = new GzipReader(inputPath))
            using (StreamWriter snvWriter = new StreamWriter(outputPathSNV))
            using (StreamWriter indelWriter = new StreamWriter(outputPathIndel))
            {
                // Both outputs use "\n" line endings regardless of platform.
                snvWriter.NewLine = "\n";
                indelWriter.NewLine = "\n";

                while (reader.ReadLine() is { } line)
                {
                    if (line.Length == 0)
                        continue;
                    if (line[0] == '#')
                    {
                        snvWriter.WriteLine(line);
                        indelWriter.WriteLine(line);
                        continue;
                    }

                    string[] bits = line.Split('\t');
                    if (bits[4] == ".")
                        continue;

                    if (bits[3].Length == bits[4].Length && bits[3].Length == 1)
                        snvWriter.WriteLine(line);
                    else
                        indelWriter.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Looks up GT in the FORMAT column and reads it from the first sample column only.
        /// Example: FORMAT "GT:GQ" with sample "0/1:50" gives "0/1", which is variant; a row with
        /// no GT field counts as non-variant.
        /// </summary>
        private static bool IsNonvariantGenotype(string [] vcfBits)
        {
            string[] formatBits = vcfBits[8].Split(':');
            string[] sampleBits = vcfBits[9].Split(':');
            string gt = null;
            for (int i = 0; i < formatBits.Length; i++)
            {
                if (formatBits[i] == "GT")
                {
                    gt = sampleBits[i];
                    break;
                }
            }
            return gt == null || gt.IndexOfAny(GenotypeVariantChar) == -1;
        }
        /// <summary>
        /// A row is non-variant when ALT is "." or the first sample's genotype carries no
        /// non-reference allele.
        /// </summary>
        internal static bool IsNonvariant(string[] vcfBits)
        {
            return vcfBits[4] == "." || IsNonvariantGenotype(vcfBits);
        }
        /// <summary>
        /// Copies header lines and variant rows only. When clearFilters is set, FILTER (column 7)
        /// becomes PASS in each rewritten row.
        /// </summary>
        internal static void GetVariantsFromGenomeVcf(string genomeVcfPath, string variantsPath, bool clearFilters)
        {
            using (GzipReader genomeReader = new GzipReader(genomeVcfPath))
            using (StreamWriter writer = new StreamWriter(variantsPath))
            {
                // Output uses "\n" line endings, and empty lines are dropped.
                writer.NewLine = "\n";
                while (genomeReader.ReadLine() is String line)
                {
                    if (line.Length == 0)
                        continue;
                    if (line[0] == '#')
                    {
                        writer.WriteLine(line);
                        continue;
                    }
                    string[] bits = line.Split('\t');
                    //
                    // Check for nonvariant
                    //
                    if (IsNonvariant(bits))
                        continue;
                    if (!clearFilters) //don't clear the filters
                    {
                        writer.WriteLine(line);
                    } else {
                        // The row is rebuilt field by field with column index 6, FILTER, written
                        // as "PASS" and all other fields kept.
                        for (int i = 0; i < bits.Length; i++)
                        {
                            if (i > 0)
                                writer.Write("\t");
                            if(i == 6)
                            {
                                writer.Write("PASS");
                            } else {
                                writer.Write(bits[i]);
                            }
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Runs VQSR in three phases for every set whose genome has resources: VariantRecalibrator
        /// per mode, ApplyRecalibration per mode, then CombineVariants. Each phase runs two jobs at
        /// a time and finishes before the next starts, since each reads the previous phase's files.
        /// Example for "tempvariants_G1.1.vcf": inputs "tempvariants_G1.1.SNV.txt" and
        /// ".Indel.txt", then ".vcf.0.recal", ".vcf.0.tranches" and ".vcf.0.output" per mode, then
        /// ".vcf.merged".
        /// </summary>
        private void RecalibrateVariantCalls(List<GatkVariantCallingSet> variantCallingSets)
        {
            //
            // Build and execute variant recalibration jobs
            //
            List<UnitOfWork> gatkVariantRecalibrationJobs = new List<UnitOfWork>();
            foreach (GatkVariantCallingSet variantSet in variantCallingSets)
            {
                if (RecalibrationResources[variantSet.GenomeIndex] == null ||
                    RecalibrationResources[variantSet.GenomeIndex].Count == 0)
                {
                    continue;
                }
                string stubFolder = Path.GetDirectoryName(variantSet.AggregateVcfPath);
                string stubName = Path.GetFileNameWithoutExtension(variantSet.AggregateVcfPath);
                string snvPath = Path.Combine(stubFolder, string.Format("{0}.SNV.txt", stubName));
                string indelPath = Path.Combine(stubFolder, string.Format("{0}.Indel.txt", stubName));
                _temporaryFiles.Add(snvPath);
                _temporaryFiles.Add(snvPath + ".idx");
                _temporaryFiles.Add(indelPath);
                _temporaryFiles.Add(indelPath + ".idx");
                //
                // Need to split indels and  SNVs in a separate pass
                //
                SplitSNVsAndIndels(variantSet.AggregateVcfPath, snvPath, indelPath);
                //
                // Run the VariantRecalibrator step
                //
                for (int mode = 0; mode < 2; mode++)
                {
                    UnitOfWork job = new UnitOfWork();
                    StringBuilder innerBuilder = new StringBuilder();
                    innerBuilder.AppendFormat(@"-Xmx8g -jar ""{0}"" -et NO_ET ", _gatkJarPath);
                    innerBuilder.Append(@"-T VariantRecalibrator ");
                    innerBuilder.AppendFormat("-R \"{0}\" ", variantSet.ReferencePath);
                    innerBuilder.AppendFormat("-input \"{0}\" ", mode == 0 ? snvPath : indelPath);
                    //
                    // Append resources
                    //
                    foreach (var resource in RecalibrationResources[variantSet.GenomeIndex])
                    {
                        // Mode 0 uses only resources not marked Indel and mode 1 only those marked
                        // Indel.
                        if(mode == 0 && resource.Indel) continue;
                        if(mode == 1 && !resource.Indel) continue;
                        string resourcePath = resource.FileName;
                        //
                        // Attempt to get the path from the resource folder in the iSAAC data folder
                        //
                        if (!File.Exists(resourcePath))
                        {
                            string dataRootFolder = SequenceUtilities.GetAnnotationFolder(Path.GetDirectoryName(variantSet.ReferencePath));
                            resourcePath = Path.Combine(dataRootFolder, resource.FileName);
                            if (!File.Exists(resourcePath))
                            {
                                OnError(string.Format("Error: Unable to recalibrate variants; resource '{0}' not found", resource.FileName));
                                // A missing resource is reported and left out, and the
                                // recalibration job is still queued without it.
                                continue;
                            }
                        }
                        innerBuilder.AppendFormat("\"-resource:{0}\" \"{1}\" ", resource.ResourceInfo, resourcePath);
                    }
                    //
                    // Mode zero is recalibration of SNVs; mode 1 is recalibration of indels
                    //
                    if (mode == 0)
                    {
                        // SNV mode uses seven annotations including HaplotypeScore, MQRankSum and
                        // MQ; indel mode uses only QD, FS, ReadPosRankSum and DP.
                        innerBuilder.AppendFormat("-an QD -an HaplotypeScore -an FS -an ReadPosRankSum -an MQRankSum -an MQ -an DP ");
                        innerBuilder.AppendFormat("--mode SNP ");
                    }
                    else
                    {
                        innerBuilder.AppendFormat("-an QD -an FS -an ReadPosRankSum -an DP ");
                        innerBuilder.AppendFormat("--mode INDEL ");
                    }
                    string recalPath = string.Format("{0}.{1}.recal", variantSet.AggregateVcfPath, mode);
                    innerBuilder.AppendFormat("-recalFile \"{0}\" ", recalPath);
                    string tranchesPath = string.Format("{0}.{1}.tranches", variantSet.AggregateVcfPath, mode);
                    innerBuilder.AppendFormat("-tranchesFile \"{0}\" ", tranchesPath);
                    _temporaryFiles.Add(tranchesPath + ".pdf");
                    
                    job.ExecutablePath = _javaExecutable;
                    job.LoggingFolder = _logFolder;
                    job.LoggingStub = Path.GetFileName(recalPath) + ".VariantRecalibrator";
                    job.CommandLine = innerBuilder.ToString();
                    gatkVariantRecalibrationJobs.Add(job);
                }
            }
            //
            // Run modes 0 and 1 in parallel, for each SNV and indel file
            //
            Utilities.DoWorkParallelThreads(Config, Log, Error, gatkVariantRecalibrationJobs, 2, true, true, false);

            //
            // Apply recalibration to SNVs and indels
            //
            List<UnitOfWork> gatkApplyVariantRecalibrationJobs = new List<UnitOfWork>();
            foreach (GatkVariantCallingSet variantSet in variantCallingSets)
            {
                if (RecalibrationResources[variantSet.GenomeIndex] == null ||
                    RecalibrationResources[variantSet.GenomeIndex].Count == 0)
                {
                    continue;
                }
                string stubFolder = Path.GetDirectoryName(variantSet.AggregateVcfPath);
                string stubName = Path.GetFileNameWithoutExtension(variantSet.AggregateVcfPath);
                string snvPath = Path.Combine(stubFolder, string.Format("{0}.SNV.txt", stubName));
                string indelPath = Path.Combine(stubFolder, string.Format("{0}.Indel.txt", stubName));
                for (int mode = 0; mode < 2; mode++)
                {
                    UnitOfWork job = new UnitOfWork();
                    StringBuilder innerBuilder = new StringBuilder();
                    innerBuilder.AppendFormat(@"-Xmx8g -jar ""{0}"" -et NO_ET ", _gatkJarPath);
                    innerBuilder.Append(@"-T ApplyRecalibration ");
                    // The truth sensitivity level of 99.0 sets the tranche used when
                    // ApplyRecalibration filters variants.
                    innerBuilder.Append("-ts_filter_level 99.0 ");
                    innerBuilder.AppendFormat("-R \"{0}\" ", variantSet.ReferencePath);
                    innerBuilder.AppendFormat("-input \"{0}\" ", mode == 0 ? snvPath : indelPath);
                    string recalPath = string.Format("{0}.{1}.recal", variantSet.AggregateVcfPath, mode);
                    string tranchesPath = string.Format("{0}.{1}.tranches", variantSet.AggregateVcfPath, mode);
                    string outputPath = string.Format("{0}.{1}.output", variantSet.AggregateVcfPath, mode);
                    innerBuilder.AppendFormat("-recalFile \"{0}\" ", recalPath);
                    innerBuilder.AppendFormat("-tranchesFile \"{0}\" ", tranchesPath);
                    innerBuilder.AppendFormat(mode == 0 ? "--mode SNP " : "--mode INDEL ");
                    innerBuilder.AppendFormat("-o \"{0}\" ", outputPath);

                    job.ExecutablePath = _javaExecutable;
                    job.LoggingFolder = _logFolder;
                    job.LoggingStub = Path.GetFileName(recalPath) + ".ApplyRecalibration";
                    job.CommandLine = innerBuilder.ToString();
                    _temporaryFiles.Add(recalPath);
                    _temporaryFiles.Add(recalPath + ".idx");
                    _temporaryFiles.Add(tranchesPath);
                    _temporaryFiles.Add(outputPath);
                    _temporaryFiles.Add(outputPath + ".idx");
                    gatkApplyVariantRecalibrationJobs.Add(job);
                }
            }
            Utilities.DoWorkParallelThreads(Config, Log, Error, gatkApplyVariantRecalibrationJobs, 2, true, true, false);

            //
            // Combine two recalibrated VCF files together 
            //
            List<UnitOfWork> gatkVariantCombineVariantsJobs = new List<UnitOfWork>();
            foreach (GatkVariantCallingSet variantSet in variantCallingSets)
            {
                if (RecalibrationResources[variantSet.GenomeIndex] == null ||
                    RecalibrationResources[variantSet.GenomeIndex].Count == 0)
                {
                    continue;
                }
                string recalPathSnv = string.Format("{0}.{1}.output", variantSet.AggregateVcfPath, 0);
                string recalPathIndel = string.Format("{0}.{1}.output", variantSet.AggregateVcfPath, 1);
                // A set is combined only when both recalibrated outputs exist; otherwise its
                // aggregate VCF stays unrecalibrated.
                if (!File.Exists(recalPathSnv) || !File.Exists(recalPathIndel))
                    continue;
                //
                // Combine the SNV and indel .vcf files together (both have been recalibrated)
                //
                UnitOfWork job = new UnitOfWork();
                StringBuilder innerBuilder = new StringBuilder();
                innerBuilder.AppendFormat(@"-Xmx8g -jar ""{0}"" -et NO_ET ", _gatkJarPath);
                innerBuilder.Append("-T CombineVariants ");
                innerBuilder.AppendFormat("-V \"{0}\" -V \"{1}\" ", recalPathSnv, recalPathIndel);
                innerBuilder.AppendFormat("-o \"{0}.merged\" ", variantSet.AggregateVcfPath);
                innerBuilder.AppendFormat("-R \"{0}\" ", variantSet.ReferencePath);
                job.ExecutablePath = _javaExecutable;
                job.LoggingFolder = _logFolder;
                job.LoggingStub = Path.GetFileName(variantSet.AggregateVcfPath) + ".merged";
                job.CommandLine = innerBuilder.ToString();
                gatkVariantCombineVariantsJobs.Add(job);
            }
            Utilities.DoWorkParallelThreads(Config, Log, Error, gatkVariantCombineVariantsJobs, 2, true, true, false);

            //
            // Finally, replace the variant-called .vcf file with the recalibrated one, saving the original for later use
            //
            foreach (GatkVariantCallingSet gatkVariantCallingSet in variantCallingSets)
            {
                // The recalibrated file replaces the aggregate VCF, and the pre-recalibration file
                // is kept as AggregateVcfPath + ".raw" until temp file cleanup.
                string mergedPath = gatkVariantCallingSet.AggregateVcfPath + ".merged";
                if (!File.Exists(mergedPath))
                    continue;
                string preCRPath = gatkVariantCallingSet.AggregateVcfPath + ".raw";
                // A leftover ".raw" file is deleted first because File.Move throws when the
                // destination already exists.
                if (File.Exists(preCRPath))
                    File.Delete(preCRPath);
                if (File.Exists(gatkVariantCallingSet.AggregateVcfPath))
                    File.Move(gatkVariantCallingSet.AggregateVcfPath, preCRPath);
                File.Move(mergedPath, gatkVariantCallingSet.AggregateVcfPath);
                string mergedIndexPath = gatkVariantCallingSet.AggregateVcfPath + ".merged.idx";
                _temporaryFiles.Add(mergedIndexPath);
                _temporaryFiles.Add(preCRPath);
            }
        }

        /// <summary>
        /// Splits each aggregate VCF into the per-sample raw VCFs recorded in
        /// _sampleIdToSampleVcfPath. The minimum base quality is 0 for genome VCF sets and
        /// otherwise min(10, MinimumGQCutoff), the same threshold given to the genotyper; for
        /// example a cutoff of 20 gives 10.
        /// </summary>
        private void SplitAggregateVcfFiles(List<GatkVariantCallingSet> variantSets)
        {
            foreach (GatkVariantCallingSet variantSet in variantSets)
            {
                float minBaseQuality = 0f;
                if (!variantSet.OutputGenomeVcf)
                {
                    minBaseQuality = Math.Min(10, _variantCallingSettings.Filters.MinimumGQCutoff);
                }
                VcfSplitter splitter = new VcfSplitter(_variantCallingSettings.Filters, minBaseQuality);
                splitter.Split(variantSet.AggregateVcfPath, _sampleIdToSampleVcfPath);
                // Only single-BAM aggregates are deleted here; multi-sample aggregates stay until
                // the end-of-run cleanup, if they are queued there.
                if (!Config.RetainTempFiles && variantSet.BamPaths.Count == 1)
                {
                    Utilities.SafeDelete(variantSet.AggregateVcfPath);
                    string vcfIndexPath = variantSet.AggregateVcfPath + ".idx";
                    Utilities.SafeDelete(vcfIndexPath);
                }
            }
        }

        /// <summary>
        /// Loads manifest target intervals and switches calling to manifest mode. For each
        /// manifest, targets are sorted and overlapping or touching targets on one reference are
        /// merged, then written after the reference .dict header as "intervals_M&lt;n&gt;.picard".
        /// Each sample is then mapped to its manifest by file name. Throws if a sample's manifest
        /// is unknown or has no targets.
        /// </summary>
        public void UseManifests(IntervalSet[] intervalSetsPerManifest)
        {
            IntervalSetsPerManifest = intervalSetsPerManifest;
            int numManifests = intervalSetsPerManifest.Length;
            Dictionary<string, int> manifestPaths = new Dictionary<string, int>();
            _manifestIndexToGenomeIndex = new int[numManifests];

            for (int i = 0; i < numManifests; i++)
            {
                IntervalSet intervals = intervalSetsPerManifest[i];
                manifestPaths[intervals.ManifestName] = i;
                _manifestIndexToGenomeIndex[i] = intervals.GenomeIndex;

                int numIntervals = intervals.TargetIntervals.Count;
                TargetInterval[] orderedIntervals = new TargetInterval[numIntervals];
                int intervalIndex = 0;
                foreach (var interval in intervals.TargetIntervals)
                {
                    orderedIntervals[intervalIndex++] = interval;
                }
                // Sorting uses TargetInterval's own comparison; the merge below compares only
                // neighbours, so it relies on that order grouping each reference with ascending
                // Begin.
                Array.Sort(orderedIntervals);

                LinkedList<TargetInterval> fixedIntervals = new LinkedList<TargetInterval>();
                foreach (var interval in orderedIntervals)
                {
                    fixedIntervals.AddLast(interval);
                }
                //
                // Merge any overlapping target regions into a single region, necessary for GATK+Picard to not explode
                //
                if (fixedIntervals.Count > 1)
                {
                    LinkedListNode<TargetInterval> currentNode = fixedIntervals.First;
                    LinkedListNode<TargetInterval> nextNode = currentNode.Next;
                    while (nextNode != null)
                    {
                        if (currentNode.Value.ReferenceName == nextNode.Value.ReferenceName
                            && currentNode.Value.End >=
                            nextNode.Value.Begin)
                        {
                            currentNode.Value.End = Math.Max(currentNode.Value.End, nextNode.Value.End);
                            fixedIntervals.Remove(nextNode);
                            nextNode = currentNode == null ? null : currentNode.Next;
                        }
                        else
                        {
                            currentNode = currentNode.Next;
                            nextNode = currentNode == null ? null : currentNode.Next;
                        }
                    }
                }
                // Manifest index 0 gets "intervals_M1.picard"; GetIntervalPathForManifest rebuilds
                // the same name to find the file.
                string modifiedIntervalPath = Path.Combine(_outputFolder, string.Format("intervals_M{0}.picard", i + 1));

                // A manifest without a reference path gets no interval file, so its sets are later
                // called without -L restriction.
                if (intervals.ReferencePath != null)
                {
                    string modifiedGenomePath = Path.Combine(Path.GetDirectoryName(intervals.ReferencePath),
                        Path.GetFileNameWithoutExtension(intervals.ReferencePath) + ".dict");
                    File.Copy(modifiedGenomePath, modifiedIntervalPath, true);

                    using (StreamWriter writer = new StreamWriter(modifiedIntervalPath, true))
                    {
                        //
                        // Write out the region file for GATK to use in variant calling
                        //
                        intervalIndex = 1;
                        foreach (TargetInterval interval in fixedIntervals)
                        {
                            // Each row holds reference, begin, end, strand "+" and a name
                            // "target1", "target2" and so on in file order.
                            writer.WriteLine("{0}\t{1}\t{2}\t+\ttarget{3}", interval.ReferenceName, interval.Begin, interval.End, intervalIndex);
                            intervalIndex++;
                        }
                    }

                    // Adding the first path makes the list non-empty, which puts
                    // GetVariantCallingSets and CallVariants into manifest mode.
                    _intervalPathsPerManifest.Add(modifiedIntervalPath);
                }
            }
            //
            // Map samples in the sheet to a manifest index if they can be found
            //
            for (int i = 0; i < _numSamples; i++)
            {
                SampleSheet.Sample sample = _sheet.Samples[i];
                int manifestIndex;
                // Manifests are matched on file name only, so the directory part of the sample's
                // manifest path is ignored.
                if (!manifestPaths.TryGetValue(Path.GetFileName(sample.ManifestFileName), out manifestIndex))
                {
                    throw new ApplicationException(string.Format("ERROR: Unable to find a manifest ({0}) with the associated with the current sample ID ({1}).", sample.ManifestFileName, sample.SampleID));
                }
                _sampleIndexToManifestIndex[i] = manifestIndex;
                // A manifest with no targets for a sample stops the run.
                if(intervalSetsPerManifest[manifestIndex].TargetIntervals.Count == 0)
                {
                    throw new ApplicationException(string.Format("Error: No valid intervals found in manifest {0}.  Please check that the chromosome names in the manifest match those in the reference FASTA file", intervalSetsPerManifest[manifestIndex].ManifestName));
                }
            }
        }

        private string GetIntervalPathForManifest(int manifestIndex)
        {
            // Returns the interval file path only if UseManifests actually wrote it; otherwise
            // null.
            string intervalPath = Path.Combine(_outputFolder, string.Format("intervals_M{0}.picard", manifestIndex + 1));
            return _intervalPathsPerManifest.Contains(intervalPath) ? intervalPath : null;
        }

        private void OnError(string message)
        {
            // Errors and log messages are dropped when no handler was supplied.
            if (Error != null)
                Error(message);
        }

        private void OnLog(string message)
        {
            if (Log != null)
                Log(message);
        }

    }
}
