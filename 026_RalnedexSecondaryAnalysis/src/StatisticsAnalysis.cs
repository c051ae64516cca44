/*
 * Gathers run, tile and sample statistics for a secondary analysis. Accumulators are seeded from
 * run-folder metrics, cluster-count files and the sample sheet. Then one job per sample and
 * chromosome crawls a BAM file, either in process or through an external executable that exchanges
 * serialized input and output files. Worker threads, limited by a semaphore, merge each job's
 * results into shared sample totals using Interlocked calls and locks, while a static cache lends
 * chromosome sequences by use count. The protected steps depend on one another: SetupOverallStats
 * builds the accumulators that the count loaders and jobs fill, and the later steps read the
 * merged totals to write plots, tables, HTML and data-access files.
 */
using System;
using System.IO;
using System.Collections.Generic;
using InterOp.IO.Read;
using System.Threading;
using System.Linq;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Xsl;
using System.Security.Permissions;
using Ralnedex.Common;
using InterOp.Model;
using InterOp.Model.Metrics;
using AnnotateVariants;
using System.Diagnostics.CodeAnalysis;
using SequencingFiles;
using ProtoBuf;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Base class that holds the state shared by the statistics steps. EvaluateWorkflowStatistics
    /// is the workflow entry point, and the base version throws. A subclass therefore overrides it
    /// and calls the protected helpers below in the order its workflow needs.
    /// </summary>
    public class StatisticsAnalysis
    {
        /// <summary>
        /// Signature of the logging and error callbacks passed to the constructor. OnLog and
        /// OnError forward to them only when they are non-null.
        /// </summary>
        public delegate void CallbackLog(string message);

        #region Members

        /// <summary>
        /// Error and Log are the callbacks supplied at construction. OnError and OnLog wrap them
        /// and are what the variant wrapper and worker utilities receive as ErrorHandler delegates.
        /// </summary>
        protected CallbackLog Error;
        protected CallbackLog Log;
        /// <summary>
        /// Sheet supplies sample names, IDs, workflow type, genomes and source run folders. Sheet
        /// sample index i is sample number i + 1 throughout this class, because sample number 0 is
        /// kept for undetermined clusters.
        /// </summary>
        public SequencingFiles.SampleSheet  Sheet;
        public AnalysisInfo TheAnalysisInfo;
        /// <summary>
        /// Run folders listed by the sample sheet. A folder's position in this list is the first
        /// field of every tile key and the index i used when loading its metrics.
        /// </summary>
        protected List<string> SourceRunFolders;
        protected Isis.Shared.AnalysisJobInfo TheJobInfo;
        /// <summary>
        /// Barcode-to-run-folder map handed unchanged to every BAM crawl, either directly or
        /// serialized for the external process.
        /// </summary>
        protected Dictionary<string, int> BarcodeToRunFolderIndex = new Dictionary<string, int>();
        /// <summary>
        /// Tile keys are three space-separated fields, "runFolderIndex lane tile", for example "0 1
        /// 1101". SetupOverallStats builds one PerTileStats per key, and the per-tile code splits
        /// keys on whitespace to recover the fields.
        /// </summary>
        protected HashSet<string> TileKeys = new HashSet<string>();
        /// <summary>
        /// Cycle counts indexed by aligned-read position. Entry 0 is the first aligned read and
        /// entry 1 the second, matching the 1-based keys of CyclesForAlignedRead.
        /// </summary>
        protected List<int> ReadCycles;
        /// <summary>
        /// Taken from the EnableHTTPService configuration flag. When true, coverage and per-cycle
        /// values are also written as data-access files, and EvaluateRunStatistics creates their
        /// folder first.
        /// </summary>
        protected bool SaveDataAccessFiles;
        #endregion


        #region Constructors

        /// <summary>
        /// Stores the shared inputs and reads the source run folders from the sheet. It also
        /// initializes the static VariantStatsWrapper with this instance's log and error
        /// forwarders, the global configuration and the workflow's custom executable paths, so
        /// jobInfo.Workflow must be non-null here.
        /// </summary>
        public StatisticsAnalysis(AnalysisInfo info, Isis.Shared.AnalysisJobInfo jobInfo, SequencingFiles.SampleSheet sheet, CallbackLog log, CallbackLog error, Dictionary<string, int> barcodeToRunFolderIndex, HashSet<string> tileKeys, List<int> readCycles)
        {
            this.TheAnalysisInfo = info;
            this.TheJobInfo = jobInfo;
            this.Sheet = sheet;
            this.Log = log;
            this.Error = error;
            // These arguments replace the empty field initializers, so passing null leaves the
            // fields null.
            this.BarcodeToRunFolderIndex = barcodeToRunFolderIndex;
            this.TileKeys = tileKeys;
            this.SourceRunFolders = sheet.GetSourceRunFolders();
            this.ReadCycles = readCycles;

            SaveDataAccessFiles = IsisConfiguration.GetConfiguration().EnableHTTPService;

            VariantStatsWrapper.InitializeWrapper(
                new ErrorHandler(OnLog),
                new ErrorHandler(OnError),
                IsisConfiguration.GetConfiguration(),
                TheJobInfo.Workflow.WorkflowSettings.CustomExecutablePaths
                );

        }    

        #endregion


        #region Functions

        /// <summary>
        /// Returns whether the sample's "{name}.vcf" in the alignment folder carries annotation
        /// headers. It reads only the leading '#' lines, skipping blank lines and stopping at the
        /// first data line; a missing file gives false. With isIas it looks for a header starting
        /// with a fixed ##annotator= prefix. Otherwise it looks for the exact FC INFO definition or
        /// any INFO definition whose ID is CSQT or CSQ.
        /// </summary>
        protected bool CheckForAnnotations(int sampleIndex, bool isIas = false)
        {
            // This VCF name uses only the sample name, unlike the SV and CNV files, which also
            // carry the S number.
            string fileName = String.Format("{0}.vcf", FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[sampleIndex].Name));
            string filePath = Path.Combine(TheAnalysisInfo.AlignmentFolder, fileName);

            if (!File.Exists(filePath))
                return false;

            using (var vcfFile = new StreamReader(filePath))
            {
                while (true)
                {
                    string line = vcfFile.ReadLine();
                    if (line == null)
                        break;
                    if (line.Length == 0)
                        continue;
                    // The first line that is neither blank nor a header ends the scan, so markers
                    // placed after the header block are never seen.
                    if (line[0] != '#')
                        break;
                    if (isIas)
                    {
                        if (line.StartsWith("##annotator=EldeNoService"))
                            return true;
                    }
                    else
                    {
                        if (line == @"##INFO=<ID=FC,Number=.,Type=String,Description=""Functional Consequence"">")
                            return true;
                        if (line.StartsWith(@"##INFO=<ID=CSQT,"))
                            return true;
                        if (line.StartsWith(@"##INFO=<ID=CSQ,"))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when either "{name}_S{n}.SV.vcf" or "{name}_S{n}.CNV.vcf" (n is sampleIndex
        /// + 1) declares a refseq_gene_id or ensembl_gene_id INFO field in its header block.
        /// Missing files are skipped. The SV file is checked first, and a match there returns
        /// without opening the CNV file.
        /// </summary>
        protected bool CheckForSVAnnotations(int sampleIndex)
        {

            string SVFileName = String.Format("{0}_S{1}.SV.vcf", FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[sampleIndex].Name),
                sampleIndex + 1);
            string CNVFileName = String.Format("{0}_S{1}.CNV.vcf", FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[sampleIndex].Name),
                sampleIndex + 1);

            string SVFilePath = Path.Combine(TheAnalysisInfo.AlignmentFolder, SVFileName);
            string CNVFilePath = Path.Combine(TheAnalysisInfo.AlignmentFolder, CNVFileName);

            List<String> fileList = new List<string>();
            fileList.Add(SVFilePath);
            fileList.Add(CNVFilePath);

            foreach (string filePath in fileList)
            {

                if (File.Exists(filePath))
                {
                    using (var vcfFile = new StreamReader(filePath))
                    {
                        while (true)
                        {

                            string line = vcfFile.ReadLine();

                            if (line == null)
                                break;
                            if (line.Length == 0)
                                continue;
                            if (line[0] != '#')
                                break;
                            if (line.StartsWith(@"##INFO=<ID=refseq_gene_id,"))
                                return true;
                            if (line.StartsWith(@"##INFO=<ID=ensembl_gene_id,"))
                                return true;
                        }
                    }
                }
            }

        
            return false;
        }

        /// <summary>
        /// Fills each sample's summary with variant counts summed over its per-chromosome records
        /// and a length-weighted mean coverage. Sample numbers start at 1 because entry 0 of
        /// overallStats.Samples is for undetermined clusters, and OverallSamples is indexed one
        /// lower. Example: chr1 of length 200 with mean 30 and chr2 of length 100 with mean 60 give
        /// (6000 + 6000) / 300 = 40.
        /// </summary>
        protected void SummarizeStandardPerChromosomeStatsToSample(OverallCommonStats overallStats, Isis.Shared.WorkflowStatistics stats)
        {

            for (int indexOfSample = 1; indexOfSample < overallStats.Samples.Count; indexOfSample++)
            {
                int sampleIndex = indexOfSample - 1;
                long sumLen2CovBases = 0;
                float coverage = 0;

                Isis.Shared.SummarizedSampleStatistics OverallSample = stats.OverallSamples[sampleIndex];
                foreach (Isis.Shared.SampleStatistics ss in stats.GetSampleStatistics(indexOfSample))
                {
                    OverallSample.NumberHeterozygousSNPs += ss.VariantStats.NumberHeterozygousSNPs;
                    OverallSample.NumberHomozygousSNPs += ss.VariantStats.NumberHomozygousSNPs;
                    OverallSample.NumberOfInsertions += ss.VariantStats.NumberOfInsertions;
                    OverallSample.NumberOfDeletions += ss.VariantStats.NumberOfDeletions;
                    // Records without a chromosome still add their variant counts but are left out
                    // of the coverage weighting. Every named chromosome must resolve through
                    // GetGenome, since its length is read directly.
                    if (ss.Chromosome != null)
                    {
                        long currentChromosomeLength = TheAnalysisInfo.GetGenome(ss.GenomeNumber).GetSequence(ss.Chromosome).Length;
                        coverage += ss.SampleCoverage.Mean * currentChromosomeLength;
                        sumLen2CovBases += currentChromosomeLength;
                    }
                }

                // If no record for the sample names a chromosome, both sums are zero and this
                // float division yields NaN rather than throwing.
                OverallSample.WeightedCoverage = coverage / sumLen2CovBases;
                

            }
            // Runs once, after all samples are summed, so whatever records it removes have already
            // contributed to the totals above.
            stats.CleanDummyChromosomeStatsRecords();
        }

        /// <summary>
        /// Copies each sample's merged totals from overallStats.Samples into its summarized
        /// statistics: cluster counts, error and no-call rates, Q30 percentages, quality
        /// histograms, and fragment-length median, robust range and standard deviation. It reads
        /// values that UpdateCrossThreadStatistics merges, so the job threads must have finished.
        /// overallSamples must hold one entry per sheet sample, in sheet order.
        /// </summary>
        protected void PrepareStandardPerSampleStats(OverallCommonStats overallStats, List<Isis.Shared.SummarizedSampleStatistics> overallSamples)
        {
            int read1Length = ReadCycles[0];
            // A single-read run has only one ReadCycles entry, so the read 2 length defaults to 0.
            // That keeps the read 2 error rate at 0 and skips the read 2 no-call and Q30 block
            // below.
            int read2Length = (ReadCycles.Count < 2) ? 0 : ReadCycles[1];

            for (int sampleNumber = 1; sampleNumber < overallStats.Samples.Count; sampleNumber++)
            {
                int index = sampleNumber - 1;
                // osstats is indexed by sample number, while overallSamples and the sheet are
                // indexed one lower.
                OverallSampleStats osstats = overallStats.Samples[sampleNumber];
                Isis.Shared.SummarizedSampleStatistics summarizedStats = overallSamples[index];
                summarizedStats.SampleNumber = sampleNumber;
                summarizedStats.SampleName = Sheet.Samples[index].Name;
                summarizedStats.SampleID = Sheet.Samples[index].SampleID;
                summarizedStats.ClustersAlignedR1 = osstats.TotalClustersAlignedPfr1;
                summarizedStats.ClustersAlignedR2 = osstats.TotalClustersAlignedPfr2;
                summarizedStats.NumberOfClustersPF = osstats.TotalClustersPF;
                summarizedStats.NumberOfClustersRaw = osstats.TotalClustersRaw;

                // The error rate is a percentage of aligned bases. Math.Max(1, …) turns a zero
                // denominator into 1, so a sample without aligned bases reports 0 instead of
                // dividing by zero.
                summarizedStats.ErrorRateR1 = 100f * osstats.TotalErrorsR1 / Math.Max(1, osstats.TotalBasesAlignedR1);
                summarizedStats.ErrorRateR2 = 0;
                if (read2Length > 0)
                    summarizedStats.ErrorRateR2 = 100f * osstats.TotalErrorsR2 / Math.Max(1, osstats.TotalBasesAlignedR2);


                // The no-call rate sums read 1's per-cycle no-call counts and divides by all read
                // 1 bases. Key 1 exists only after some chromosome job added read 1 data in
                // SummarizeSampleChromosomeStatistics, so a sample without such a job keeps its
                // defaults.
                if ((read1Length > 0) && (osstats.TotalNoCallsByReadAndCycle.ContainsKey(1)))
                {
                    float TotalNoCalls = 0;
                    foreach (var cycleNoCalls in osstats.TotalNoCallsByReadAndCycle[1])
                    {
                        TotalNoCalls += cycleNoCalls;
                    }
                    summarizedStats.NoCallRateR1 = (TotalNoCalls * 100) / Math.Max(1, osstats.TotalBasesR1);
                    summarizedStats.PercentQ30AlignedR1 = osstats.GetPercentQ30(1, true);
                }
                if ((read2Length > 0) && (osstats.TotalNoCallsByReadAndCycle.ContainsKey(2)))
                {
                    float TotalNoCalls = 0;
                    foreach (var cycleNoCalls in osstats.TotalNoCallsByReadAndCycle[2])
                    {
                        TotalNoCalls += cycleNoCalls;
                    }
                    summarizedStats.NoCallRateR2 = (TotalNoCalls * 100) / Math.Max(1, osstats.TotalBasesR2);
                    summarizedStats.PercentQ30AlignedR2 = osstats.GetPercentQ30(2, true);
                }
                // TotalQ30BasesR1 and R2 sum every quality bin from 1 upward, and TotalBasesR1 and
                // R2 sum bins 30 and up; bin 0 is in neither. Example: 100 bases at Q20 and 300 at
                // Q35 give PercentQ30R1 = 100 × 300 / 400 = 75.
                long TotalQ30BasesR1 = 0;
                long TotalQ30BasesR2 = 0;
                for (int i = 1; i < osstats.QHistogramR1.Length; i++)
                {
                    TotalQ30BasesR1 += osstats.QHistogramR1[i];
                    TotalQ30BasesR2 += osstats.QHistogramR2[i];
                }
                long TotalQ30Bases = TotalQ30BasesR1 + TotalQ30BasesR2;
                long TotalBasesR1 = 0;
                long TotalBasesR2 = 0;
                for (int i = 30; i < osstats.QHistogramR1.Length; i++)
                {
                    TotalBasesR1 += osstats.QHistogramR1[i];
                    TotalBasesR2 += osstats.QHistogramR2[i];
                }
                long TotalBases = TotalBasesR1 + TotalBasesR2;
                // The per-read percentages guard their denominators with Math.Max(1, …), so a read
                // without bases reports 0.
                summarizedStats.PercentQ30R1 = (100f * TotalBasesR1) / (Math.Max(1, TotalQ30BasesR1));
                summarizedStats.PercentQ30R2 = (100f * TotalBasesR2) / (Math.Max(1, TotalQ30BasesR2));
                // The combined percentage divides without a guard: with both histograms empty it
                // computes 0f / 0 and stores NaN rather than throwing.
                summarizedStats.PercentQ30 = (100f * TotalBases) / (TotalQ30Bases);
                
                
                summarizedStats.QHistogramR1 = osstats.QHistogramR1;
                summarizedStats.QHistogramR2 = osstats.QHistogramR2;
                summarizedStats.QHistogramAlignedR1 = osstats.QHistogramAlignedR1;
                summarizedStats.QHistogramAlignedR2 = osstats.QHistogramAlignedR2;
                // Read number 0 makes GetPercentQ30 pool the read 1 and read 2 aligned histograms.
                summarizedStats.PercentQ30Aligned = osstats.GetPercentQ30(0, true);

                // Fill in FragmentLength fields 
                long total = 0;
                // total is the number of fragments counted over all lengths. The histogram index
                // is the fragment length.
                foreach (int i in osstats.LengthHistogram)
                    total += i;
                // Count through histogram to get target count at 50%, 0.15%, and 99.85% of the length;
                // these correspond to the median, and robust min and max 
                long count = 0;
                // The three statistics start at -1, so the scan can tell "not yet found" from
                // length 0. Each takes the first length at which the running count strictly
                // exceeds its share of total. Example: counts [0, 2, 5, 3] (total 10) give min 1
                // (2 > 0.015), median 2 (7 > 5) and max 3 (10 > 9.985). An empty histogram leaves
                // all three at -1.
                summarizedStats.FragmentLengthMedian = -1;
                summarizedStats.FragmentLengthMin = -1;
                summarizedStats.FragmentLengthMax = -1;

                // prev_mean, q1 and k hold a running mean, sum of squared deviations and count.
                // They are updated one fragment at a time, Welford style, so no second pass over
                // the histogram is needed.
                double prev_mean = 0.0;
                double q1 = 0.0;
                uint k = 0;

                for (int i = 0; i < osstats.LengthHistogram.Length; ++i)
                {
                    count += osstats.LengthHistogram[i];
                    if (summarizedStats.FragmentLengthMedian < 0 && count > 0.5 * total)
                        summarizedStats.FragmentLengthMedian = i;

                    if (summarizedStats.FragmentLengthMin < 0 && count > 0.0015 * total)
                        summarizedStats.FragmentLengthMin = i;

                    if (summarizedStats.FragmentLengthMax < 0 && count > 0.9985 * total)
                        summarizedStats.FragmentLengthMax = i;

                    // Calculate SD directly from robust range only
                    if (count > 0.0015 * total && count < 0.9985 * total)
                    {
                        // A length bin contributes all of its fragments when the running count
                        // after adding it lies strictly inside the robust band. In the example
                        // above, lengths 1 and 2 contribute 7 fragments, and length 3, whose
                        // running count reaches the total, contributes none.
                        for (uint j = 0; j < osstats.LengthHistogram[i]; ++j)
                        {
                            ++k;
                            double delta = i - prev_mean;
                            prev_mean = prev_mean + delta / k;
                            q1 = q1 + delta * (i - prev_mean);
                        }
                    }
                }

                try
                {
                    // The sample variance is q1 / (k - 1). Any exception from this calculation or
                    // the cast to uint leaves the SD at 0.
                    summarizedStats.FragmentLengthSD = (uint)(Math.Sqrt(q1 / (k - 1)));
                }
                catch (Exception)
                { summarizedStats.FragmentLengthSD = 0;  }
            }
        }

        /// <summary>
        /// Forwards to the Error callback if one was supplied. It is also wrapped as an
        /// ErrorHandler for the variant wrapper, the process runner and the FASTQ summary loader.
        /// </summary>
        public void OnError(string message)
        {
            if (Error != null)
                Error(message);
        }

        /// <summary>
        /// Forwards to the Log callback if one was supplied. In-process crawlers and the process
        /// runner log through it.
        /// </summary>
        public void OnLog(string message)
        {
            if (Log != null)
                Log(message);
        }

        /// <summary>
        /// Chooses how many BAM summary jobs run at once. The default is 6, or the processor count
        /// when process-based crawling is enabled and the caller has not disabled it. Under 9 GB of
        /// physical memory the count drops to 2. A positive BamSummaryThreads setting then replaces
        /// the value, and a positive workflow MaximumThreadCount caps it. Example: 16 cores,
        /// processes on, 32 GB, no override and cap 8 give 8.
        /// </summary>
        protected Int32 GetSummaryJobThreadCount(bool disableBamStatsByProcess=false)
        {
            int threads = 6;
            bool enableBamStatsByProcess = !disableBamStatsByProcess && IsisConfiguration.GetConfiguration().EnableBamStatsByProcess;
            if (enableBamStatsByProcess)
            {
                threads = Environment.ProcessorCount;
            }
            if (MachineInfo.TotalPhysicalMemoryGB() < 9)
            {
                threads = 2;
            }
            // This override is applied after the memory rule, so a configured count is used even
            // on a machine with less than 9 GB.
            if (IsisConfiguration.GetConfiguration().BamSummaryThreads > 0)
            {
                threads = IsisConfiguration.GetConfiguration().BamSummaryThreads;
            }
            if (TheJobInfo.Workflow.WorkflowSettings.MaximumThreadCount > 0)
            {
                threads = Math.Min(threads, TheJobInfo.Workflow.WorkflowSettings.MaximumThreadCount);
            }

            if (enableBamStatsByProcess)
            {
                OnLog(String.Format(">>>Collecting BAM stats with processes (launch one process per thread). Process/thread count: {0}", threads));
            }
            else
            {
                OnLog(String.Format(">>>Collecting BAM stats with threads only. Thread count: {0}", threads));
            }
            return threads;
        }

        /// <summary>
        /// Workflow-specific step. The base version always throws, so EvaluateRunStatistics
        /// succeeds only through a subclass that overrides it.
        /// </summary>
        protected virtual void EvaluateWorkflowStatistics() 
        {
            throw new Exception("Error: Unable to evaluate workflow statistics");
        }

        /// <summary>
        /// Does nothing unless job and workflow information are present. When data-access files are
        /// enabled, it creates their folder under the alignment folder before the workflow step
        /// runs, since that step writes into it.
        /// </summary>
        public void EvaluateRunStatistics()
        {
            if (TheJobInfo != null && TheJobInfo.Workflow != null)
            {
                OnLog(String.Format("Evaluating {0} Statistics", Sheet.WorkflowType));

                if (SaveDataAccessFiles)
                {
                    string DAFFolderPath = Isis.Shared.IsisFilePaths.DafFolder(TheAnalysisInfo.AlignmentFolder);

                    if (!Directory.Exists(DAFFolderPath))
                    {
                        Directory.CreateDirectory(DAFFolderPath);
                    }
                }


                EvaluateWorkflowStatistics();
            }
        }

        /// <summary>
        /// Builds one reference GCBias per reported read for a chromosome. It samples about 100,000
        /// evenly spaced positions (stride = length / 100000, at least 1). At each position it
        /// reads as many bases as the read has cycles and adds the window's G/C percentage,
        /// case-insensitive, to that read's reference histogram. Example: 50,000,000 bases give
        /// stride 500, and a 150-base window with 60 G or C adds 40.
        /// </summary>
        protected static Dictionary<int, GCBias> InitializeReferenceGCBiasHistograms(Dictionary<int, int> cyclesForAlignedRead,
                                                                              SequencingFiles.GenomeMetadata.SequenceMetadata sequence,
                                                                              MemoryStream bases, List<int> reportAlignReadNumbers)
        {
            Dictionary<int, GCBias> theResult = new Dictionary<int, GCBias>();

            foreach (int readNumber in reportAlignReadNumbers)
            {
                // cyclesForAlignedRead needs an entry for every reported read; a missing key
                // throws KeyNotFoundException. A repeated read number throws on Add.
                GCBias gcBias = new GCBias(sequence, cyclesForAlignedRead[readNumber]);
                theResult.Add(readNumber, gcBias);
            }

            int stride = (int)(sequence.Length / 100000);
            if (stride < 1) stride = 1;

            for (int position = 0; position < sequence.Length; position += stride)
            {
                foreach (int readNumber in reportAlignReadNumbers)
                {
                    // Each read seeks back to the same position, because window length differs per
                    // read.
                    bases.Seek(position, SeekOrigin.Begin);

                    int numGC = 0;
                    int endCycle = cyclesForAlignedRead[readNumber];
                    for (int i = 0; i < endCycle; i++)
                    {
                        // Past the end of the stream ReadByte returns -1, which matches no case.
                        // Windows that run off the chromosome end therefore count only the bases
                        // present but are still divided by the full cycle count.
                        Char base_ = (Char)bases.ReadByte();

                        switch (base_)
                        {
                            case 'C':
                            case 'G':
                            case 'c':
                            case 'g':
                                numGC++;
                                break;
                        }
                    }
                    theResult[readNumber].AddToReferenceHistogram(100 * numGC / (float)cyclesForAlignedRead[readNumber]);
                }

            }

            return theResult;

        }

        /// <summary>
        /// Creates an empty per-chromosome accumulator with zeroed per-cycle arrays for every
        /// reported read, sized from CyclesForAlignedRead. A repeated read number would throw on
        /// Add.
        /// </summary>
        public SampleChromosomeStatistics PrepareSampleChromosomeStatistics(OverallCommonStats overallStats, String chromosomeName)
        {
            SampleChromosomeStatistics scs = new SampleChromosomeStatistics { ChromosomeName = chromosomeName };
            foreach (int readNumber in TheAnalysisInfo.ReportAlignReadNumbers)
            {
                int cycles = overallStats.CyclesForAlignedRead[readNumber];
                scs.TotalDepthByReadAndCycle.Add(readNumber, new float[cycles]);
                scs.AlignedDepthByReadAndCycle.Add(readNumber, new float[cycles]);
                scs.ErrorCountByReadAndCycle.Add(readNumber, new float[cycles]);
                scs.NoCallCountByReadAndCycle.Add(readNumber, new float[cycles]);
                scs.AlignmentScoreByRead.Add(readNumber, 0.0f);
            }
            return scs;
        }

        /// <summary>
        /// Runs the summary jobs on dedicated threads, at most maximumSimultaneousThreads at once.
        /// A semaphore slot is taken before each start and released when the job ends.
        /// jobsRemaining counts down, and the last finisher sets doneEvent. While waiting, the
        /// calling thread evicts unused chromosomes from the shared cache once a second, then
        /// clears the cache. The cache settings come from the first job's OverallStats, so all jobs
        /// are expected to share one.
        /// </summary>
        protected void InvokeSummaryJobThreads(List<StatisticsThreadArguments> summaryJobs, Int32 maximumSimultaneousThreads)
        {
            if (summaryJobs.Count == 0)
                return;

            //The same ManifestRegionStatistics object and ManifestCoverage object. Is used by all threads
            //So the following fields of region and coverage cannot be touched in the thread delegate function, or we would need locks.
            //Manifest, Regions, RawCoverage,CoverageCache

            Benchmark timer = new Benchmark();

            // GetChromosome reads these statics when it loads a chromosome, so they must be set
            // before any thread starts.
            StatisticsChromosomeCache.ReportAlignReadNumbers = TheAnalysisInfo.ReportAlignReadNumbers;
            StatisticsChromosomeCache.OverallStats = summaryJobs[0].OverallStats;

            // Tack on the exception delegate and reports directory path
            foreach (StatisticsThreadArguments arguments in summaryJobs)
            {
                // Every job reports exceptions through HandleThreadException, which logs them via
                // OnError, and writes process logs under the analysis logging folder.
                arguments.ExceptionDelegate = HandleThreadException;
                arguments.LoggingFolder = TheAnalysisInfo.LoggingFolder;
            }

            // Assembly needs to be fully loaded upfront prior to starting up threads
            Serializer.PrepareSerializer<BamCrawler.BamStatsInputArguments>();
            Serializer.PrepareSerializer<BamCrawler.BamStatsOutputArguments>();

            // The initial count equals the maximum, so the first maximumSimultaneousThreads jobs
            // start at once. Each later job waits for a finishing thread's Release.
            Semaphore jobPool = new Semaphore(maximumSimultaneousThreads, maximumSimultaneousThreads);
            ManualResetEvent doneEvent = new ManualResetEvent(false);
            int jobsRemaining = summaryJobs.Count;

            for (int jobIndex = 0; jobIndex < summaryJobs.Count; jobIndex++)
            {

                jobPool.WaitOne();

                // During launching, doneEvent can be set only by a job whose failure escaped
                // StatisticsThreadStart. After that, no further jobs are started.
                if (doneEvent.WaitOne(0))
                    break;

                var job = summaryJobs[jobIndex];
                // The lambda captures job, a fresh local per iteration, so each thread gets its
                // own arguments rather than the shared loop index.
                Thread thread = new Thread(o =>
                {
                    try
                    {
                        try
                        {
                            this.StatisticsThreadStart(job);
                        }
                        catch (Exception ex)
                        {
                            // StatisticsThreadStart reports its own exceptions through
                            // ExceptionDelegate without rethrowing, so this path only sees
                            // exceptions that escape it, such as one from the delegate or from
                            // unlocking the chromosome. Setting doneEvent stops both launching and
                            // waiting.
                            doneEvent.Set();
                            job.ExceptionDelegate(ex);
                        }
                    }
                    finally
                    {
                        jobPool.Release();
                        // Interlocked.Decrement keeps the count exact across threads, and
                        // whichever thread brings it to zero signals completion.
                        if (Interlocked.Decrement(ref jobsRemaining) <= 0)
                            doneEvent.Set();
                    }
                })
                { Name = String.Format("Job thread {0}", Path.GetFileName(job.OutputFilename)) };
                thread.Start();
            }

            // The loop polls rather than blocking, so it can release cached chromosome sequences
            // whose use count has dropped to zero while jobs are still running.
            while (true)
            {
                if (doneEvent.WaitOne(0))
                    break;

                StatisticsChromosomeCache.ForgetUnusedChromosomes();
                Thread.Sleep(1000);
            }

            // Safe to clear cache now that the threads have completed
            StatisticsChromosomeCache.Clear();

            OnLog(String.Format(">>>Total BAM statistics summary time: {0}", timer.GetElapsedTime()));
        }

        /// <summary>
        /// Flattens amplicon statistics into name and manifest pairs for the external process's
        /// input. Null input gives null.
        /// </summary>
        private List<Tuple<string, string>> GetAmpliconTargetAndManifestNamesForProcess(List<Isis.Shared.AmpliconStatistics> amplicons)
        {
            if (amplicons == null) return null;

            List<Tuple<string, string>> returnVal = new List<Tuple<string, string>>(amplicons.Count);
            foreach (Isis.Shared.AmpliconStatistics ampliconStats in amplicons)
            {
                returnVal.Add(new Tuple<string, string>(ampliconStats.Name, ampliconStats.Manifest));

            }
            return returnVal;
        }

        /// <summary>
        /// Merges the process's manifest coverage into the in-memory array element by element. Both
        /// arrays must be in the same order, and the process array at least as long. If either is
        /// null, nothing is merged.
        /// </summary>
        private void AggregateManfiestCoverageFromProcess(Coverage[] manifestCoverage, Coverage[] processManifestCoverage)
        {
            if ((manifestCoverage == null) || (processManifestCoverage == null))
                return;

            for (int ii = 0; ii < manifestCoverage.Length; ii++)
            {
                manifestCoverage[ii].AggregateFromProcess(processManifestCoverage[ii]);
            }
        }

        /// <summary>
        /// Merges amplicon statistics index by index. The process list must follow the order of the
        /// names that were sent.
        /// </summary>
        private void AggregateAmpliconStatsFromProcess(List<Isis.Shared.AmpliconStatistics> amplicons, List<Isis.Shared.AmpliconStatistics> processAmplicons)
        {
            if (amplicons == null || processAmplicons == null)
                return;

            for (int ii = 0; ii < amplicons.Count; ii++)
            {
                Isis.Shared.AmpliconStatistics ampliconStat = amplicons[ii];
                Isis.Shared.AmpliconStatistics processAmpliconStat = processAmplicons[ii];
                ampliconStat.AggregateFromProcess(processAmpliconStat);
            }
        }

        /// <summary>
        /// Merges per-tile stats returned by the process. A tile key not yet present takes the
        /// process's object itself; an existing one aggregates the process values into its own.
        /// </summary>
        private void AggregateTileStatsFromProcess(Dictionary<string, PerTileStats> overallTileStats, Dictionary<string, PerTileStats> processTileStats)
        {
            if ((overallTileStats == null) || (processTileStats == null))
                return;

            foreach (string key in processTileStats.Keys)
            {
                if (!overallTileStats.ContainsKey(key))
                {
                    overallTileStats[key] = processTileStats[key];
                }
                else
                {
                    overallTileStats[key].AggregateFromProcess(processTileStats[key]);
                }

            }
        }
        
        /// <summary>
        /// Adds one finished job's per-chromosome results into the shared per-sample and run
        /// totals. Many jobs of the same sample run at once, so scalar counters use
        /// Interlocked.Add, and arrays and lists are updated under locks. Nothing is merged when
        /// SummarizeSampleStats is false. Sample numbers index overallStats.Samples directly, so
        /// number 0 is the undetermined entry.
        /// </summary>
        private void UpdateCrossThreadStatistics(StatisticsThreadArguments arguments)
        {
            OverallCommonStats overallStats = arguments.OverallStats;
            Isis.Shared.SampleStatistics sampleStats = arguments.SampleStats;
            SampleChromosomeStatistics scs = arguments.SCS;
            string chromosome = arguments.Chromosome != null ? arguments.Chromosome.Name : "none";
            if (arguments.SummarizeSampleStats)
            {
                // Plot and data stub "{sample}_S{number}_G{genome}_{chromosome}", with "none" as
                // the chromosome for jobs without one.
                string fileNameStub = String.Format("{0}_S{1}_G{2}_{3}", FileCommon.GetStrictFilenameFriendlyName(sampleStats.SampleName), sampleStats.SampleNumber, sampleStats.GenomeNumber, FileCommon.GetChromosomeFilenameFriendlyName(chromosome));

                SummarizeSampleChromosomeStatistics(overallStats, sampleStats, scs, fileNameStub);
                OverallSampleStats overallSampleStats = overallStats.Samples[sampleStats.SampleNumber];
                if (arguments.RegionEnrichment != null && arguments.RegionEnrichment.Regions != null)
                {
                    // The regions list is guarded by locking the sample's OverallSampleStats
                    // object itself. SummarizeSampleChromosomeStatistics locks the same object for
                    // its per-cycle lists.
                    lock (overallSampleStats)
                    {
                        foreach (var region in arguments.RegionEnrichment.Regions)
                        {
                            overallSampleStats.RegionsBySample.Add(region);
                        }     
                    }
                }

                Interlocked.Add(ref overallSampleStats.TotalBasesR1, scs.TotalBasesR1);
                Interlocked.Add(ref overallSampleStats.TotalBasesR2, scs.TotalBasesR2);
                Interlocked.Add(ref overallSampleStats.TotalErrorsR1, scs.TotalErrorsR1);
                Interlocked.Add(ref overallSampleStats.TotalBasesAlignedR1, scs.TotalBasesAlignedR1);
                Interlocked.Add(ref overallSampleStats.TotalErrorsR2, scs.TotalErrorsR2);
                Interlocked.Add(ref overallSampleStats.TotalBasesAlignedR2, scs.TotalBasesAlignedR2);
                for (int i = 0; i < overallSampleStats.LengthHistogram.Length; ++i)
                {
                    // The loop length comes from the sample's 100,000-bin histogram, so the job's
                    // LengthHistogram must have at least that many bins.
                    Interlocked.Add(ref overallSampleStats.LengthHistogram[i],scs.LengthHistogram[i]);
                }

                // The lock on QHistogramAlignedR1 alone guards all four quality histograms updated
                // in the loop. Any other code changing them concurrently must take the same lock.
                lock (overallSampleStats.QHistogramAlignedR1)
                {
                    for (int i = 0; i < overallSampleStats.QHistogramAlignedR1.Length; i++)
                    {
                        overallSampleStats.QHistogramAlignedR1[i] += scs.QHistogramAlignedR1[i];
                        overallSampleStats.QHistogramAlignedR2[i] += scs.QHistogramAlignedR2[i];
                        overallSampleStats.QHistogramR1[i] += scs.QHistogramR1[i];
                        overallSampleStats.QHistogramR2[i] += scs.QHistogramR2[i];
                    }
                }

                lock (overallSampleStats.Read1LengthHistogram)
                {
                    for (int i = 0; i < overallSampleStats.Read1LengthHistogram.Length; i++) { overallSampleStats.Read1LengthHistogram[i] += scs.Read1LengthHistogram[i]; }
                }
                lock (overallSampleStats.Read2LengthHistogram)
                {
                    for (int i = 0; i < overallSampleStats.Read2LengthHistogram.Length; i++) { overallSampleStats.Read2LengthHistogram[i] += scs.Read2LengthHistogram[i]; }
                }

                Interlocked.Add(ref overallSampleStats.ResolvedClusters, scs.ResolvedClusters);
                Interlocked.Add(ref overallSampleStats.DistinctReadPairs, scs.DistinctReadPairs);

                // Run duplicates are resolved clusters minus distinct read pairs; for example,
                // 1,000 resolved with 900 distinct adds 100.
                Interlocked.Add(ref overallStats.TotalDuplicateClusters, scs.ResolvedClusters - scs.DistinctReadPairs);
            }
        }

        /// <summary>
        /// Thread body for one sample-and-chromosome job. With RunProcess it serializes the inputs
        /// to a file, runs the external stats executable with retries, reads back its serialized
        /// output and merges it into the in-memory objects. Otherwise it borrows the chromosome
        /// from the shared cache and crawls the BAM in this process. Either way it then merges into
        /// the shared totals. Exceptions go to ExceptionDelegate, and a borrowed chromosome is
        /// always returned to the cache.
        /// </summary>
        protected void StatisticsThreadStart(object threadArgument)
        {
            StatisticsThreadArguments arguments = (StatisticsThreadArguments)threadArgument;
            StatisticsChromosomeInfo cachedInfo = null;
            try
            {
                string chromosome = arguments.Chromosome == null ? "none" : arguments.Chromosome.Name;

                if (arguments.RunProcess)
                {
                    // The file names append the chromosome name to the BAM path, so concurrent
                    // jobs for different chromosomes of one BAM use distinct files.
                    string serializedInputPath = arguments.BAMPath + String.Format(".CrawlerInput.{0}.dat", chromosome);
                    string serializedOutputPath = arguments.BAMPath + String.Format(".CrawlerOutput.{0}.dat", chromosome);

                    // Only the first ManifestCoverage entry's Manifest is sent. The process's
                    // results are merged back onto the in-memory objects after it returns.
                    BamCrawler.BamStatsInputArguments serializeArg = new BamCrawler.BamStatsInputArguments()
                    {
                        BAMPath = arguments.BAMPath,
                        GenomeName = arguments.SampleStats.GenomeName,
                        GenomeNumber = arguments.SampleStats.GenomeNumber,
                        SampleName = arguments.SampleStats.SampleName,
                        SampleID = arguments.SampleStats.SampleID,
                        SampleNumber = arguments.SampleStats.SampleNumber,
                        Chromosome = arguments.Chromosome,
                        ActualAlignedReadLength = arguments.OverallStats.CyclesForAlignedRead,
                        TileKeys = TileKeys,
                        Aligner = arguments.OverallStats.Aligner,
                        CyclesForAlignedRead = arguments.OverallStats.CyclesForAlignedRead,
                        ReportAlignReadNumbers = TheAnalysisInfo.ReportAlignReadNumbers,
                        BarcodeToRunFolderIndex = BarcodeToRunFolderIndex,
                        RegionEnrichment = arguments.RegionEnrichment,
                        AmpliconTargetAndManifestNames = GetAmpliconTargetAndManifestNamesForProcess(arguments.Amplicons),
                        Manifest = (arguments.ManifestCoverage != null ? arguments.ManifestCoverage[0].Manifest : null)
                    };
                    // The input is written with ProtoBuf's Serializer; FileMode.Create replaces
                    // any existing file of that name.
                    Log(String.Format(">>>Begin serializing BamStats input {0}", serializedInputPath));
                    using (FileStream serializeInputFs = new FileStream(serializedInputPath, FileMode.Create))
                    {
                        Serializer.Serialize(serializeInputFs, serializeArg);
                    }
                    Log(String.Format(">>>Completed serializing BamStats input {0}", serializedInputPath));



                    var unitOfWork = new UnitOfWork();
                    unitOfWork.LoggingFolder = arguments.LoggingFolder;
                    unitOfWork.LoggingStub = String.Format("BamCrawler_S{0}_{1}", arguments.SampleStats.SampleNumber, chromosome);

                    // Under Mono, the executable path is the Mono runtime and the stats executable
                    // becomes its first argument. Otherwise the stats executable is run directly
                    // with the -i and -o file arguments.
                    if (Utilities.IsThisMono())
                    {
                        unitOfWork.CommandLine = String.Format("\"{0}\" -i \"{1}\" -o \"{2}\"",
                                                     Path.Combine(TheAnalysisInfo.ExecutableFolder, "BamStats.exe"), serializedInputPath, serializedOutputPath);
                        unitOfWork.ExecutablePath = Utilities.GetMonoPath();
                    }

                    else
                    {
                        unitOfWork.CommandLine = String.Format("-i \"{0}\" -o \"{1}\"",
                                                   serializedInputPath, serializedOutputPath);
                        unitOfWork.ExecutablePath = Path.Combine(TheAnalysisInfo.ExecutableFolder, "BamStats.exe");
                    }

                    var isisConfig = IsisConfiguration.GetConfiguration();
                    // At most five attempts are made. A failure that throws is logged and retried
                    // while attempts remain, and rethrown on the last one. A run that ends without
                    // throwing stops the loop only when ExitCode is 0. If every attempt returns a
                    // non-zero code without throwing, the loop simply ends and the output file is
                    // still read.
                    int retries = 5;
                    while (retries-- > 0)
                    {
                        try
                        {
                            // Runs the unit of work, with log and error output going to OnLog and
                            // OnError. ExitCode is checked after each attempt.
                            Utilities.DoWorkSingleThread(isisConfig, new ErrorHandler(OnLog), new ErrorHandler(OnError), unitOfWork);
                        }
                        catch
                        {
                            if (retries > 0)
                            {
                                Log(String.Format(">>>BamStats process exited with non zero exit code. Retry process for sample \"{0}\" and chromosome \"{1}\"", arguments.SampleStats.SampleName, arguments.Chromosome.Name));
                            }
                            else
                            {
                                throw;
                            }
                        }
                        if (unitOfWork.ExitCode == 0)
                            break;
                    }



                    Log(String.Format(">>>Begin deserializing BamStats output {0}", serializedOutputPath));
                    BamCrawler.BamStatsOutputArguments deserializeArg;
                    // Opening the output file throws if the process never wrote it, and the catch
                    // below handles that exception.
                    using (FileStream deserializeOutputFs = new FileStream(serializedOutputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        deserializeArg = Serializer.Deserialize<BamCrawler.BamStatsOutputArguments>(deserializeOutputFs);
                    }
                    Log(String.Format(">>>Completed deserializing BamStats output {0}", serializedOutputPath));

                   
                    //Capture output from stderr
                    if (deserializeArg.ErrorMessages != null && deserializeArg.ErrorMessages.Count > 0)
                    {
                        // Errors captured by the process are forwarded line by line after a header
                        // naming its stderr log path. They do not stop the merge.
                        Error(String.Format("Error(s) encountered during BamStats call - see process stderr log at '{0}'.  Details:", unitOfWork.ErrorLogPath));
                        foreach (string msg in deserializeArg.ErrorMessages)
                        {
                            Error(msg);
                        }

                    }
                    // When the process returns regions as null, an empty list is substituted, so
                    // the index loop further down has something to iterate.
                    if (deserializeArg.RegionEnrichment != null && deserializeArg.RegionEnrichment.Regions == null)
                    {
                        // regions are not serialized by process.  Data results are stored in the bam files.
                        deserializeArg.RegionEnrichment.Regions = new List<Isis.Shared.RegionStatistics>();
                    }
                    // Temporary files are kept only when RetainTempFiles is set.
                    if (!isisConfig.RetainTempFiles)
                    { 
                        Utilities.SafeDelete(serializedInputPath);
                        Utilities.SafeDelete(serializedOutputPath);
                    }


                    if (arguments.SampleStats != null)
                    {
                        // The in-memory accumulators are kept and the process results are
                        // aggregated into them, so other holders of these objects see the merged
                        // values.
                        arguments.SampleStats.AggregateFromProcess(deserializeArg.SampleStats);
                    }
                    if (arguments.SCS != null)
                    {
                        arguments.SCS.AggregateFromProcess(deserializeArg.SCS);
                    }
                    if (arguments.OverallStats != null)
                    {
                        AggregateTileStatsFromProcess(arguments.OverallStats.TileStats, deserializeArg.TileStats);
                    }
                    AggregateAmpliconStatsFromProcess(arguments.Amplicons, deserializeArg.Amplicons);
                    AggregateManfiestCoverageFromProcess(arguments.ManifestCoverage, deserializeArg.ManifestCoverage);

                    // The returned regions must be in the same order as the ones sent, because
                    // VariantInfo is copied across by index. The original list must also be at
                    // least as long.
                    if (deserializeArg.RegionEnrichment != null)
                    {
                        for (int idx = 0; idx < deserializeArg.RegionEnrichment.Regions.Count; idx++)
                        {
                            //Cache fields not serialized by process to deserialized object 
                            deserializeArg.RegionEnrichment.Regions[idx].VariantInfo = arguments.RegionEnrichment.Regions[idx].VariantInfo;
                        }
                    }
                    // From here on, the job's RegionEnrichment is the deserialized object, which
                    // UpdateCrossThreadStatistics then adds to the sample's regions.
                    arguments.RegionEnrichment = deserializeArg.RegionEnrichment; //use all other fields of deserialized object
                }

                else
                {
                    // A job without a chromosome crawls with no reference sequence and keeps
                    // whatever reference GC bias its arguments already hold.
                    if (arguments.Chromosome != null)
                    {
                        // the cache stores the reference sequence for one chromosome at a time
                        cachedInfo = StatisticsChromosomeCache.GetChromosome(arguments.Chromosome);
                        arguments.ReferenceGCBiasByRead = cachedInfo.ReferenceGCBiasByRead;
                    }


                    // Jobs can share one SampleChromosomeStatistics. Locking it makes such jobs
                    // crawl one after another, so the crawler's updates to it do not interleave.
                    lock (arguments.SCS)
                    {
                        BamCrawler crawler = new BamCrawler
                            {
                                BAMPath = arguments.BAMPath,
                                SampleStats = arguments.SampleStats,
                                Chromosome = arguments.Chromosome,
                                ReferenceGCBiasByRead = arguments.ReferenceGCBiasByRead,
                                ReferenceSequence = cachedInfo == null ? null : cachedInfo.Sequence,
                                Amplicons = arguments.Amplicons,
                                ManifestCoverage = arguments.ManifestCoverage,
                                SCS = arguments.SCS,
                                RegionEnrichment = arguments.RegionEnrichment,
                                TileStats = arguments.OverallStats.TileStats,
                                Aligner = arguments.OverallStats.Aligner,
                                CyclesForAlignedRead = arguments.OverallStats.CyclesForAlignedRead,
                                ReportAlignReadNumbers = TheAnalysisInfo.ReportAlignReadNumbers,
                                Log = OnLog,
                                BarcodeToRunFolderIndex = BarcodeToRunFolderIndex
                            };

                        crawler.GetStatisticsForSampleAndChromosomeBAM();
                    }
                }


                // Reached only after a successful crawl or process merge. An exception before this
                // point skips merging for that job.
                UpdateCrossThreadStatistics(arguments);
            }
            catch (Exception ex)
            {
                arguments.ExceptionDelegate(ex);
            }
            finally
            {
                // Runs only when GetChromosome returned, so each use-count increment is paired
                // with one decrement and ForgetUnusedChromosomes can later release the sequence.
                if (cachedInfo != null)
                    StatisticsChromosomeCache.UnlockChromosome(arguments.Chromosome.Name);
            }
        }

        /// <summary>
        /// Turns one job's per-chromosome accumulators into sample statistics: error, no-call and
        /// alignment-score averages, GC bias, error-threshold cycles, coverage stats and plots, and
        /// by-cycle plots. It then adds cluster counts and per-cycle arrays into the sample's
        /// shared totals, using locks or Interlocked because it runs on worker threads. The
        /// per-read arrays of sampleStats are indexed by reported-read position 0 and 1, while the
        /// overallStats dictionaries are keyed by 1 and 2.
        /// </summary>
        protected void SummarizeSampleChromosomeStatistics(OverallCommonStats overallStats, Isis.Shared.SampleStatistics sampleStats, SampleChromosomeStatistics scs, string fileNameStub)
        {
            if (overallStats == null)
                throw new ArgumentNullException("overallStats");

            OverallSampleStats samplestats = overallStats.Samples[sampleStats.SampleNumber];

            sampleStats.NumberOfClustersPF = scs.ClustersPf;
            sampleStats.NumberOfClustersRaw = scs.ClustersRaw;


            List<float> cycles = new List<float>();
            List<float> mismatches = new List<float>();
            List<float> noCalls = new List<float>();

            sampleStats.AverageErrorRate[0] = 100f * scs.TotalErrorsR1 / Math.Max(1, scs.TotalBasesAlignedR1);
            sampleStats.AverageNoCallRate[0] = 100f * scs.TotalNoCallsR1 / Math.Max(1, scs.TotalBasesR1);
            // CommonStatisticsCountCycles creates TotalAverageError keys 1 and 2 for each aligned
            // read. The per-key lock keeps concurrent jobs from corrupting a list.
            lock (overallStats.TotalAverageError[1])
            {
                overallStats.TotalAverageError[1].Add(sampleStats.AverageErrorRate[0]);
            }

            if (TheAnalysisInfo.ReportAlignReadNumbers.Count > 1)
            {
                sampleStats.AverageErrorRate[1] = 100f * scs.TotalErrorsR2 / Math.Max(1, scs.TotalBasesAlignedR2);
                sampleStats.AverageNoCallRate[1] = 100f * scs.TotalNoCallsR2 / Math.Max(1, scs.TotalBasesR2);
                lock (overallStats.TotalAverageError[2])
                {
                    overallStats.TotalAverageError[2].Add(sampleStats.AverageErrorRate[1]);
                }
            }

            for (int k = 0; k < TheAnalysisInfo.ReportAlignReadNumbers.Count; k++)
            {
                int readNumber = TheAnalysisInfo.ReportAlignReadNumbers[k];

                // The average alignment score divides the read's summed score by that read's PF
                // clusters. Position 0 uses ClustersPfr1 and any later position uses ClustersPfr2.
                sampleStats.AverageAlignmentScore[k] = scs.AlignmentScoreByRead[readNumber] / Math.Max(1, (k == 0 ? scs.ClustersPfr1 : scs.ClustersPfr2));

                if (scs.GcBiasByRead.ContainsKey(readNumber))
                {
                    sampleStats.GCBias[k] = scs.GcBiasByRead[readNumber].CalculateGCBiasMetric();
                }

                // E01, E03, E05 and E10 record the first 1-based cycle where the per-cycle error
                // fraction exceeds 1%, 3%, 5% and 10%, or 0 if it never does. Example: fractions
                // 0.005, 0.02, 0.04 and 0.2 give E01 = 2, E03 = 3, E05 = 4 and E10 = 4.
                int E01 = 0, E03 = 0, E05 = 0, E10 = 0;
                for (int cycle = 0; cycle < overallStats.CyclesForAlignedRead[readNumber]; cycle++)
                {
                    // Here the rate is a fraction, not a percentage; the plotted values below
                    // multiply by 100.
                    float errorRate = scs.ErrorCountByReadAndCycle[readNumber][cycle] / Math.Max(1, scs.AlignedDepthByReadAndCycle[readNumber][cycle]);

                    if (E01 == 0 && errorRate > 0.01)
                        E01 = cycle + 1;
                    if (E03 == 0 && errorRate > 0.03)
                        E03 = cycle + 1;
                    if (E05 == 0 && errorRate > 0.05)
                        E05 = cycle + 1;
                    if (E10 == 0 && errorRate > 0.1)
                        E10 = cycle + 1;
                }
                sampleStats.E01[k] = E01;
                sampleStats.E03[k] = E03;
                sampleStats.E05[k] = E05;
                sampleStats.E10[k] = E10;

                if (scs.CoverageByRead.ContainsKey(readNumber))
                {
                    sampleStats.SampleCoverageByRead[k] = scs.CoverageByRead[readNumber].GetCoverageStats();
                    
                    scs.CoverageByRead[readNumber].GenerateCoveragePlot(String.Format("{0}.R{1}", fileNameStub, readNumber), TheAnalysisInfo.AlignmentFolder, out sampleStats.CoveragePlotPath[k]);
                    scs.CoverageByRead[readNumber].GenerateErrorCoveragePlot(String.Format("{0}.R{1}", fileNameStub, readNumber), TheAnalysisInfo.AlignmentFolder, out sampleStats.ErrorCoveragePlotPath[k]);
                    
                    // The coverage object is removed once its statistics and plots are taken,
                    // which releases it. A second call on this accumulator then skips the block.
                    scs.CoverageByRead.Remove(readNumber);
                }

                if (scs.GcBiasByRead.ContainsKey(readNumber))
                {

                    scs.GcBiasByRead[readNumber].GenerateGCBiasPlot(String.Format("{0}.R{1}", fileNameStub, readNumber), TheAnalysisInfo.AlignmentFolder, out sampleStats.GCBiasPlotPath[k]);
                }

                // Before a later read's cycles are appended, zero points fill the gap since the
                // previous read. Example: read 1 ends at cycle 150 and read 2 starts at 167, so
                // startCycle = 167 - 151 = 16. Zero points at cycle values 150 through 165 are
                // added, then read 2 from 167.
                if (cycles.Count > 0)
                {
                    int lastCycle = (int)cycles[cycles.Count - 1];
                    int startCycle = overallStats.StartCycleForAlignedRead[readNumber] - (lastCycle + 1);
                    for (int cycle = 0; cycle < startCycle; cycle++)
                    {
                        cycles.Add(cycle + lastCycle);
                        mismatches.Add(0);
                        noCalls.Add(0);
                    }
                }
                // Cycle values are run cycles offset by the read's start cycle, so read 2 is
                // plotted after any index cycles.
                for (int cycle = 0; cycle < overallStats.CyclesForAlignedRead[readNumber]; cycle++)
                {
                    cycles.Add(cycle + overallStats.StartCycleForAlignedRead[readNumber]);
                    mismatches.Add(100f * scs.ErrorCountByReadAndCycle[readNumber][cycle] / Math.Max(1, scs.AlignedDepthByReadAndCycle[readNumber][cycle]));
                    noCalls.Add(100f * scs.NoCallCountByReadAndCycle[readNumber][cycle] / Math.Max(1, scs.TotalDepthByReadAndCycle[readNumber][cycle]));
                }
            }

            Coverage.GeneratePlot(fileNameStub, TheAnalysisInfo.AlignmentFolder, "MismatchByCycle", cycles.ToArray(), mismatches.ToArray(), "Cycle", "Error", out sampleStats.ErrorPlotPath, true, System.Drawing.Color.Red, 20f);
            Coverage.GeneratePlot(fileNameStub, TheAnalysisInfo.AlignmentFolder, "NoCallByCycle", cycles.ToArray(), noCalls.ToArray(), "Cycle", "No Call", out sampleStats.NoCallPlotPath, true, System.Drawing.Color.Blue, 20f);

            // Data-access file name "s_G{genome}.{sample}.{chromosome}.ByPosition.daf", written
            // only when SaveDataAccessFiles is true.
            string daFileName = String.Format(@"s_G{0}.{1}.{2}.ByPosition.daf", sampleStats.GenomeNumber, sampleStats.SampleNumber, FileCommon.GetChromosomeFilenameFriendlyName(scs.ChromosomeName));
            
            string daFolder = Path.Combine(TheAnalysisInfo.AlignmentFolder, DataAccess.DataAccessFilePath);
            
            if (scs.SampleCoverage != null)
            {
                if (SaveDataAccessFiles)
                {
                    scs.SampleCoverage.SaveDataAccessFile(Path.Combine(daFolder, daFileName));
                }
                sampleStats.SampleCoverage = scs.SampleCoverage.GetCoverageStats();
                // Clearing SampleCoverage releases the per-position coverage once its summary has
                // been taken.
                scs.SampleCoverage = null;
            }

            Interlocked.Add(ref samplestats.TotalClustersAlignedPfr1, scs.ClustersPfr1);
            Interlocked.Add(ref samplestats.TotalClustersAlignedPfr2, scs.ClustersPfr2);
            Interlocked.Add(ref samplestats.TotalClustersAlignedPF, scs.ClustersAlignedPf);
            Interlocked.Add(ref samplestats.TotalClustersObserved, scs.ClustersPf);

            Interlocked.Add(ref samplestats.TotalClustersAligned, scs.ClustersAlignedPf);

            // A read's per-cycle lists are created the first time that read appears, zero-filled
            // to this chromosome's cycle count, and then summed element by element. Later
            // chromosomes must therefore not have longer arrays for that read than the first one
            // seen.
            lock (samplestats)
            {
                foreach (int readNumber in scs.ErrorCountByReadAndCycle.Keys)
                {
                    if (!samplestats.TotalErrorsByReadAndCycle.ContainsKey(readNumber))
                    {
                        samplestats.TotalErrorsByReadAndCycle[readNumber] = new List<float>();
                        samplestats.TotalNoCallsByReadAndCycle[readNumber] = new List<float>();
                        samplestats.TotalDepthByReadAndCycle[readNumber] = new List<float>();
                        samplestats.AlignedDepthByReadAndCycle[readNumber] = new List<float>();
                        for (int i = 0; i < scs.ErrorCountByReadAndCycle[readNumber].Length; i++)
                        {
                            samplestats.TotalErrorsByReadAndCycle[readNumber].Add(0);
                            samplestats.TotalNoCallsByReadAndCycle[readNumber].Add(0);
                            samplestats.TotalDepthByReadAndCycle[readNumber].Add(0);
                            samplestats.AlignedDepthByReadAndCycle[readNumber].Add(0);
                        }
                    }
                    for (int i = 0; i < scs.ErrorCountByReadAndCycle[readNumber].Length; i++)
                    {
                        samplestats.TotalErrorsByReadAndCycle[readNumber][i] += scs.ErrorCountByReadAndCycle[readNumber][i];
                        samplestats.TotalNoCallsByReadAndCycle[readNumber][i] += scs.NoCallCountByReadAndCycle[readNumber][i];
                        samplestats.TotalDepthByReadAndCycle[readNumber][i] += scs.TotalDepthByReadAndCycle[readNumber][i];
                        samplestats.AlignedDepthByReadAndCycle[readNumber][i] += scs.AlignedDepthByReadAndCycle[readNumber][i];
                    }
                }
            }
        }

        /// <summary>
        /// Fills CyclesForAlignedRead, StartCycleForAlignedRead and empty TotalAverageError lists,
        /// keyed by aligned-read position j = 1, 2, … rather than run read number. Cycles come from
        /// ReadCycles[j - 1]. The start cycle is 1 plus the used cycles of all run reads before run
        /// read i. Example: run reads of 151, 8, 8 and 151 cycles, with aligned reads {1, 4}, give
        /// starts 1 and 1 + 151 + 8 + 8 = 168.
        /// </summary>
        private void CommonStatisticsCountCycles(OverallCommonStats overallStats)
        {
            int j = 1;
            foreach (int i in TheAnalysisInfo.AlignReadNumbers)
            {
                int cycles = ReadCycles[j - 1];
                overallStats.CyclesForAlignedRead.Add(j, cycles);
                overallStats.TotalAverageError.Add(j, new List<float>());

                int first = 1;
                int k = 0;
                foreach (SequencingFiles.RunInfo.RunInfoRead read in TheJobInfo.RTARunInfo.Run.Reads)
                {
                    // If read number i lies beyond the run's read list, no start cycle is recorded
                    // for j, and later lookups of it throw.
                    if (k + 1 == i)
                    {
                        overallStats.StartCycleForAlignedRead.Add(j, first);
                        break;
                    }
                    first += read.UsedCycleCount;
                    k++;
                }
                j++;
            }
        }

        /// <summary>
        /// Sums sample cluster counts into run totals and derives unaligned counts, unindexed
        /// counts and yields. Where the PF count from cluster-count files disagrees with the count
        /// seen in BAMs, it warns only if both are positive, keeps the larger value, and raises the
        /// raw count to at least PF.
        /// </summary>
        protected void GetTotalCountsFromOverallStats(Isis.Shared.RunStatistics runStats, OverallCommonStats overallStats)
        {
            foreach (OverallSampleStats overallSampleStats in overallStats.Samples)
            {
                if (overallSampleStats.TotalClustersPF != overallSampleStats.TotalClustersObserved)
                {
                    if ((overallSampleStats.TotalClustersObserved > 0) && (overallSampleStats.TotalClustersPF > 0))
                        OnError(String.Format("Warning: Observed {0} clusters for sample number {1}, but we expected {2} clusters.", overallSampleStats.TotalClustersObserved, overallSampleStats.SampleNumber, overallSampleStats.TotalClustersPF));

                    overallSampleStats.TotalClustersPF = Math.Max(overallSampleStats.TotalClustersPF, overallSampleStats.TotalClustersObserved);
                    overallSampleStats.TotalClustersRaw = Math.Max(overallSampleStats.TotalClustersRaw, overallSampleStats.TotalClustersPF);
                }

                // Entry 0 (undetermined clusters) counts toward the run's raw and PF totals but
                // not toward unaligned clusters. It also supplies the unindexed counts below.
                runStats.NumberOfClustersRaw += overallSampleStats.TotalClustersRaw;
                runStats.NumberOfClustersPF += overallSampleStats.TotalClustersPF;
                // OLB does not account for reads that do not match samples
                if (overallSampleStats.SampleNumber > 0)
                {
                    runStats.NumberOfUnalignedClusters += (overallSampleStats.TotalClustersRaw - overallSampleStats.TotalClustersAligned);
                    runStats.NumberOfUnalignedClustersPF += (overallSampleStats.TotalClustersPF - overallSampleStats.TotalClustersAlignedPF);
                }

            }
            runStats.NumberOfUnindexedClusters = overallStats.Samples[0].TotalClustersRaw;
            runStats.NumberOfUnindexedClustersPF = overallStats.Samples[0].TotalClustersPF;
            runStats.NumberOfDuplicateClusters = overallStats.TotalDuplicateClusters;
            // Yield multiplies the run's cluster totals by each reported read's cycles. Example:
            // 1,000,000 PF clusters and two reads of 151 cycles give 302,000,000 PF bases.
            for (int i = 0; i < overallStats.CyclesForAlignedRead.Count; i++)
            {
                if (i < TheAnalysisInfo.ReportAlignReadNumbers.Count)
                {
                    int readNumber = TheAnalysisInfo.ReportAlignReadNumbers[i];
                    runStats.YieldInBasesRaw += runStats.NumberOfClustersRaw * overallStats.CyclesForAlignedRead[readNumber];
                    runStats.YieldInBasesPF += runStats.NumberOfClustersPF * overallStats.CyclesForAlignedRead[readNumber];
                }
            }
        }

        /// <summary>
        /// Computes run-level coverage, error and no-call statistics and the overall per-cycle
        /// mismatch and no-call plots. It builds one point per cycle of each reported read, with
        /// cycleNumber as the offset of the current read in those lists. Per-cycle counts are
        /// summed over all sheet samples (entry 0 skipped) and then turned into percentages. It
        /// calls GetTotalCountsFromOverallStats first. Each record's SampleCoverageByRead must have
        /// an entry for each reported-read position.
        /// </summary>
        protected void GetOverallRunStats(Isis.Shared.RunStatistics runStats, OverallCommonStats overallStats, List<Isis.Shared.SampleStatistics> samples)
        {
            GetTotalCountsFromOverallStats(runStats, overallStats);

            List<float> cycles = new List<float>();
            List<float> mismatches = new List<float>();
            List<float> noCalls = new List<float>();
            List<float> cycleError = new List<float>();
            List<float> cycleDepth = new List<float>();
            int cycleNumber = 0;

            for (int i = 0; i < overallStats.CyclesForAlignedRead.Count; i++)
            {
                if (i < TheAnalysisInfo.ReportAlignReadNumbers.Count)
                {
                    int readNumber = TheAnalysisInfo.ReportAlignReadNumbers[i];

                    for (int j = 0; j < overallStats.CyclesForAlignedRead[readNumber]; j++)
                    {
                        cycles.Add(j + overallStats.StartCycleForAlignedRead[readNumber]);
                        mismatches.Add(0);
                        noCalls.Add(0);
                        cycleError.Add(0);
                        cycleDepth.Add(0);
                    }
                    List<float> errorValues = new List<float>();
                    List<float> noCallValues = new List<float>();
                    for (int k = 0; k < Sheet.Samples.Count; k++)
                    {
                        //skip first one SampleNumber=0 for unassigned
                        OverallSampleStats overALLSample = overallStats.Samples[k + 1];
                        // Each sample gets one error rate and one no-call rate from its aggregate
                        // per-read totals, so the DescriptiveStats below describe the spread
                        // across samples.
                        float basesTotal = readNumber == 1 ? overALLSample.TotalBasesR1 : overALLSample.TotalBasesR2;
                        float errorWithoutRead = 100f * overALLSample.TotalErrorsR1 / Math.Max(1, overALLSample.TotalBasesAlignedR1);
                        if (readNumber == 2)
                        {
                            errorWithoutRead = 100f * overALLSample.TotalErrorsR2 / Math.Max(1, overALLSample.TotalBasesAlignedR2);
                        }

                        float noCallWithoutRead = 0;  
                        if (overALLSample.TotalNoCallsByReadAndCycle.ContainsKey(readNumber))
                        {
                            float sum1 = 0;
                            foreach (var cycleNoCalls in overALLSample.TotalNoCallsByReadAndCycle[readNumber])
                            {
                                sum1 += cycleNoCalls;
                            }
                            noCallWithoutRead = 100.0f * sum1 / Math.Max(1, basesTotal);
                        }
                        errorValues.Add(errorWithoutRead);
                        noCallValues.Add(noCallWithoutRead);
                        if (overALLSample.TotalErrorsByReadAndCycle.ContainsKey(readNumber))
                        {
                            for (int n = 0; n < overallStats.CyclesForAlignedRead[readNumber]; n++)
                            {
                                // The bound check keeps writes inside the lists built for the
                                // reads covered so far.
                                if (n + cycleNumber < mismatches.Count)
                                {
                                    mismatches[n + cycleNumber] += overALLSample.TotalErrorsByReadAndCycle[readNumber][n];
                                    noCalls[n + cycleNumber] += overALLSample.TotalNoCallsByReadAndCycle[readNumber][n];
                                    // cycleError accumulates aligned depth, the denominator for
                                    // the mismatch percentage; cycleDepth accumulates total depth,
                                    // the denominator for no-calls.
                                    cycleError[n + cycleNumber] += overALLSample.AlignedDepthByReadAndCycle[readNumber][n];
                                    cycleDepth[n + cycleNumber] += overALLSample.TotalDepthByReadAndCycle[readNumber][n];
                                }
                            }
                        }
                    }

                    long totalBases = 0;
                    float basesWithSeqBase = 0;
                    foreach (Isis.Shared.SampleStatistics data in samples)
                    {
                        // GenomeNumber is 1-based, while GenomeInfo is indexed from 0.
                        SequencingFiles.GenomeMetadata.SequenceMetadata sequenceMetadata = TheAnalysisInfo.GenomeInfo[data.GenomeNumber - 1].GetSequence(data.Chromosome);
                        // A chromosome missing from the genome metadata gets weight 1. Coverage is
                        // a length-weighted mean across records; for example, means 30 and 60 over
                        // 200 and 100 bases give 40.
                        long bases = (sequenceMetadata == null ? 1 : sequenceMetadata.Length);
                        Isis.Shared.DescriptiveStats readCoverage = data.SampleCoverageByRead[i];
                        totalBases += bases;
                        basesWithSeqBase += readCoverage.Mean * bases;
                    }
                    runStats.OverallCoveragePerRead[i] = basesWithSeqBase / totalBases;
                    runStats.ErrorRate[i] = new Isis.Shared.DescriptiveStats(errorValues.ToArray(), 1);
                    runStats.NoCalls[i] = new Isis.Shared.DescriptiveStats(noCallValues.ToArray(), 1);
                    cycleNumber += overallStats.CyclesForAlignedRead[readNumber];
                }
            }

            long overallBases = 0;
            float overallBasesWithSeqBase = 0;
            foreach (Isis.Shared.SampleStatistics data in samples)
            {
                // Overall coverage skips records without a chromosome. If none has one, the
                // division is 0 / 0 and gives NaN.
                if (data.Chromosome != null)
                {
                    SequencingFiles.GenomeMetadata.SequenceMetadata sequenceMetadata = TheAnalysisInfo.GenomeInfo[data.GenomeNumber - 1].GetSequence(data.Chromosome);
                    long bases = (sequenceMetadata == null ? 1 : sequenceMetadata.Length);
                    overallBases += bases;
                    overallBasesWithSeqBase += data.SampleCoverage.Mean * bases;
                }
            }
            runStats.OverallCoverage = overallBasesWithSeqBase / overallBases;

            for (int i = 0; i < mismatches.Count; i++)
            {
                // Turns the summed counts into percentages per cycle, treating a zero depth as 1.
                mismatches[i] = 100 * mismatches[i] / Math.Max(1, cycleError[i]);
                noCalls[i] = 100.0f * noCalls[i] / Math.Max(1, cycleDepth[i]);
            }

            // Write overall plots to file in the analysis folder
            Coverage.GeneratePlot("Run", TheAnalysisInfo.AlignmentFolder, "OverallMismatchRate", cycles.ToArray(), mismatches.ToArray(), "Cycle", "% Error", out runStats.OverallErrorPlotPath, true, System.Drawing.Color.Red, 20f);
            Coverage.GeneratePlot("Run", TheAnalysisInfo.AlignmentFolder, "OverallNoCallRate", cycles.ToArray(), noCalls.ToArray(), "Cycle", "% No Call", out runStats.OverallNoCallPlotPath, true, System.Drawing.Color.Blue, 20f);

            // The by-cycle data-access file stores the same three series as the plots: cycle,
            // mismatch percent and no-call percent.
            if (SaveDataAccessFiles)
            {
                List<string> fileFields = new List<string>() { "Cycle", "Errors", "NoCalls" };
                Isis.Shared.DataAccessFile overallByCycleDaf = new Isis.Shared.DataAccessFile(Path.Combine(TheAnalysisInfo.AlignmentFolder, DataAccess.OverallByCycleFileName), fileFields);
                float[][] dataFields = new float[fileFields.Count][];
                dataFields[0] = cycles.ToArray();
                dataFields[1] = mismatches.ToArray();
                dataFields[2] = noCalls.ToArray();
                overallByCycleDaf.SaveData(dataFields);
            }
        }

        /// <summary>
        /// Exception handler attached to every job. It logs the full exception text as an error and
        /// does not stop other jobs.
        /// </summary>
        private void HandleThreadException(Exception ex)
        {
            OnError(String.Format("ERROR: An error occurred during statistics analysis: {0}", ex.ToString()));
        }

        /// <summary>
        /// Creates the run accumulator: aligner, cycle layout, one PerTileStats per tile key with
        /// read lengths set, intensity and phasing values from each source run folder's InterOp
        /// data, and one OverallSampleStats per sheet sample plus entry 0 for undetermined
        /// clusters. CommonStatisticsCountCycles must come first, because SetReadLength reads
        /// CyclesForAlignedRead. Metrics for tiles not among TileKeys are ignored.
        /// </summary>
        protected OverallCommonStats SetupOverallStats(AnalysisInfo theAnalysisInfo, Isis.Shared.AnalysisJobInfo theJobInfo)
        {
            OverallCommonStats overallStats = new OverallCommonStats();

            // Without resequencing settings, the aligner keeps its default from
            // OverallCommonStats.
            if (theJobInfo.Workflow.ResequencingSettings != null) { overallStats.Aligner = theJobInfo.Workflow.ResequencingSettings.Aligner; }

            CommonStatisticsCountCycles(overallStats);

            OnLog("Gathering InterOp data");

            List<string> sourceRunFolders = Sheet.GetSourceRunFolders();

            overallStats.TileStats = new Dictionary<string, PerTileStats>();
            foreach (string tileKey in TileKeys)
            {
                // Split() with no arguments splits on whitespace, and field 2 is the tile number.
                string[] fields = tileKey.Split();
                PerTileStats tileStats = new PerTileStats
                {
                    TileNumber = Int32.Parse(fields[2])
                };
                overallStats.TileStats[tileKey] = tileStats;

                foreach (int readNumber in TheAnalysisInfo.ReportAlignReadNumbers)
                {
                    tileStats.SetReadLength(readNumber, overallStats.CyclesForAlignedRead[readNumber]);
                }
            }

            for (int i = 0; i < sourceRunFolders.Count; i++)
            {
                var sourceRunFolder = sourceRunFolders[i];
                var runFolderSource = new InterOp.IO.Read.Source.FileSystemSource(sourceRunFolder, true);

                RunMetrics metrics = null;

                try
                {
                    // LoadRunData reads the folder's metrics. Any exception skips the folder.
                    metrics = InterOpStreamReader.LoadRunData(runFolderSource, null, true, null);
                } 
                catch (Exception e)
                {
                    // A run folder whose metrics cannot be loaded is logged and skipped, so its
                    // tiles have no intensity or phasing data.
                    OnLog(String.Format("Warning - unable to load InterOp files from {0}.  Intensity/phasing/prephasing statistics are not available.  Details: {1}", sourceRunFolder, e));
                    continue;
                }

                HashSet<int> lanes = new HashSet<int>();
                int maxCycle = 0;
                foreach (Read read in metrics.Run.Reads)
                {
                    maxCycle = Math.Max(read.LastCycle, maxCycle);
                }
                // Cycles 1 through the highest last cycle of any read are requested, so
                // intensities also cover index cycles and are keyed by run cycle.
                IEnumerable<int> cycles = Enumerable.Range(1, maxCycle);


                foreach (var corrIntensityCycleMetric in metrics.CorrectedIntensityData.GetMetricsByCycle(cycles))
                {
                    if (!lanes.Contains(corrIntensityCycleMetric.Lane))
                        lanes.Add(corrIntensityCycleMetric.Lane);

                    // The run folder index i in the key is the folder's position in the sample
                    // sheet's list, matching the first field of the tile keys.
                    string key = String.Format("{0} {1} {2}", i, corrIntensityCycleMetric.Lane, corrIntensityCycleMetric.Tile);
                    if (overallStats.TileStats.ContainsKey(key))
                    {
                        PerTileStats tileStats = overallStats.TileStats[key];
                        if (tileStats.CorrectedIntensities == null)
                        {
                            tileStats.CorrectedIntensities = new Dictionary<int, float>();
                        }

                        tileStats.CorrectedIntensities[corrIntensityCycleMetric.Cycle] = (float)corrIntensityCycleMetric.AverageCycleIntensity;

                    }
                }

                // Phasing is read for each lane seen in the intensity data, and for each tile that
                // lane reports which is also in TileStats.
                foreach (int lane in lanes)
                {
                    List<int> tiles = metrics.TileMetricData.GetTiles(lane);

                    foreach (int tile in tiles)
                    {
                        string key = String.Format("{0} {1} {2}", i, lane, tile);
                        if (overallStats.TileStats.ContainsKey(key))
                        {
                            PerTileStats tileStats = overallStats.TileStats[key];
                            foreach (KeyValuePair<int, float> kvp in metrics.TileMetricData.GetMetric(lane, tile).PercentPhasing)
                            {
                                // Phasing and prephasing are stored as fractions (percent / 100),
                                // keyed by run read number. The summary page multiplies them back
                                // by 100.
                                tileStats.PercentPhasing[kvp.Key] = kvp.Value / 100f;
                            }
                            foreach (KeyValuePair<int, float> kvp in metrics.TileMetricData.GetMetric(lane, tile).PercentPrephasing)
                            {
                                tileStats.PercentPrephasing[kvp.Key] = kvp.Value / 100f;
                            }
                        }
                    }
                }
            }

            // The loop runs Samples.Count + 1 times, so Samples[n] belongs to sheet sample n - 1
            // and Samples[0] to undetermined clusters.
            for (int i = 0; i <= Sheet.Samples.Count; i++)
            {
                OverallSampleStats overallSampleStats = new OverallSampleStats { SampleNumber = i };
                overallStats.Samples.Add(overallSampleStats);
            }

            return overallStats;
        }

        /// <summary>
        /// Fits ln(y) against x by least squares over points with y of at least 5, and returns the
        /// implied per-step percentage decay, 100 × (1 − e^slope). sumXY accumulates x, sumX ln y,
        /// sumXX x² and sumY x·ln y, and the slope divides by y.Length. Fewer than two usable
        /// points return 0. Example: y = 100, 90, 81 at x = 1, 2, 3 give slope ln 0.9 and a result
        /// of 10.
        /// </summary>
        private static double LogLinearFit(int[] x, float[] y)
        {
            double sumX = 0, sumY = 0;
            int sumXY = 0;
            int sumXX = 0;
            int count = 0;
            for (int i = 0; i < y.Length; ++i)
            {
                if (y[i] < 5)
                    continue;      // Ignore around and below background level
                count++;
                double lny = Math.Log(y[i]);
                sumXY += x[i];
                sumX += lny;
                sumXX += x[i] * x[i];
                sumY += x[i] * lny;
            }
            if (count < 2)
                return 0;
            double b = (sumY - sumXY * sumX / y.Length) / (sumXX - sumXY * sumXY / y.Length);
            return (100 * (1 - Math.Exp(b)));
        }

        /// <summary>
        /// Copies entries start through end of the intensity array into x and y and fits their
        /// decay. An end beyond the array returns 0. With the 50-entry array built by the summary
        /// code, the ranges 2–10 and 10–20 are always in bounds.
        /// </summary>
        private float CalculateIntensityDecay(double[] averageCycleIntensities, int start, int end)
        {
            if (end > averageCycleIntensities.Length)
                return 0;
            int count = (end - start) + 1;
            int[] x = new int[count];
            float[] y = new float[count];
            for (int i = 0; i < count; i++)
            {
                int k = start + i;
                x[i] = k;
                y[i] = (float)averageCycleIntensities[k];
            }
            double result = LogLinearFit(x, y);
            return (float)result;
        }

        /// <summary>
        /// Aligned cluster count for a tile and read position (0 is read 1, anything else read 2).
        /// An unknown tile key gives 0.
        /// </summary>
        private long GetTileAlignedClusters(OverallCommonStats stats, int readIndex, string key)
        {
            if (!stats.TileStats.ContainsKey(key))
                return 0;
            PerTileStats tileStats = stats.TileStats[key];
            return (readIndex == 0 ? tileStats.ClustersAlignedR1 : tileStats.ClustersAlignedR2);
        }

        /// <summary>
        /// Same lookup for the tile's alignment score, which GetPerTileStats turns into a
        /// per-aligned-cluster average.
        /// </summary>
        private float GetTileAlignmentScore(OverallCommonStats stats, int readIndex, string key)
        {
            if (!stats.TileStats.ContainsKey(key))
                return 0;
            PerTileStats tileStats = stats.TileStats[key];
            return ((float)(readIndex == 0 ? tileStats.AlignmentScoreR1 : tileStats.AlignmentScoreR2));
        }

        /// <summary>
        /// Groups tile keys by run folder and lane into LaneInfo objects, sorted by run folder
        /// index and then lane. Each lane's keys are sorted as strings, so "0 1 10" comes before "0
        /// 1 9" and tile order is lexical, not numeric.
        /// </summary>
        protected LaneInfo[] GetLanes(OverallCommonStats overallStats)
        {
            Dictionary<string, LaneInfo> laneInfos = new Dictionary<string, LaneInfo>();
            foreach (string tileKey in overallStats.TileStats.Keys)
            {
                string[] fields = tileKey.Split();
                int runFolderIndex = Int32.Parse(fields[0]);
                int lane = Int32.Parse(fields[1]);
                string laneKey = String.Format("{0} {1}", fields[0], fields[1]);
                if (!laneInfos.ContainsKey(laneKey))
                {
                    laneInfos[laneKey] = new LaneInfo(runFolderIndex, lane);
                }
                laneInfos[laneKey].TileKeys.Add(tileKey);
            }
            LaneInfo[] lanes = laneInfos.Values.ToArray();
            Array.Sort(lanes);
            foreach (LaneInfo lane in lanes)
            {
                lane.TileKeys.Sort();
            }
            return lanes;
        }

        /// <summary>
        /// Builds the expanded lane summary. For each aligned read and lane, it collects per-tile
        /// raw counts, PF and uniquely aligned percentages, error rates, phasing values, signal
        /// averages and decay figures, then summarises each across the lane's tiles. Every tile in
        /// a lane must have a non-null CorrectedIntensities dictionary.
        /// </summary>
        private void GenerateSummaryPageExpandedLaneSummary(Summary tileSummary, int readCount, LaneInfo[] lanes, OverallCommonStats overallStats)
        {
            tileSummary.ExpandedLaneSummary = new ExpandedLaneSummaryTag
            {
                Reads = new ExpandedLaneSummaryRead[readCount]
            };

            for (int iRead = 0; iRead < readCount; iRead++)
            {
                // readNumber is the run read number and keys the phasing dictionaries. iRead is
                // the 0-based aligned position used for error, alignment and start-cycle lookups.
                int readNumber = TheAnalysisInfo.AlignReadNumbers[iRead];
                ExpandedLaneSummaryRead elsr = new ExpandedLaneSummaryRead { readNumber = iRead + 1 };
                tileSummary.ExpandedLaneSummary.Reads[iRead] = elsr;
                elsr.Lanes = new ExpandedLaneSummaryReadLane[lanes.Length];
                for (int i = 0; i < lanes.Length; i++)
                {
                    LaneInfo lane = lanes[i];
                    elsr.Lanes[i] = new ExpandedLaneSummaryReadLane
                    {
                        laneNumber = lane.LaneNumber
                    };
                    List<float> clusterCountRaws = new List<float>();
                    List<float> clusterPfPercents = new List<float>();
                    List<float> uniquePfPercents = new List<float>();
                    List<float> errorPFs = new List<float>();
                    List<float> phasings = new List<float>();
                    List<float> prephasings = new List<float>();
                    List<float> sigAvgs = new List<float>();
                    List<float> sig2to10 = new List<float>();
                    List<float> sig10to20 = new List<float>();

                    foreach (string tileKey in lane.TileKeys)
                    {
                        PerTileStats tileStats = overallStats.TileStats[tileKey];
                        clusterCountRaws.Add(tileStats.ClusterCount);
                        clusterPfPercents.Add(tileStats.ClusterCount == 0 ? 0 : (100 * tileStats.ClusterCountPF) / ((float)tileStats.ClusterCount));
                        float error = overallStats.GetErrorRate(iRead, tileKey);
                        long uniquelyAlignedPfClusters = GetTileAlignedClusters(overallStats, iRead, tileKey);
                        // Error rates are included only for tiles with aligned clusters, so tiles
                        // with nothing aligned do not pull the lane figure toward zero.
                        if (uniquelyAlignedPfClusters > 0)
                            errorPFs.Add(error);
                        float unqiuePfPercent = (float)(100 * uniquelyAlignedPfClusters) / (float)(Math.Max(1, tileStats.ClusterCountPF));
                        uniquePfPercents.Add(unqiuePfPercent);

                        // Only positive phasing values are kept, and the lane reports their median
                        // rather than a LaneSummaryStat summary.
                        if (tileStats.PercentPhasing.ContainsKey(readNumber) && tileStats.PercentPrephasing.ContainsKey(readNumber))
                        {
                            if (tileStats.PercentPhasing[readNumber] > 0)
                                phasings.Add(tileStats.PercentPhasing[readNumber] * 100f);
                            if (tileStats.PercentPrephasing[readNumber] > 0)
                                prephasings.Add(tileStats.PercentPrephasing[readNumber] * 100f);
                        }

                        // Entry k - start + 1 holds the read's k-th cycle counted from 0, so
                        // entries 1–20 hold the first 20 cycles and the other entries stay 0. The
                        // 2-to-4 average thus covers the read's second to fourth cycles, and the
                        // decay fits use entries 2–10 and 10–20. A cycle missing from the
                        // intensities leaves its entry at 0, which the fit skips as below 5.
                        double[] averageCycleIntensities = new double[50];
                        int start = overallStats.StartCycleForAlignedRead[iRead + 1];
                        for (int k = start; k < start + 20; k++)
                        {
                            if (tileStats.CorrectedIntensities.ContainsKey(k))
                                averageCycleIntensities[k - start + 1] = tileStats.CorrectedIntensities[k];
                        }
                        sigAvgs.Add((float)((averageCycleIntensities[2] + averageCycleIntensities[3] + averageCycleIntensities[4]) / 3.0));
                        sig2to10.Add(CalculateIntensityDecay(averageCycleIntensities, 2, 10));
                        sig10to20.Add(CalculateIntensityDecay(averageCycleIntensities, 10, 20));
                    }

                    float medianPhasing = GetMedian(phasings);
                    float medianPrephasing = GetMedian(prephasings);

                    elsr.Lanes[i].errorPF = LaneSummaryStat.Summarize(errorPFs);
                    elsr.Lanes[i].clusterCountRaw = LaneSummaryStat.Summarize(clusterCountRaws);
                    elsr.Lanes[i].percentClustersPF = LaneSummaryStat.Summarize(clusterPfPercents);
                    elsr.Lanes[i].percentUniquelyAlignedPF = LaneSummaryStat.Summarize(uniquePfPercents);
                    elsr.Lanes[i].phasingApplied  = medianPhasing;
                    elsr.Lanes[i].prephasingApplied = medianPrephasing;
                    elsr.Lanes[i].signalAverage2to4 = LaneSummaryStat.Summarize(sigAvgs);
                    elsr.Lanes[i].signalLoss2to10 = LaneSummaryStat.Summarize(sig2to10);
                    elsr.Lanes[i].signalLoss10to20 = LaneSummaryStat.Summarize(sig10to20);
                }
            }

        }

        /// <summary>
        /// Fills the lane parameter rows: lane number, sample name, genome or manifest label, read
        /// lengths and fixed chastity settings. The sample is the only sample's name, or
        /// "multiple"; it stays unset for an empty sheet. Sheet.GetGenomes must return at least one
        /// genome.
        /// </summary>
        private void GenerateSummaryPageLaneParameterSummary(Summary tileSummary, int readCount, LaneInfo[] lanes, OverallCommonStats overallStats)
        {
            tileSummary.LaneParameterSummary = new Summary.LaneParameterSummaryTag
            {
                Lanes = new Summary.LaneParameterSummaryLane[lanes.Length]
            };
            for (int i = 0; i < lanes.Length; i++)
            {
                LaneInfo lane = lanes[i];
                Summary.LaneParameterSummaryLane laneParameters = new Summary.LaneParameterSummaryLane();
                tileSummary.LaneParameterSummary.Lanes[i] = laneParameters;

                laneParameters.laneNumber = lane.LaneNumber;
                if (Sheet.Samples.Count == 1)
                {
                    laneParameters.sample = Sheet.Samples[0].Name;
                }
                else
                {
                    if (Sheet.Samples.Count > 1)
                        laneParameters.sample = "multiple";
                }
                laneParameters.alignedFlag = 1;
                laneParameters.chastityThreshold = 0.6f;
                string[] genomes = Sheet.GetGenomes(null);
                // Amplicon workflows get the label "manifest (first genome)". Others get the
                // single genome name or "multiple".
                if (Sheet.WorkflowType.ToLowerInvariant() == "amplicon")
                {
                    laneParameters.eland = String.Format("manifest ({0})", genomes[0]);
                }
                else
                {
                    if (genomes.Length > 1)
                        laneParameters.eland = "multiple";
                    else
                        laneParameters.eland = genomes[0];
                }
                // Two aligned reads give "len1,len2". Otherwise only read 1's length is written.
                if (readCount == 2)
                {
                    laneParameters.lengthsList = String.Format("{0},{1}", overallStats.CyclesForAlignedRead[1], overallStats.CyclesForAlignedRead[2]);
                }
                else
                {
                    laneParameters.originalReadLength = overallStats.CyclesForAlignedRead[1];
                }
                laneParameters.purity = "(FAILED_CHASTITY<=1.0)";
                laneParameters.template = laneParameters.eland;
                laneParameters.tileCountRaw = lane.TileKeys.Count;
                laneParameters.type = overallStats.CyclesForAlignedRead.Count == 2 ? "Paired-end" : "Single-end";
            }
        }

        /// <summary>
        /// Writes Summary.xml and its Summary.htm rendering, only when the workflow computes
        /// per-tile stats. It totals chip cluster counts and yield, builds the expanded and
        /// parameter sections through the helpers, and then fills lane results per read and tile
        /// results per lane. The alignment scores shown are per-cluster averages only if
        /// GetPerTileStats has already run.
        /// </summary>
        protected void GenerateSummaryPage(OverallCommonStats overallStats)
        {
            if (!TheJobInfo.Workflow.WorkflowSettings.ComputePerTileStats)
                return;

            OnLog("Generating Summary page");
            int readCount = 1;
            if (overallStats.CyclesForAlignedRead.ContainsKey(2))
                readCount = 2;

            Summary tileSummary = new Summary
            {
                ChipResultsSummary = new ChipResultsSummaryTag(),
                ChipSummary = new ChipSummaryTag
                {
                    ChipID = TheJobInfo.RTARunInfo.Run.Flowcell,
                    Machine = TheJobInfo.RTARunInfo.Run.Instrument,
                    RunFolder = TheJobInfo.RTARunInfo.Run.RunId
                },

                Date = DateTime.Now.ToString()
            };

            LaneInfo[] lanes = GetLanes(overallStats);

            // runLength is the total of aligned cycles, for example 151 + 151 = 302. Chip yield is
            // PF clusters times this length.
            int runLength = overallStats.CyclesForAlignedRead[1];
            if (overallStats.CyclesForAlignedRead.ContainsKey(2))
                runLength += overallStats.CyclesForAlignedRead[2];
            foreach (PerTileStats tileStats in overallStats.TileStats.Values)
            {
                tileSummary.ChipResultsSummary.clusterCountPF += tileStats.ClusterCountPF;
                tileSummary.ChipResultsSummary.clusterCountRaw += tileStats.ClusterCount;
            }
            tileSummary.ChipResultsSummary.yield = tileSummary.ChipResultsSummary.clusterCountPF * runLength;

            GenerateSummaryPageExpandedLaneSummary(tileSummary, readCount, lanes, overallStats);
            GenerateSummaryPageLaneParameterSummary(tileSummary, readCount, lanes, overallStats);

            tileSummary.LaneResultsSummary = new LaneResultsSummaryTag
            {
                Reads = new List<LaneResultsSummaryRead>()
            };

            for (int i = 0; i < readCount; i++)
            {
                LaneResultsSummaryRead laneSummary = new LaneResultsSummaryRead();
                tileSummary.LaneResultsSummary.Reads.Add(laneSummary);
                laneSummary.readNumber = i + 1;
                laneSummary.Lanes = new List<LaneResultsSummaryLane>();
                foreach (LaneInfo lane in lanes)
                {
                    LaneResultsSummaryLane laneResults = new LaneResultsSummaryLane();
                    laneSummary.Lanes.Add(laneResults);
                    laneResults.laneNumber = lane.LaneNumber;

                    List<float> clusterCountRaws = new List<float>();
                    List<float> clusterCountPFs = new List<float>();
                    List<float> percentClusterPFs = new List<float>();
                    List<float> errorPFs = new List<float>();
                    List<float> percentUniquePFs = new List<float>();
                    List<float> percentSignal20to1 = new List<float>();
                    List<float> signal20Percents = new List<float>();
                    List<float> averageScores = new List<float>();
                    long laneCountPF = 0;
                    foreach (string tileKey in lane.TileKeys)
                    {
                        PerTileStats tileStats = overallStats.TileStats[tileKey];
                        clusterCountRaws.Add(tileStats.ClusterCount);
                        clusterCountPFs.Add(tileStats.ClusterCountPF);
                        laneCountPF += tileStats.ClusterCountPF;
                        percentClusterPFs.Add(tileStats.ClusterCount == 0 ? 0 : (100 * tileStats.ClusterCountPF) / ((float)tileStats.ClusterCount));
                        float error = overallStats.GetErrorRate(i, tileKey);
                        long uniquelyAlignedPfClusters = GetTileAlignedClusters(overallStats, i, tileKey);
                        if (uniquelyAlignedPfClusters > 0)
                            errorPFs.Add(error);
                        float unqiuePfPercent = tileStats.ClusterCountPF == 0 ? 0 : (float)(100 * uniquelyAlignedPfClusters) / (float)tileStats.ClusterCountPF;
                        percentUniquePFs.Add(unqiuePfPercent);

                        // Average alignment scores are collected for every tile, including tiles
                        // with nothing aligned.
                        averageScores.Add(GetTileAlignmentScore(overallStats, i, tileKey));


                        int cycle = overallStats.StartCycleForAlignedRead[i + 1];
                        if (tileStats.CorrectedIntensities.ContainsKey(cycle))
                        {
                            float firstCycle = tileStats.CorrectedIntensities[cycle];
                            percentSignal20to1.Add(firstCycle);
                            // This is cycle 20 of the read, or its last cycle if the read is
                            // shorter: start 168 with 151 cycles gives 187, and start 1 with 12
                            // cycles gives 12. The signal is that cycle's intensity as a
                            // percentage of the first cycle's, recorded only when the first is
                            // positive.
                            int cycle20 = overallStats.StartCycleForAlignedRead[i + 1] + Math.Min(20, overallStats.CyclesForAlignedRead[i + 1]) - 1;
                            if (tileStats.CorrectedIntensities.ContainsKey(cycle20) && firstCycle > 0)
                            {
                                float cycle20Value = tileStats.CorrectedIntensities[cycle20];
                                signal20Percents.Add((100 * cycle20Value) / firstCycle);
                            }
                        }

                    }
                    laneResults.signal20AsPctOf1 = LaneSummaryStat.Summarize(signal20Percents);
                    laneResults.clusterCountRaw = LaneSummaryStat.Summarize(clusterCountRaws);
                    laneResults.clusterCountPF = LaneSummaryStat.Summarize(clusterCountPFs);
                    laneResults.percentClustersPF = LaneSummaryStat.Summarize(percentClusterPFs);
                    laneResults.errorPF = LaneSummaryStat.Summarize(errorPFs);
                    // Lane yield is PF clusters times total cycles divided by 1000; for example,
                    // 2,000,000 × 302 / 1000 = 604,000.
                    laneResults.laneYield = laneCountPF * runLength / 1000;
                    laneResults.percentUniquelyAlignedPF = LaneSummaryStat.Summarize(percentUniquePFs);
                    laneResults.FirstCycleSignal = LaneSummaryStat.Summarize(percentSignal20to1);
                    laneResults.averageAlignScorePF = LaneSummaryStat.Summarize(averageScores);

                }
            }

            tileSummary.TileResultsByLane = new TileResultsByLaneTag
            {
                Lanes = new List<TileResultsByLaneLaneTag>()
            };
            foreach (LaneInfo lane in lanes)
            {
                TileResultsByLaneLaneTag tileResultsByLane = new TileResultsByLaneLaneTag();
                tileSummary.TileResultsByLane.Lanes.Add(tileResultsByLane);
                tileResultsByLane.laneNumber = lane.LaneNumber;
                tileResultsByLane.Reads = new TileResultsByLaneRead[readCount];
                for (int i = 0; i < readCount; i++)
                {
                    TileResultsByLaneRead tileResultByLaneAndRead = new TileResultsByLaneRead();
                    tileResultsByLane.Reads[i] = tileResultByLaneAndRead;
                    tileResultByLaneAndRead.readNumber = i + 1;
                    tileResultByLaneAndRead.Tiles = new List<TileResultsByLaneTile>();
                    foreach (string tileKey in lane.TileKeys)
                    {
                        PerTileStats tileStats = overallStats.TileStats[tileKey];
                        TileResultsByLaneTile tile = new TileResultsByLaneTile();
                        tileResultByLaneAndRead.Tiles.Add(tile);
                        tile.tileNumber = tileStats.TileNumber.ToString();
                        tile.clusterCountRaw = tileStats.ClusterCount;
                        // Tile percentages divide by at least 1, so a tile with no clusters
                        // reports 0 instead of failing.
                        tile.percentClustersPF = (100 * tileStats.ClusterCountPF) / ((float)(Math.Max(1, tileStats.ClusterCount)));
                        tile.clusterCountPF = tileStats.ClusterCountPF;
                        long uniquelyAlignedPfClusters = GetTileAlignedClusters(overallStats, i, tileKey);
                        tile.percentUniquelyAlignedPF = (100 * uniquelyAlignedPfClusters) / (float)(Math.Max(1, tileStats.ClusterCountPF));
                        tile.averageAlignScorePF = GetTileAlignmentScore(overallStats, i, tileKey);
                        float error = overallStats.GetErrorRate(i, tileKey);
                        tile.errorPF = error;

                        int cycle = overallStats.StartCycleForAlignedRead[i + 1];
                        if (tileStats.CorrectedIntensities.ContainsKey(cycle))
                        {
                            tile.FirstCycleSignal = tileStats.CorrectedIntensities[cycle];
                            // The tile table uses run cycle start + 19 directly, without the
                            // read-length cap the lane table applies.
                            int cycle20 = overallStats.StartCycleForAlignedRead[i + 1] + 19;
                            if (tileStats.CorrectedIntensities.ContainsKey(cycle20) && tile.FirstCycleSignal > 0)
                            {
                                float cycle20Value = tileStats.CorrectedIntensities[cycle20];
                                tile.signal20AsPctOf1 = (100f * cycle20Value) / tile.FirstCycleSignal;
                            }
                        }
                    }
                    // Sorting uses the tiles' own comparison, so TileResultsByLaneTile must be
                    // comparable, or List.Sort throws.
                    tileResultByLaneAndRead.Tiles.Sort();
                }
            }

            // The pair summary section links the paired-end summary file only if GetPairedEndStats
            // has already written it.
            if (File.Exists(Path.Combine(TheJobInfo.AlignmentFolder, Isis.Shared.ReadPairProperties.SummaryPairedEndFile)))
            {
                tileSummary.PairSummary = new PairSummaryFileTag { fileName = Isis.Shared.ReadPairProperties.SummaryPairedEndFile };
            }

            string summaryXmlPath = Path.Combine(TheAnalysisInfo.AlignmentFolder, "Summary.xml");
            tileSummary.Save(summaryXmlPath);

            XslCompiledTransform transform = new XslCompiledTransform();
            // XsltSettings(true, true) enables the document() function and embedded script for the
            // stylesheet. The stylesheet is Summary.xsl, loaded from this assembly's folder.
            XsltSettings xsltSettings = new XsltSettings(true, true);
            string xslFolder = Utilities.GetAssemblyFolder(typeof(StatisticsAnalysis));
            string xslPath = Path.Combine(xslFolder, "Summary.xsl");
            transform.Load(xslPath, xsltSettings, null);
            string summaryPath = Path.Combine(TheAnalysisInfo.AlignmentFolder, "Summary.htm");
            transform.Transform(summaryXmlPath, summaryPath);
        }

        /// <summary>
        /// Returns the median of values, sorting the caller's list in place; an empty list gives 0.
        /// Example: 3, 1, 2, 4 sorts to 1, 2, 3, 4, the middle index is 1, and the result is (2 +
        /// 3) / 2 = 2.5.
        /// </summary>
        private float GetMedian(List<float> values)
        {
            if (values.Count < 1)
                return 0;
            values.Sort();
            int middle = (values.Count - 1) / 2;
            if (values.Count % 2 == 1)
            {
                return values[middle];
            }
            return (values[middle] + values[middle + 1]) / 2;
        }

        /// <summary>
        /// Finalises per-tile figures when per-tile stats are enabled. Alignment scores become
        /// per-aligned-cluster averages, cluster counts are reconciled with those seen in BAMs, and
        /// per-cycle error and no-call counts are converted in place to percentages while being
        /// written to a CSV. Tile plots and Mismatch.htm are then made from the converted values.
        /// Because the conversion happens in place, this must run only once.
        /// </summary>
        protected void GetPerTileStats(OverallCommonStats overallStats)
        {
            if (!TheJobInfo.Workflow.WorkflowSettings.ComputePerTileStats)
                return;

            string[] key1 = overallStats.TileStats.Keys.ToArray();
            foreach (string key in key1)
            {
                PerTileStats perTileStats = overallStats.TileStats[key];
                // Dividing by at least 1 leaves a zero score for tiles with no aligned clusters.
                perTileStats.AlignmentScoreR1 /= Math.Max(1, perTileStats.ClustersAlignedR1); 
                perTileStats.AlignmentScoreR2 /= Math.Max(1, perTileStats.ClustersAlignedR2);
            }


            if (TheAnalysisInfo.ReportAlignReadNumbers.Count > 0)
            {
                // This file is used by the LabQC PostRunQC analysis script
                using (StreamWriter perTileErrorFile = new StreamWriter(Path.Combine(TheAnalysisInfo.AlignmentFolder, "ErrorsAndNoCallsByLaneTileReadCycle.csv")))
                {
                    // CSV columns: run folder index, lane, tile, read number, 1-based cycle within
                    // the read, error percent and no-call percent, each percent with two decimals.
                    perTileErrorFile.WriteLine("#RunFolder,Lane,Tile,Read,Cycle,PercError,PercNoCall");
                    string[] keys = overallStats.TileStats.Keys.ToArray();
                    Array.Sort(keys);
                    foreach (string key in keys)
                    {

                        string[] fields = key.Split();
                        string runFolder = fields[0];
                        string lane = fields[1];
                        string tile = fields[2];
                        PerTileStats tileInfo = overallStats.TileStats[key];

                        // When the files gave no PF or raw count (0), the count observed in BAMs
                        // is used instead. Observing more clusters than PF is reported as an
                        // integrity error, and the PF count is left as it is.
                        if (tileInfo.ClusterCountPF != tileInfo.ClustersObserved)
                        {
                            if (tileInfo.ClustersObserved > tileInfo.ClusterCountPF)
                            {
                                OnError(string.Format("Integrity check error: Saw {0} clusters in .bam file(s) for tile {1}, but tile had {2} clusters PF", tileInfo.ClustersObserved, key, tileInfo.ClusterCountPF));
                            }

                            // Old RTA and old demultiplexing don't provide PF information, so if those are not available, use what we've observed
                            if (tileInfo.ClusterCountPF == 0)
                                tileInfo.ClusterCountPF = tileInfo.ClustersObserved;
                            if (tileInfo.ClusterCount == 0)
                                tileInfo.ClusterCount = tileInfo.ClustersObserved;
                        }

                        // Tiles without PF clusters get no CSV rows, and reads without aligned
                        // clusters on a tile are skipped.
                        if (tileInfo.ClusterCountPF <= 0)
                        {
                            continue;
                        }

                        foreach (int readNumber in TheAnalysisInfo.ReportAlignReadNumbers)
                        {
                            float alignedClusters = readNumber == 1 ? tileInfo.ClustersAlignedR1 : tileInfo.ClustersAlignedR2;
                            if (alignedClusters <= 0)
                            {
                                continue;
                            }

                            for (int cycle = 0; cycle < overallStats.CyclesForAlignedRead[readNumber]; cycle++)
                            {
                                string s = runFolder + "," + lane + "," + tile + "," + readNumber + "," + (cycle + 1) + ",";
                                // The percentages overwrite the count arrays: errors over aligned
                                // depth and no-calls over total depth, each treating a zero depth
                                // as 1. Example: 3 errors at aligned depth 600 become 0.50.
                                float div = readNumber == 1 ? tileInfo.AlignedDepthR1[cycle] : tileInfo.AlignedDepthR2[cycle];
                                div = Math.Max(1, div);
                                if (readNumber == 1)
                                {
                                    tileInfo.ErrorsR1[cycle] = (tileInfo.ErrorsR1[cycle] * 100.0f) / div;
                                    s += tileInfo.ErrorsR1[cycle].ToString("F2") + ",";
                                }
                                else
                                {
                                    tileInfo.ErrorsR2[cycle] = (tileInfo.ErrorsR2[cycle] * 100.0f) / div;
                                    s += tileInfo.ErrorsR2[cycle].ToString("F2") + ",";
                                }
                                div = readNumber == 1 ? tileInfo.TotalDepthR1[cycle] : tileInfo.TotalDepthR2[cycle];
                                div = Math.Max(1, div);
                                if (readNumber == 1)
                                {
                                    tileInfo.NoCallsR1[cycle] = (tileInfo.NoCallsR1[cycle] * 100.0f) / div;
                                    s += tileInfo.NoCallsR1[cycle].ToString("F2") + ",";
                                }
                                else
                                {
                                    tileInfo.NoCallsR2[cycle] = (tileInfo.NoCallsR2[cycle] * 100.0f) / div;
                                    s += tileInfo.NoCallsR2[cycle].ToString("F2") + ",";
                                }
                                perTileErrorFile.WriteLine(s);
                            }
                        }
                    }

                    GenerateTileErrorPlots(overallStats);
                    GenerateTileErrorHTM(overallStats);
                }
            }
        }

        /// <summary>
        /// Writes a mismatch plot and a no-call plot per tile, named from the stub
        /// "s_{runFolder}_{lane}_{tile}". Cycles are numbered 1, 2, 3 … consecutively across the
        /// reported reads, ignoring index-read gaps. The plots show whatever the tile arrays hold
        /// at call time, which is percentages after GetPerTileStats.
        /// </summary>
        private void GenerateTileErrorPlots(OverallCommonStats overallStats)
        {
            foreach (string key in overallStats.TileStats.Keys)
            {
                string[] bits = key.Split();
                int lane = int.Parse(bits[1]);
                int tile = int.Parse(bits[2]);
                string fileNameStub = String.Format("s_{0}_{1}_{2}", bits[0], lane, tile);
                List<float> cycles = new List<float>();
                List<float> mismatches = new List<float>();
                int j = 0;
                for (int i = 0; i < TheAnalysisInfo.ReportAlignReadNumbers.Count; i++)
                {
                    float[] values = (i == 0 ? overallStats.TileStats[key].ErrorsR1 : overallStats.TileStats[key].ErrorsR2);
                    foreach (var value in values)
                    {
                        j++;
                        cycles.Add(j);
                        mismatches.Add(value);
                    }
                }
                string mismatchFilePath;
                Coverage.GeneratePlot(fileNameStub, TheAnalysisInfo.AlignmentFolder, "MismatchByCycle", cycles.ToArray(), mismatches.ToArray(), "Cycle", "Mismatch", out mismatchFilePath, true, System.Drawing.Color.Red, 20f);

                List<float> cycles1 = new List<float>();
                List<float> noCalls = new List<float>();
                j = 0;
                for (int i = 0; i < TheAnalysisInfo.ReportAlignReadNumbers.Count; i++)
                {
                    float[] values = (i == 0 ? overallStats.TileStats[key].NoCallsR1 : overallStats.TileStats[key].NoCallsR2);
                    foreach (var value in values)
                    {
                        j++;
                        cycles1.Add(j);
                        noCalls.Add(value);
                    }
                }
                string noCallFilePath;
                Coverage.GeneratePlot(fileNameStub, TheAnalysisInfo.AlignmentFolder, "NoCallByCycle", cycles1.ToArray(), noCalls.ToArray(), "Cycle", "NoCall", out noCallFilePath, true, System.Drawing.Color.Blue, 20f);
            }
        }

        /// <summary>
        /// Writes Mismatch.htm: a table with one row per tile number and one column per run folder
        /// and lane. Each cell holds thumbnails linked to that tile's plots, or is empty when the
        /// combination has no tile. Columns are labelled with the "runFolder lane" pair, for
        /// example "Lane 0 1".
        /// </summary>
        private void GenerateTileErrorHTM(OverallCommonStats overallStats)
        {
            List<string> lanes = new List<string>();
            List<int> tiles = new List<int>();
            foreach (string key in overallStats.TileStats.Keys)
            {
                string[] fields = key.Split();
                string lane = String.Format("{0} {1}", fields[0], fields[1]);
                int tile = int.Parse(fields[2]);
                if (!lanes.Contains(lane))
                    lanes.Add(lane);
                if (!tiles.Contains(tile))
                    tiles.Add(tile);
            }
            lanes.Sort();
            tiles.Sort();

            string htmFile = Path.Combine(TheAnalysisInfo.AlignmentFolder, "Mismatch.htm");
            string title = TheJobInfo.RTARunInfo.Run.RunId;

            using (StreamWriter htm = new StreamWriter(htmFile))
            {
                htm.WriteLine("<html>");
                htm.WriteLine("<head>");
                htm.WriteLine(String.Format("<!--RUN_TIME {0} {1}-->", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                htm.WriteLine("</head>");

                htm.WriteLine(String.Format("<title>{0} Errors</title>", title));
                htm.WriteLine(String.Format("<h1 align=\"center\">{0} All</h1>", title));

                htm.WriteLine("<body>");
                htm.WriteLine("<table border=\"1\" cellpadding=\"5\">");

                htm.WriteLine("<tr>");
                htm.WriteLine("<td><b>Tile</b></td>");
                foreach (string lane in lanes)
                    htm.WriteLine(String.Format("<td><b>Lane {0}</b></td>", lane));
                htm.WriteLine("</tr>");

                foreach (int tile in tiles)
                {
                    htm.WriteLine("<tr>");
                    htm.WriteLine(String.Format("<td><b>{0}</b></td>", tile));
                    foreach (string lane in lanes)
                    {
                        string[] f = lane.Split();
                        string key = String.Format("{0} {1} {2}", f[0], f[1], tile);
                        if (!overallStats.TileStats.ContainsKey(key))
                        {
                            htm.WriteLine("<td></td>");
                            continue;
                        }
                        // These image paths must match what Coverage.GeneratePlot produces for the
                        // same stub and plot name under a Plots folder.
                        string mismatchImage = String.Format("Plots/s_{0}_{1}_{2}_MismatchByCycle.png", f[0], f[1], tile);
                        string noCallImage = String.Format("Plots/s_{0}_{1}_{2}_NoCallByCycle.png", f[0], f[1], tile);
                        htm.WriteLine(String.Format("<td><a href=\"{0}\"> <img height=84 width=84 src=\"{0}\"></a> <br> <a href=\"{1}\"> <img height=84 width=84 src=\"{1}\"></a></td>", mismatchImage, noCallImage));
                    }
                    htm.WriteLine("</tr>");
                }

                htm.WriteLine("</table>");
                htm.WriteLine("</body>");
                htm.WriteLine("</html>");
            }
        }

        /// <summary>
        /// For runs with exactly two aligned reads, reads every PairStatistics.xml per genome and
        /// combines them per genome and overall. It saves the overall result to the paired-end
        /// summary file and stores it on runStats. It returns the per-genome results, or an empty
        /// list for other read counts or when no files are found.
        /// </summary>
        protected List<Isis.Shared.ReadPairProperties> GetPairedEndStats(Isis.Shared.RunStatistics runStats)
        {
            List<Isis.Shared.ReadPairProperties> returnVal = new List<Isis.Shared.ReadPairProperties>();
            List<Isis.Shared.ReadPairProperties> genomeReadPairProperties = new List<Isis.Shared.ReadPairProperties>();

            if (TheAnalysisInfo.AlignReadNumbers.Count != 2)
                return returnVal;

            for (int i = 0; i < TheAnalysisInfo.GenomeFolders.Length; i++)
            {
                int genomeNumber = i + 1;
                List<Isis.Shared.ReadPairProperties> tileGroupReadPairProperties = new List<Isis.Shared.ReadPairProperties>();
                // Looks for files matching "s*_G{n}*.PairStatistics.xml" in the alignment folder.
                // Files that deserialize to null are skipped.
                string[] pairStatisticsFilePaths = Directory.GetFiles(TheAnalysisInfo.AlignmentFolder, String.Format("s*_G{0}*.PairStatistics.xml", genomeNumber));
                foreach (string pairStatisticsPath in pairStatisticsFilePaths)
                {
                    Isis.Shared.ReadPairProperties pairProperties = Isis.Shared.ReadPairProperties.Deserialize(pairStatisticsPath);
                    if (pairProperties != null)
                    {
                        pairProperties.GenomeNumber = genomeNumber;
                        tileGroupReadPairProperties.Add(pairProperties);
                        returnVal.Add(pairProperties);
                    }
                }

                Isis.Shared.ReadPairProperties genomeReadPairProperty = CombineReadPairProperties(tileGroupReadPairProperties);
                
                // A genome adds a combined entry whenever files matched. If all of them were
                // unreadable, that entry is an empty ReadPairProperties.
                if(pairStatisticsFilePaths != null && pairStatisticsFilePaths.Length > 0)
                    genomeReadPairProperties.Add(genomeReadPairProperty);
            }

            if (genomeReadPairProperties.Count > 0)
            {
                // The overall figure combines all individual files directly, not the per-genome
                // results.
                Isis.Shared.ReadPairProperties combined = CombineReadPairProperties(returnVal);
                combined.Serialize(Path.Combine(TheJobInfo.AlignmentFolder, Isis.Shared.ReadPairProperties.SummaryPairedEndFile));
                runStats.OverallPairStatistics = combined;
            }

            return genomeReadPairProperties;
        }

        /// <summary>
        /// Combines per-tile-group pair statistics. Counts and orientation tallies are summed,
        /// insert-size figures are averaged weighted by ClustersUsedToComputeInsert, and
        /// percentages are weighted by ClustersTotal. Descriptive fields come from the first item.
        /// An empty list gives a fresh default object, and a one-item list returns that same item.
        /// Example: medians 300 and 400 with weights 100 and 300 give (30,000 + 120,000) / 400 =
        /// 375.
        /// </summary>
        private Isis.Shared.ReadPairProperties CombineReadPairProperties(List<Isis.Shared.ReadPairProperties> tileGroupPairProperties)
        {
            Isis.Shared.ReadPairProperties result = new Isis.Shared.ReadPairProperties();

            if (tileGroupPairProperties.Count == 0)
                return result;

            if (tileGroupPairProperties.Count == 1)
                return tileGroupPairProperties[0];

            if (tileGroupPairProperties.Count > 0)
            {
                result.GenomeNumber = tileGroupPairProperties[0].GenomeNumber;
                result.ControlParametersUsed = tileGroupPairProperties[0].ControlParametersUsed;
                result.Length = tileGroupPairProperties[0].Length;
                result.Orientation.Nominal = tileGroupPairProperties[0].Orientation.Nominal;
            }

            foreach (Isis.Shared.ReadPairProperties tileProperties in tileGroupPairProperties)
            {
                int weight = tileProperties.Pairs.ClustersUsedToComputeInsert;
                result.InsertSize.HighSD += weight * tileProperties.InsertSize.HighSD;
                result.InsertSize.LowSD += weight * tileProperties.InsertSize.LowSD;
                result.InsertSize.Max += weight * tileProperties.InsertSize.Max;
                result.InsertSize.Median += weight * tileProperties.InsertSize.Median;
                result.InsertSize.Min += weight * tileProperties.InsertSize.Min;

                weight = tileProperties.Pairs.ClustersTotal;

                result.Orientation.Fm += tileProperties.Orientation.Fm;
                result.Orientation.Fp += tileProperties.Orientation.Fp;

                result.Orientation.NominalOrientationButLargeInsert += tileProperties.Orientation.NominalOrientationButLargeInsert;
                result.Orientation.NominalOrientationButLargeInsertPercent += weight * tileProperties.Orientation.NominalOrientationButLargeInsertPercent;

                result.Orientation.NominalOrientationButSmallInsert += tileProperties.Orientation.NominalOrientationButSmallInsert;
                result.Orientation.NominalOrientationButSmallInsertPercent += weight * tileProperties.Orientation.NominalOrientationButSmallInsertPercent;

                result.Orientation.NominalOrientationPercent += weight * tileProperties.Orientation.NominalOrientationPercent;

                result.Orientation.Rp += tileProperties.Orientation.Rp;
                result.Orientation.Rm += tileProperties.Orientation.Rm;

                result.Reads.Read1SingleAlignmentFound.Read2SingleAlignmentFound.UniquePairedAlignment += tileProperties.Reads.Read1SingleAlignmentFound.Read2SingleAlignmentFound.UniquePairedAlignment;

                result.Pairs.ClustersPassedFiltering += tileProperties.Pairs.ClustersPassedFiltering;
                result.Pairs.ClustersTotal += tileProperties.Pairs.ClustersTotal;
                result.Pairs.ClustersUsedToComputeInsert += tileProperties.Pairs.ClustersUsedToComputeInsert;
                result.Pairs.InitialUniquePairsPercent += weight * tileProperties.Pairs.InitialUniquePairsPercent;
            }

            // The weighted sums are divided only when their total weight is positive; otherwise
            // they are left as the raw weighted sums.
            if (result.Pairs.ClustersUsedToComputeInsert > 0)
            {
                result.InsertSize.HighSD /= result.Pairs.ClustersUsedToComputeInsert;
                result.InsertSize.LowSD /= result.Pairs.ClustersUsedToComputeInsert;
                result.InsertSize.Max /= result.Pairs.ClustersUsedToComputeInsert;
                result.InsertSize.Median /= result.Pairs.ClustersUsedToComputeInsert;
                result.InsertSize.Min /= result.Pairs.ClustersUsedToComputeInsert;
            }

            if (result.Pairs.ClustersTotal > 0)
            {
                result.Orientation.NominalOrientationButLargeInsertPercent /= result.Pairs.ClustersTotal;
                result.Orientation.NominalOrientationButSmallInsertPercent /= result.Pairs.ClustersTotal;
                result.Orientation.NominalOrientationPercent /= result.Pairs.ClustersTotal;
                result.Pairs.InitialUniquePairsPercent /= result.Pairs.ClustersTotal;
            }

            return result;
        }



        /// <summary>
        /// Loads per-sample and per-tile cluster counts. It prefers FastqSummary*.txt files in the
        /// run folder's Data/Intensities/BaseCalls, and otherwise counts clusters from filter and
        /// demultiplexing files. TileStats must already exist, so SetupOverallStats comes first.
        /// </summary>
        protected void LoadSampleClusterCounts(OverallCommonStats overallStats)
        {
            string[] summaryFiles = null;
            string baseCallPath = Path.Combine(TheJobInfo.RunFolder, "Data", "Intensities", "BaseCalls");
            if (Directory.Exists(baseCallPath))
            {
                summaryFiles = Directory.GetFiles(baseCallPath, "FastqSummary*.txt");
            }
            if (summaryFiles != null && summaryFiles.Length > 0)
            {
                LoadSampleClusterCountsFromFASTQSummary(overallStats, summaryFiles);
            }
            else // This is the old method to count clusters if FastqSummary.txt files don't exist (e.g. in older version of demux much older RTA)
            {
                LoadSampleClusterCountsFromDemuxFiles(overallStats);
            }
            Console.WriteLine("LoadSampleClusterCounts complete");
        }

        /// <summary>
        /// For each summary file, takes the run folder and lane from the file name. Each
        /// tile-and-sample entry adds raw and PF read counts to the sample, when its number is
        /// within Samples, and to the tile, when its key "runFolder-1 lane tile" exists. A name
        /// that fails to parse gives -1 for both, so no tile matches but sample counts are still
        /// added.
        /// </summary>
        protected void LoadSampleClusterCountsFromFASTQSummary(OverallCommonStats overallStats, string[] summaryFiles)
        {
            foreach (string file in summaryFiles)
            {
                int runfolder = 0;
                int laneNumber = GetLaneFromSummaryFileName(new FileInfo(file).Name, out runfolder);
                Dictionary<string, FastqSummary> summaries = FastqGenerator.LoadFastqSummary(file, new ErrorHandler(this.OnError));
                foreach (KeyValuePair<string, FastqSummary> kvp in summaries)
                {
                    FastqGenerator.SortedTileSample fts = new FastqGenerator.SortedTileSample(kvp.Key);
                    string key = String.Format("{0} {1} {2}", (runfolder-1), laneNumber, fts.TileNumber);
                    if (overallStats.Samples.Count > fts.SampleNumber)
                    {
                        overallStats.Samples[fts.SampleNumber].TotalClustersRaw += kvp.Value.NumberReadsRaw;
                        overallStats.Samples[fts.SampleNumber].TotalClustersPF += kvp.Value.NumberReadsPF;
                    }
                    if (overallStats.TileStats.ContainsKey(key))
                    {
                        overallStats.TileStats[key].ClusterCount += kvp.Value.NumberReadsRaw;
                        overallStats.TileStats[key].ClusterCountPF += kvp.Value.NumberReadsPF;
                    }
                }
            }
        }

        /// <summary>
        /// Fallback count from per-tile filter files: each tile's raw count is the number of filter
        /// entries, and its PF count the passing ones. When a demultiplexing file exists, each
        /// cluster's 1-based sample index sends it to that sample, while 0 or an index beyond the
        /// sheet sends it to entry 0. Example with two sheet samples: index 2 counts for
        /// Samples[2], index 3 for Samples[0].
        /// </summary>
        protected void LoadSampleClusterCountsFromDemuxFiles(OverallCommonStats overallStats)
        {
            for (int i = 0; i < SourceRunFolders.Count; i++)
            {
                string baseCallPath = Path.Combine(SourceRunFolders[i], "Data", "Intensities", "BaseCalls");

                foreach (string tileKey in TileKeys)
                {
                    PerTileStats tileStats = overallStats.TileStats[tileKey];

                    string[] keyParts = tileKey.Split();
                    // Only tiles whose key's first field equals this run folder's index are
                    // handled in this pass.
                    if (Int32.Parse(keyParts[0]) != i)
                        continue;

                    int laneNumber = Int32.Parse(keyParts[1]);
                    int tileNumber = Int32.Parse(keyParts[2]);

                    // Lane folders use three-digit names, for example L001. Tiles without a lane
                    // folder are skipped silently, and tiles without a filter file are skipped
                    // with an error.
                    string laneFolderName = Path.Combine(baseCallPath, String.Format("L{0:D3}", laneNumber));

                    if (!Directory.Exists(laneFolderName))
                        continue;

                    var filterPath = FileHelper.GetFilterFilePath(laneNumber, tileNumber, laneFolderName);

                    if (!File.Exists(filterPath))
                    {
                        OnError(String.Format("Error: .filter file not found at {0}. Summary statistics may be incorrect.", filterPath));
                        continue;
                    }

                    bool[] isPassingFilter;
                    FileHelper.LoadFilterFile(filterPath, out isPassingFilter);

                    // The demultiplexing path is built from the job's run folder with a 1-based
                    // run folder index, unlike the 0-based index in tile keys.
                    string demuxFilePath = Isis.Shared.IsisFilePaths.DemuxFilePath(TheJobInfo.RunFolder, laneNumber, tileNumber, i + 1 /* runFolderIndex is 1-indexed for demux */);
                    ushort[] demuxIndices = null;
                    if (File.Exists(demuxFilePath))
                    {
                        demuxIndices = FileHelper.LoadDemultiplexFile(demuxFilePath);
                    }

                    // ClusterCount is assigned, while ClusterCountPF is incremented, so any PF
                    // count already present is added to.
                    tileStats.ClusterCount = isPassingFilter.Length;

                    for (int i2 = 0; i2 < isPassingFilter.Length; i2++)
                    {
                        if (isPassingFilter[i2])
                        {
                            tileStats.ClusterCountPF++;
                        }

                        if (demuxIndices != null)
                        {
                            int demuxIndex = demuxIndices[i2] - 1;
                            if ((demuxIndex < 0) || (demuxIndex + 1 >= overallStats.Samples.Count))
                            {
                                overallStats.Samples[0].TotalClustersRaw++;
                                if (isPassingFilter[i2])
                                    overallStats.Samples[0].TotalClustersPF++;
                            }
                            else
                            {
                                overallStats.Samples[demuxIndex + 1].TotalClustersRaw++;
                                if (isPassingFilter[i2])
                                    overallStats.Samples[demuxIndex + 1].TotalClustersPF++;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// BAM path in the alignment folder for a sample number. Number 0 gives
        /// "Undetermined_S0.bam", and n gives the name of sheet sample n - 1 followed by
        /// "_S{n}.bam".
        /// </summary>
        protected string GetBamPathFromSampleNumber(int sampleNumber)
        {
            string SampleName = "Undetermined";
            if (sampleNumber > 0)
            {
                SampleName = Sheet.Samples[sampleNumber - 1].Name;
            }

            string fileName = String.Format("{0}_S{1}.bam", FileCommon.GetStrictFilenameFriendlyName(SampleName), sampleNumber);

            return Path.Combine(TheAnalysisInfo.AlignmentFolder, fileName);
        }

        /// <summary>
        /// Delegates to the analysis info's own BAM naming for a sheet sample.
        /// </summary>
        public string GetBamPath(SequencingFiles.SampleSheet.Sample sample)
        {
            return TheAnalysisInfo.GetBamPath(sample);
        }

        /// <summary>
        /// Loads a chromosome's bases from its FASTA file into an array of exactly sequence.Length
        /// bytes. It starts at the sequence's file offset and drops line feeds (10) and carriage
        /// returns (13). The stream buffer is (10 × 1) &lt;&lt; 20 = 10 MiB, and reads go in 1 MiB
        /// chunks. Reaching end of file before enough bases are read throws an exception naming the
        /// FASTA path. Bytes are kept as read, so lowercase bases stay lowercase.
        /// </summary>
        public static byte[] LoadReferenceBytes(SequencingFiles.GenomeMetadata.SequenceMetadata sequence)
        {
            byte[] bases = new byte[sequence.Length];
            int index = 0;

            using (FileStream fileStream = new FileStream(sequence.FastaPath, FileMode.Open, FileAccess.Read, FileShare.Read, 10 * 1 << 20))
            using (BinaryReader reader = new BinaryReader(fileStream))
            {
                fileStream.Position = sequence.GetFileOffset();

                long remainingLength = sequence.Length;
                while (remainingLength > 0)
                {
                    byte[] buffer = reader.ReadBytes(1 << 20);

                    if (buffer == null || buffer.Length == 0)
                    {
                        throw new Exception(String.Format("End of file encountered in {0}", sequence.FastaPath));
                    }

                    // Bytes past the last needed base in the final chunk are ignored once
                    // remainingLength reaches 0.
                    for (int i = 0; (i < buffer.Length) && remainingLength > 0; ++i)
                    {
                        switch (buffer[i])
                        {
                            case 10:
                            case 13:
                                continue;
                        }

                        bases[index++] = buffer[i];
                        remainingLength--;
                    }
                }
            }

            return bases;
        }

        /// <summary>
        /// Writes one coverage histogram file per sheet sample from the finished job arguments.
        /// </summary>
        public void SaveSampleCoverageHistograms(List<StatisticsThreadArguments> threads)
        {
            for(int i = 0; i < Sheet.Samples.Count; ++i)
            {
                SaveSampleCoverageHistogram(threads, i);
            }
        }

        /// <summary>
        /// Collects each job's coverage histogram for the sample (sheet index + 1), keyed by
        /// chromosome, together with the base count the accumulator reports. Jobs without a
        /// chromosome are ignored. Two jobs for the same sample and chromosome would make Add
        /// throw.
        /// </summary>
        public void SaveSampleCoverageHistogram(List<StatisticsThreadArguments> threads, int sampleIndex)
        {
            int sampleNumber = sampleIndex + 1;
            Dictionary<string, IDictionary<long, long>> tempCoverageHistograms = new Dictionary<string, IDictionary<long, long>>();
            Dictionary<string, long> tempTotalBaseCounts = new Dictionary<string, long>();
            // Create a set of histograms per chromosome
            foreach (StatisticsThreadArguments thread in threads)
            {
                if (!string.IsNullOrEmpty(thread.SampleStats.Chromosome) && thread.SampleStats.SampleNumber == sampleNumber)
                {
                    long totalBaseCountForTheChromosome;
                    tempCoverageHistograms.Add(thread.SampleStats.Chromosome, thread.SCS.GetCoverageHistogram(out totalBaseCountForTheChromosome));
                    tempTotalBaseCounts[thread.SampleStats.Chromosome] = totalBaseCountForTheChromosome;
                }
            }

            SaveSampleCoverageHistogram(tempCoverageHistograms, tempTotalBaseCounts, Sheet.Samples[sampleIndex]);
        }

        /// <summary>
        /// Variant for callers that already hold histograms; each chromosome's total is the sum of
        /// its histogram counts.
        /// </summary>
        public void SaveSampleCoverageHistogram(Dictionary<string, IDictionary<long, long>> coverageHistograms, SequencingFiles.SampleSheet.Sample sample)
        {
            Dictionary<string, long> totalCounts = new Dictionary<string, long>();

            foreach (KeyValuePair<string, IDictionary<long, long>> kvp in coverageHistograms)
            {
                totalCounts[kvp.Key] = kvp.Value.Sum(kvp1 => kvp1.Value);
            }

            SaveSampleCoverageHistogram(coverageHistograms, totalCounts, sample);
        }


        /// <summary>
        /// Writes "{name}_S{index}.CoverageHistogram.txt" with a Depth column, an Overall column
        /// when the genome has more than one chromosome, then one column per chromosome in genome
        /// order. A chromosome without a histogram gets a blank column. Array slot 0 is the overall
        /// histogram and slot c + 1 is chromosome c. Nothing is written when all base counts are
        /// zero. Rows are chosen from GetIdealHistogramRange applied to the overall histogram.
        /// </summary>
        public void SaveSampleCoverageHistogram(Dictionary<string, IDictionary<long, long>> tempCoverageHistograms, Dictionary<string, long> tempTotalBaseCounts, SequencingFiles.SampleSheet.Sample sample)
        {
            string tempCoverageHistogramFilePath = Path.Combine(TheAnalysisInfo.AlignmentFolder, String.Format("{0}_S{1}.CoverageHistogram.txt", FileCommon.GetStrictFilenameFriendlyName(sample.Name), sample.Index));
            // sample.GenomeNumber is 1-based, while GenomeInfo is indexed from 0.
            List<SequencingFiles.GenomeMetadata.SequenceMetadata> genomeSequences = TheAnalysisInfo.GenomeInfo[sample.GenomeNumber - 1].Sequences;
            int chromosomeCount = genomeSequences.Count;
            IDictionary<long, long>[] coverageHistograms = new IDictionary<long, long>[chromosomeCount + 1];
            long[] totalBaseCounts = new long[chromosomeCount + 1];
            for (int chromosomeCounter = 0; chromosomeCounter < chromosomeCount; chromosomeCounter++)
            {
                string chromosomeName = genomeSequences[chromosomeCounter].Name;
                if (tempCoverageHistograms.ContainsKey(chromosomeName))
                {
                    coverageHistograms[chromosomeCounter+1] = tempCoverageHistograms[chromosomeName];
                    totalBaseCounts[chromosomeCounter+1] = tempTotalBaseCounts[chromosomeName];
                }

            }
            // Slot 0 is still 0 when the array is summed, so it ends up holding the total over
            // chromosomes.
            totalBaseCounts[0] = totalBaseCounts.Sum();
            if (totalBaseCounts[0] == 0)
            {
                return; // don't output anything for an empty histogram
            }
            
            IDictionary<long, long> overall = null;
            // With one chromosome, that chromosome's histogram stands for the overall one and no
            // Overall column is written.
            if (chromosomeCount > 1)
            {
                coverageHistograms[0] = new Dictionary<long, long>();
                for (int i = 0; i < chromosomeCount; i++)
                {
                    Isis.Shared.SampleStatistics.AggregateCounts(coverageHistograms[0], coverageHistograms[i + 1]);
                }
                overall = coverageHistograms[0];

            }
            else // if there is only one chromosome it was the overall
            {
                overall = coverageHistograms[1];
            }
            List<long> idealRangeOfDepths = GetIdealHistogramRange(overall);
            int binCount = 1000;
            // If the outlier-bounded range ends below 1000, depths of 1000 and above are summed
            // into one bin and every depth from 0 to 1000 gets a row, the last labelled "1000+".
            // Otherwise one row is written per depth present in the overall histogram, in
            // ascending order. Example: a bounded range of 0–3 gives 1,001 rows.
            bool binHighDepths = idealRangeOfDepths[1] < binCount;
            List<long> depthRange = null;
            if (binHighDepths)
            {
                for (int i = 0; i < coverageHistograms.Length; i++)
                {
                    var histogram = coverageHistograms[i];
                    if (histogram != null)
                    {
                        Dictionary<long, long> bins = new Dictionary<long, long>();
                        // The 1000 bin is created up front, so the "1000+" row always exists and
                        // shows 0 if nothing reached that depth.
                        bins[binCount] = 0;
                        foreach (var keyValue in histogram)
                        {
                            if (keyValue.Key >= binCount)
                            {
                                bins[binCount] += keyValue.Value;
                            }
                            else
                            {
                                bins[keyValue.Key] = keyValue.Value;
                            }
                        }
                        coverageHistograms[i] = bins;
                    }
                }
                depthRange = Enumerable.Range(0, binCount + 1).Select(bin=>(long)bin).ToList();

            }
            else
            {
                depthRange = overall.Keys.ToList();
                depthRange.Sort();
            }
            using (StreamWriter binaryWriter = new StreamWriter(tempCoverageHistogramFilePath))
            {
                binaryWriter.Write("Depth\t");

                int iStart = 1;
                if (chromosomeCount > 1)
                {
                    binaryWriter.Write("Overall\t");
                    iStart = 0;
                }

                for (int i = 0; i < chromosomeCount; i++)
                {
                    binaryWriter.Write("{0}\t", genomeSequences[i].Name);
                }

                binaryWriter.WriteLine();
                foreach (var depth in depthRange)
                {
                    if(binHighDepths && depth == binCount)
                    {
                        binaryWriter.Write("{0}+\t", depth);
                    }
                    else
                    {
                        binaryWriter.Write("{0}\t", depth);
                    }
                    for (int i = iStart; i < coverageHistograms.Length; i++)
                    {
                        if (coverageHistograms[i] != null)
                        {
                            long count;
                            // TryGetValue leaves count at 0 for a depth absent from a histogram,
                            // so missing depths print 0.
                            coverageHistograms[i].TryGetValue(depth, out count);
                            binaryWriter.Write("{0}", count);
                        }
                        binaryWriter.Write("\t");
                    }
                    binaryWriter.WriteLine();
                }
            }
        }

        /// <summary>
        /// Returns a depth range that excludes outliers. It finds lower and upper quartile depths
        /// from the cumulative counts, then keeps depths within 1.5 times their spread, returning
        /// [first kept depth, last kept depth]. An empty or all-zero histogram throws
        /// ArgumentException. Example: counts 10, 20, 40, 20, 10 at depths 0–4 give quartiles 1 and
        /// 2, bounds -0.5 and 3.5, and the result [0, 3].
        /// </summary>
        public static List<long> GetIdealHistogramRange(IDictionary<long, long> histogram)
        {
            
            double totalCount = (double)histogram.Values.Sum();
            if (histogram.Count == 0 || totalCount == 0)
            {
                throw new ArgumentException("Histogram cannot be empty");
            }
            List<long> depths = histogram.Keys.ToList();
            depths.Sort();

            long runningCount = 0;
            List<long> idealRange = new List<long>();
            double runningFraction;
            for(int i = 0;i < depths.Count; i++)
            {
                runningCount += histogram[depths[i]];
                runningFraction = runningCount / totalCount;
                // The lower quartile is the first depth whose cumulative fraction reaches 25%. The
                // upper is the depth just before the cumulative fraction first exceeds 75%.
                if (idealRange.Count == 0 && runningFraction >= 0.25)
                {
                    idealRange.Add(depths[i]);
                }
                if (idealRange.Count != 0 && runningFraction > 0.75)
                {
                    // stepBack is the previous depth, or the first depth when i is 0. Example:
                    // counts 10 and 90 at depths 0 and 5 reach 25% and pass 75% both at depth 5,
                    // so the range is [5, 5].
                    long stepBack = depths[Math.Max(i - 1, 0)];  

                    // this handles the case where the first has at least 25% already
                    if (stepBack < idealRange[0])
                    {
                        idealRange.Add(depths[i]);
                        break; 
                    }
                    idealRange.Add(stepBack);
                    break;
                }
            }

            long rangeSize = idealRange[1] - idealRange[0];
            // The bounds lie 1.5 times the quartile spread beyond each quartile. With a spread of
            // 0, as in [5, 5], only that depth is kept.
            double outlierBoundAway = (double)idealRange[0] - 1.5 * rangeSize;
            double outlierBoundAfter = (double)idealRange[1] + 1.5 * rangeSize;
            List<long> boundedRange = new List<long>();
            for (int i = 0; i < depths.Count; i++)
            {
                // The first kept depth is the lowest one at or above the lower bound. The last is
                // the depth before the first one beyond the upper bound, or that depth itself if
                // it was also the first kept.
                if (boundedRange.Count == 0 && depths[i] >= outlierBoundAway)
                {
                    boundedRange.Add(depths[i]);
                }
                if (boundedRange.Count != 0 && depths[i] > outlierBoundAfter)
                {
                    long stepBack = depths[Math.Max(i - 1, 0)];

                    if (stepBack < boundedRange[0])
                    {
                        boundedRange.Add(depths[i]);
                        break;
                    }
                    boundedRange.Add(stepBack);
                    break;
                }
            }

            // If no depth lies beyond the upper bound, the largest depth closes the range.
            if (boundedRange.Count == 1)
            {
                boundedRange.Add(depths[depths.Count - 1]);
            }
            
            return boundedRange;

        }

        /// <summary>
        /// Parses the run folder and lane from a summary file name. It drops the first 13
        /// characters (the 12 of "FastqSummary" plus one more), removes ".txt" and splits on 'L'.
        /// Example: "FastqSummary_1L2.txt" gives run folder 1 and lane 2. A name not starting with
        /// FastqSummary throws; other parse failures are reported and return -1 for both.
        /// </summary>
        private int GetLaneFromSummaryFileName(string filename, out int runFolderNumber)
        {
            if (!filename.StartsWith("FastqSummary"))
            {
                throw new ArgumentException("Not a valid fastq summary filename: " + filename);
            }
            try
            {
                string theEnd = filename.Substring(13).Replace(".txt", String.Empty);
                var bits = theEnd.Split(new char[] { 'L' });
                runFolderNumber = int.Parse(bits[0]);
                return int.Parse(bits[1]);
            }
            catch
            {
                OnError("Not a valid fastq summary filename: " + filename);
                runFolderNumber = -1;
                return -1;
            }
        }

        #endregion


        #region Data structures and static helper

        /// <summary>
        /// A lane within a run folder, with its tile keys. Ordering is by run folder index, then
        /// lane number, with null sorting first.
        /// </summary>
        protected class LaneInfo : IComparable<LaneInfo>
        {
            public int LaneNumber;
            public int RunFolderIndex;


            public LaneInfo(int runFolderIndex, int lane)
            {
                this.RunFolderIndex = runFolderIndex;
                this.LaneNumber = lane;

            }

            public List<string> TileKeys = new List<string>();

            public int CompareTo(LaneInfo other)
            {
                if (other == null) return 1;
                if (this.RunFolderIndex < other.RunFolderIndex) return -1;
                if (this.RunFolderIndex > other.RunFolderIndex) return 1;
                if (this.LaneNumber < other.LaneNumber) return -1;
                if (this.LaneNumber > other.LaneNumber) return 1;
                return 0;
            }
        }


        /// <summary>
        /// Run-wide accumulator shared by every job. It holds tile stats by key, the cycle layout
        /// and per-read error lists keyed by aligned-read position 1 and 2, per-sample totals with
        /// entry 0 for undetermined clusters, and a duplicate count updated with Interlocked.
        /// </summary>
        public class OverallCommonStats
        {
            /// <summary>
            /// Default aligner used when the workflow has no resequencing settings.
            /// </summary>
            public Isis.Shared.SupportedAligners Aligner = Isis.Shared.SupportedAligners.Isaac;

            public Dictionary<string, PerTileStats> TileStats;

            public int TotalDuplicateClusters;

            public Dictionary<int, int> CyclesForAlignedRead = new Dictionary<int, int>();
            public List<OverallSampleStats> Samples = new List<OverallSampleStats>();
            public Dictionary<int, int> StartCycleForAlignedRead = new Dictionary<int, int>();

            public Dictionary<int, List<float>> TotalAverageError = new Dictionary<int, List<float>>();

            /// <summary>
            /// readIndex 0 selects read 1's error rate and any other value read 2's. The key must
            /// exist in TileStats.
            /// </summary>
            public float GetErrorRate(int readIndex, string key)
            {
                if (readIndex == 0)
                    return TileStats[key].GetErrorRateR1();
                return TileStats[key].GetErrorRateR2();
            }

        }

        /// <summary>
        /// Per-sample totals merged from all of a sample's chromosome jobs, plus cluster counts
        /// loaded from summary or demultiplexing files. The scalar counters are public fields, so
        /// Interlocked.Add can take them by reference.
        /// </summary>
        public class OverallSampleStats
        {
            public long DistinctReadPairs;
            public long ResolvedClusters;
            public Dictionary<int, List<float>> AlignedDepthByReadAndCycle = new Dictionary<int, List<float>>();
            /// <summary>
            /// Fragment-length histogram indexed by length, with 100,000 bins summed bin by bin
            /// from each job.
            /// </summary>
            public long[] LengthHistogram = new long[100000];

            public List<Isis.Shared.RegionStatistics> RegionsBySample = new List<Isis.Shared.RegionStatistics>();
            public int SampleNumber;
            public long TotalBasesAlignedR1;
            public long TotalBasesAlignedR2;
            public long TotalBasesR1;
            public long TotalBasesR2;
            public long TotalClustersAligned;
            public long TotalClustersAlignedPF;
            public long TotalClustersAlignedPfr1;
            public long TotalClustersAlignedPfr2;
            
            /// <summary>
            /// Quality histograms indexed by score 0–63, counting bases per score; the aligned
            /// versions count aligned bases only.
            /// </summary>
            public long[] QHistogramR1 = new long[64];
            public long[] QHistogramR2 = new long[64];
            public long[] QHistogramAlignedR1 = new long[64];
            public long[] QHistogramAlignedR2 = new long[64];

            public long[] Read1LengthHistogram = new long[SampleChromosomeStatistics.MaxReadLength];
            public long[] Read2LengthHistogram = new long[SampleChromosomeStatistics.MaxReadLength];

            /// <summary>
            /// Observed clusters are excluded from XML serialization.
            /// GetTotalCountsFromOverallStats compares them with TotalClustersPF.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public long TotalClustersObserved;
            public long TotalClustersPF;
            public long TotalClustersRaw;
            public Dictionary<int, List<float>> TotalDepthByReadAndCycle = new Dictionary<int, List<float>>();
            public long TotalErrorsR1;
            public long TotalErrorsR2;
            public Dictionary<int, List<float>> TotalErrorsByReadAndCycle = new Dictionary<int, List<float>>();
            public Dictionary<int, List<float>> TotalNoCallsByReadAndCycle = new Dictionary<int, List<float>>();

            /// <summary>
            /// Percentage of bases at quality 30 or above. readNumber 1 uses read 1 only, 2 uses
            /// read 2 only, and any other value, such as 0, pools both; alignedOnly picks the
            /// aligned histograms. Example: 250 bases at Q20 and 750 at Q35 give 75, and no bases
            /// give 0.
            /// </summary>
            public float GetPercentQ30(int readNumber, bool alignedOnly)
            {
                long total = 0, totalQ30 = 0;
                if (readNumber != 2)
                {
                    for (int q = 0; q < this.QHistogramR1.Length; q++)
                    {
                        long count = alignedOnly ? this.QHistogramAlignedR1[q] : this.QHistogramR1[q];
                        total += count;
                        if (q >= 30)
                            totalQ30 += count;
                    }
                }
                if (readNumber != 1)
                {
                    for (int q = 0; q < this.QHistogramR2.Length; q++)
                    {
                        long count = alignedOnly ? this.QHistogramAlignedR2[q] : this.QHistogramR2[q];
                        total += count;
                        if (q >= 30)
                            totalQ30 += count;
                    }
                }
                return (float)(100f * totalQ30 / Math.Max(1, total));
            }

            /// <summary>
            /// Compute the estimated library size from the number of unique distinct dedupe keys obtained at a set sampling rate.
            ///   N: True library size
            /// T: # of reads sampled in a non-duplicate-aware way (approximately equal to ResolvedClusters)
            /// R: # of unique pairs among the T reads (equal to DistinctReadPairs)
            /// 
            /// x := R/T
            /// f(N) := 1 - e^(-T/N)
            /// 
            /// To estimate N, we solve for a fixed point where f(N) = x.
            /// We use binary search to isolate the N which minimizes the absolute difference between x and f(N).
            /// </summary>
            /// <returns>Library size as estimated from equations at http://www.ncbi.nlm.nih.gov/pmc/articles/PMC3051318/ and http://genome.cshlp.org/content/suppl/2011/10/26/gr.121095.111.DC1/Preseq_manuscript_SI.pdf </returns>
            public long MeasureDiversity()
            {
                // The code solves DistinctReadPairs / N = 1 − exp(−ResolvedClusters / N) for N by
                // bisection, starting from the interval [DistinctReadPairs, 10 ×
                // ResolvedClusters]. Example: 1,000 resolved and 632 distinct give about 1,000,
                // since 632 / 1000 ≈ 1 − e^−1.
                float lowerBound = DistinctReadPairs;
                float upperBound = ResolvedClusters * 10;

                // Search for an appropriate upper bound
                for (int i = 0; i < 25; i++)
                {
                    // The upper bound is doubled, at most 25 times, until the left side no longer
                    // exceeds the right, so the root lies inside the interval.
                    double lhs = (float)DistinctReadPairs / upperBound;
                    double rhs = 1 - Math.Exp(-ResolvedClusters / upperBound);

                    if (lhs <= rhs)
                        break;
                    upperBound *= 2;
                }

                float estimate = (lowerBound + upperBound) / 2;

                // Fifty halvings narrow the interval, and the final midpoint is truncated to a
                // whole number.
                for (int i = 0; i < 50; i++)
                {
                    double lhs = DistinctReadPairs / estimate;
                    double rhs = 1 - Math.Exp(-ResolvedClusters / estimate);

                    if (lhs > rhs)
                    {
                        lowerBound = estimate;
                    }
                    else
                    {
                        upperBound = estimate;
                    }

                    estimate = (lowerBound + upperBound) / 2;
                }

                return (long)estimate;
            }
        }

        /// <summary>
        /// Cached reference data for one chromosome: its raw bases and the reference GC histograms
        /// per reported read.
        /// </summary>
        public class StatisticsChromosomeInfo
        {
            public Dictionary<int, GCBias> ReferenceGCBiasByRead;
            public Byte[] Sequence;
        }

        /// <summary>
        /// Process-wide cache of chromosome references shared by in-process jobs. GetChromosome
        /// loads or reuses an entry and raises its use count, UnlockChromosome lowers the count,
        /// and ForgetUnusedChromosomes drops entries whose count is below 1. These three and Clear
        /// take CacheLock, so loading a new chromosome blocks other lookups until it finishes.
        /// </summary>
        public class StatisticsChromosomeCache
        {
            /// <summary>
            /// ReportAlignReadNumbers and OverallStats must be set before the first locked
            /// GetChromosome call, which passes them to the GC histogram builder.
            /// </summary>
            public static List<int> ReportAlignReadNumbers;
            public static OverallCommonStats OverallStats;
            public static object CacheLock = new Object();
            public static Dictionary<string, StatisticsChromosomeInfo> Chromosomes = new Dictionary<string, StatisticsChromosomeInfo>();
            private static readonly Dictionary<string, int> ChromosomeUseCounts = new Dictionary<string, int>();

            public static void Clear()
            {
                lock (CacheLock)
                {
                    Chromosomes.Clear();
                    ChromosomeUseCounts.Clear();
                }
            }

            public static void ForgetUnusedChromosomes()
            {
                lock (CacheLock)
                {
                    string[] keys = Chromosomes.Keys.ToArray();

                    foreach (string key in keys)
                    {
                        // Names and use counts are always added together, so this indexer lookup
                        // finds an entry for every cached name.
                        if (!(ChromosomeUseCounts[key] >= 1))
                        {
                            Chromosomes.Remove(key);
                            ChromosomeUseCounts.Remove(key);
                        }
                    }
                }
            }

            /// <summary>
            /// Lowering an unknown name does nothing. Counts are not clamped, so an extra unlock
            /// can make one negative, which also makes the entry eligible for removal.
            /// </summary>
            public static void UnlockChromosome(string name)
            {
                lock (CacheLock)
                {
                    if (!ChromosomeUseCounts.ContainsKey(name))
                        return;

                    ChromosomeUseCounts[name]--;
                }
            }

            /// <summary>
            /// Returns the cached entry and adds one use, or loads the bases, stores the entry with
            /// one use and builds its reference GC histograms, all while holding CacheLock. Each
            /// call must be paired with one UnlockChromosome.
            /// </summary>
            public static StatisticsChromosomeInfo GetChromosome(SequencingFiles.GenomeMetadata.SequenceMetadata chromosome)
            {
                lock (CacheLock)
                {
                    if (Chromosomes.ContainsKey(chromosome.Name))
                    {
                        ChromosomeUseCounts[chromosome.Name]++;
                        return Chromosomes[chromosome.Name];
                    }

                    var newChromosome = new StatisticsChromosomeInfo
                    {
                        Sequence = LoadReferenceBytes(chromosome)
                    };
                    Chromosomes[chromosome.Name] = newChromosome;
                    ChromosomeUseCounts[chromosome.Name] = 1;

                    using (var stream = new MemoryStream(newChromosome.Sequence))
                    {
                        newChromosome.ReferenceGCBiasByRead =
                            InitializeReferenceGCBiasHistograms(OverallStats.CyclesForAlignedRead, chromosome, stream, ReportAlignReadNumbers);
                    }

                    return newChromosome;
                }
            }

            /// <summary>
            /// Variant that always loads the chromosome, replacing any cached entry and setting its
            /// use count to 1. It uses the supplied cycle and read settings instead of the static
            /// ones. It takes no lock, and a null chromosome returns null.
            /// </summary>
            public static StatisticsChromosomeInfo GetChromosome(SequencingFiles.GenomeMetadata.SequenceMetadata Chromosome, Dictionary<int, int> CyclesForAlignedRead, List<int> ReportAlignReadNumbers)
            {
                if (Chromosome == null) return null;

                var newChromosome = new StatisticsChromosomeInfo
                {
                    Sequence = LoadReferenceBytes(Chromosome)
                };
                Chromosomes[Chromosome.Name] = newChromosome;
                ChromosomeUseCounts[Chromosome.Name] = 1;

                using (var stream = new MemoryStream(newChromosome.Sequence))
                {
                    newChromosome.ReferenceGCBiasByRead =
                        InitializeReferenceGCBiasHistograms(CyclesForAlignedRead, Chromosome, stream, ReportAlignReadNumbers);
                }

                return newChromosome;
            }
        }

        /// <summary>
        /// Everything one sample-and-chromosome job needs and produces. Inputs include the BAM
        /// path, chromosome and shared OverallStats; outputs are the accumulators the crawl fills
        /// (SCS, SampleStats, amplicons, manifest coverage and region enrichment).
        /// SaveSampleCoverageHistogram later reads the same objects.
        /// </summary>
        public class StatisticsThreadArguments
        {
            public List<Isis.Shared.AmpliconStatistics> Amplicons;
            public string BAMPath;
            public SequencingFiles.GenomeMetadata.SequenceMetadata Chromosome;
            /// <summary>
            /// Set by InvokeSummaryJobThreads for every job before it starts.
            /// </summary>
            public HandleThreadExceptionDelegate ExceptionDelegate;
            public Coverage[] ManifestCoverage;

            public OverallCommonStats OverallStats;

            public Dictionary<int, GCBias> ReferenceGCBiasByRead;
            public RegionEnrichmentStats RegionEnrichment;
            public SampleChromosomeStatistics SCS;
            public Isis.Shared.SampleStatistics SampleStats;
            public string LoggingFolder;
            
            /// <summary>
            /// True sends the crawl to the external process through serialized files instead of
            /// crawling in this process.
            /// </summary>
            public bool RunProcess;
            public string InputFilename;
            /// <summary>
            /// OutputFilename supplies only the worker thread's name.
            /// </summary>
            public string OutputFilename;
            /// <summary>
            /// When false, UpdateCrossThreadStatistics adds nothing from this job to the sample
            /// totals.
            /// </summary>
            public bool SummarizeSampleStats = true;
        }       
        #endregion
        }
}
