/*
 * Computes statistics for an amplicon workflow whose sample sheet holds samples in pairs of pools,
 * then writes per-sample and per-pair reports and saves the collected statistics as XML.
 * EvaluateWorkflowStatistics drives the run. It builds per-amplicon records from each sample's
 * manifest and VCF, queues BAM jobs per genome, chromosome and sample, runs them, and folds the
 * per-sample chromosome results into overall, per-sample and per-pool summary metrics. The private
 * helpers share the Manifests and ManifestsBySample arrays and the per-sample amplicon lists,
 * whose order matches each manifest's Targets. From these they compute region lengths, mean
 * coverage, coverage files and the cross-sample amplicon aggregate. ManifestsBySample is indexed
 * by 1-based sample number, so sheet sample index i reads entry i + 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Amplicon statistics for a paired-pool workflow: SamplePairer groups samples two by two, and
    /// each pair gets a combined pool report alongside the two per-sample reports.
    /// </summary>
    public class StatisticsAnalysisAmpliconDS : StatisticsAnalysis
    {
        /// <summary>
        /// Distinct manifests. Coverage TSVs and consensus reports are produced per entry, and the
        /// helpers loop over this array to find the entry a given sample uses.
        /// </summary>
        protected AmpliconManifest[] Manifests;
        /// <summary>
        /// Manifest per sample number: entry 0 belongs to BAM slot 0 and entries 1..N match sheet
        /// samples 0..N-1. Entries are checked for null before their name is read when building
        /// chromosome records.
        /// </summary>
        protected AmpliconManifest[] ManifestsBySample;

        /// <summary>
        /// ManifestsBySample must hold at least sample count + 1 entries, since
        /// EvaluateWorkflowStatistics reads indexes 0 through N; the constructor only stores both
        /// arrays.
        /// </summary>
        public StatisticsAnalysisAmpliconDS(AnalysisInfo info, AnalysisJobInfo jobInfo, SampleSheet sheet, CallbackLog log, CallbackLog error, AmpliconManifest[] manifests, AmpliconManifest[] manifestsBySample, Dictionary<string, int> barcodeToRunFolderIndex, HashSet<string> tileKeys, List<int> readCycles)
            : base(info, jobInfo, sheet, log, error, barcodeToRunFolderIndex, tileKeys, readCycles)
        {
            Manifests = manifests;
            ManifestsBySample = manifestsBySample;
        }

        /// <summary>
        /// Create amplicon stat info extracted by variant calls.
        /// </summary>
        /// <param name="target">The current amplicon target we are working on.</param>
        /// <param name="ampliconStat">The amplicon statistics that will be saved.</param>
        /// <param name="allVariants">All of the variants for the current sample.</param>
        private void ReportVariantsForAmplicon(ProbeSetTarget target, AmpliconStatistics ampliconStat, List<VcfVariant> allVariants)
        {
            // The counters and lists start empty for each amplicon and are attached before
            // filling, so an amplicon with no overlapping variant still carries a zeroed
            // VariantInfo and empty quality stats.
            VariantsForSequence variantData = new VariantsForSequence();
            ampliconStat.VariantInfo = variantData;
            
            // Every variant of the sample is scanned once per amplicon, so with T targets and V
            // variants the work is T times V comparisons.
            foreach (VcfVariant variant in allVariants)
            {
                // The overlap test uses only the reference position and is inclusive at both ends:
                // for a target on chr1 spanning 100 to 200, variants at 100 and 200 count and one
                // at 201 does not. Chromosome names must match exactly.
                if (variant.ReferenceName == target.Chromosome && variant.ReferencePosition >= target.StartPosition && variant.ReferencePosition <= target.EndPosition)
                {
                    // Only the first sample column, Genotypes[0], is read; any further samples in
                    // the VCF are ignored.
                    string genotypeString = variant.Genotypes[0]["GT"];

                    // Quality stays 0 when neither GQ nor GQX is present in the genotype.
                    float variantQuality = 0;
                    // GQ takes precedence. GQX is read only when GQ is absent. A GQ of "." gives 0.
                    if (variant.Genotypes[0].ContainsKey("GQ"))
                        float.TryParse(variant.Genotypes[0]["GQ"], out variantQuality);
                    else if (variant.Genotypes[0].ContainsKey("GQX"))
                        variantQuality = float.Parse(variant.Genotypes[0]["GQX"]);

                    // GT is split on "/" or "|": "0/1" gives allele0 = 0 and allele1 = 1. A one-allele
                    // GT such as "1" is treated as homozygous 1/1. A GT with a missing "." allele
                    // is not counted.
                    string[] alleleIndexes = genotypeString.Split('/', '|');
                    int allele0;
                    int allele1;
                    if (!int.TryParse(alleleIndexes[0], out allele0) ||
                        !int.TryParse(alleleIndexes[alleleIndexes.Length < 2 ? 0 : 1], out allele1))
                        continue;

                    // Zygosity compares allele indexes, so 1/2 counts as heterozygous even though
                    // neither allele is the reference; it only feeds the SNV counters below.
                    bool homozygous = allele0 == allele1;

                    // Categories are tested in the order SNV, deletion, insertion, as decided by
                    // VcfVariant. A call that fits none of them is counted nowhere and adds no
                    // quality value.
                    if (variant.IsSNV(allele0, allele1))
                    {
                        // Each SNV appends one entry to SNVPositions, Genotype and Qsnp, which
                        // keeps these three lists index-aligned.
                        variantData.NumberOfSNPs++;

                        if (homozygous)
                            variantData.NumberHomozygousSNPs++;
                        else
                            variantData.NumberHeterozygousSNPs++;

                        variantData.SNVPositions.Add(variant.ReferencePosition);
                        variantData.Genotype.Add(variant.GetCall(allele0, allele1));
                        variantData.Qsnp.Add(variantQuality);
                    }
                    else if (variant.IsDeletion(allele0, allele1))
                    {
                        // Deletions and insertions share the IndelPositions, Indel and Qindel
                        // lists, so the lists alone do not tell them apart. NumberOfIndels ends up
                        // as the sum of the deletion and insertion counters.
                        variantData.NumberOfDeletions++;
                        variantData.IndelPositions.Add(variant.ReferencePosition);
                        variantData.Indel.Add(variant.GetCall(allele0, allele1));
                        variantData.Qindel.Add(variantQuality);

                        variantData.NumberOfIndels++;
                    }
                    else if (variant.IsInsertion(allele0, allele1))
                    {
                        variantData.NumberOfInsertions++;
                        variantData.IndelPositions.Add(variant.ReferencePosition);
                        variantData.Indel.Add(variant.GetCall(allele0, allele1));
                        variantData.Qindel.Add(variantQuality);

                        variantData.NumberOfIndels++;
                    }
                }
            }
            // Summary stats are built from the collected qualities only after the loop, including
            // when no variant matched and the arrays are empty.
            variantData.QsnpStats = new DescriptiveStats(variantData.Qsnp.ToArray());
            variantData.QindelStats = new DescriptiveStats(variantData.Qindel.ToArray());
        }

        /// <summary>
        /// Phases share the stats and overallStats objects, so their order matters. Amplicon lists
        /// and coverage objects must exist before they are handed to the BAM jobs, and job results
        /// must be folded in before rates, summaries and reports are derived from them. The XML is
        /// saved last, once every report is done.
        /// </summary>
        protected override void EvaluateWorkflowStatistics()
        {
            // The pairer maps a sheet sample index to its pair index, and a pair index back to its
            // two sample indexes (pool 1 and pool 2); every per-pool array below is indexed by
            // pair.
            SamplePairer pairer = new SamplePairer(Sheet);

            // Sized by the number of reported reads. isMultiRead counts aligned reads instead and
            // gates the Read 2 sums and the doubling of PF read counts.
            StatisticsAmplicon stats = new StatisticsAmplicon(TheAnalysisInfo.ReportAlignReadNumbers.Count);
            bool isMultiRead = TheAnalysisInfo.AlignReadNumbers.Count > 1;

            if (Sheet == null || Sheet.Samples == null)
            {
                OnLog("EvaluateAmpliconStatistics: Sample sheet has problem - can't do anything");
                return;
            }

            OnLog("Gathering Amplicon statistics");

            stats.Samples = new List<SampleStatistics>();
            stats.AmpliconsBySample = new List<List<AmpliconStatistics>>();

            // overallStats.Samples is indexed by sample number (sheet index + 1), as every later
            // read of it in this method shows.
            var overallStats = SetupOverallStats(TheAnalysisInfo, TheJobInfo);
            this.LoadSampleClusterCounts(overallStats);

            // Setup the coverage statistics for the amplicons for the sample.
            var coverage = new Coverage[Sheet.Samples.Count][];

            // Samples are paired two by two, so an odd count is rejected before the arrays sized
            // by Count / 2 are used; 6 samples give 3 pairs.
            if (Sheet.Samples.Count % 2 != 0)
                throw new Exception("AmpliconDS workflow should have an even number of samples in the SampleSheet");

            // Keep track of all variants per pools.
            List<VcfVariant>[] allVariantsBySample = new List<VcfVariant>[Sheet.Samples.Count / 2];

            // Prepare the summary metrics.
            AmpliconDSSummaryMetrics[] summaryMetricsPool =  // This is for the individual amplicon pools
                Array.ConvertAll(new AmpliconDSSummaryMetrics[Sheet.Samples.Count / 2], x => new AmpliconDSSummaryMetrics());
            // Pool metrics are summed over both members of a pair while sample metrics are
            // assigned once per sample. Both arrays are filled with fresh objects, so later loops
            // never meet a null entry.
            AmpliconDSSummaryMetrics[] summaryMetricsSample =  // This is for the individual samples
                Array.ConvertAll(new AmpliconDSSummaryMetrics[Sheet.Samples.Count], x => new AmpliconDSSummaryMetrics());

            // Passed to every job and, negated, to GetSummaryJobThreadCount; this method never
            // changes it.
            bool runProcess = true;

            // First pass: one SampleStatistics and one amplicon list per sheet sample, appended in
            // sheet order so stats.Samples[i] and stats.AmpliconsBySample[i] line up with
            // Sheet.Samples[i].
            for (int sampleIndex = 0; sampleIndex < Sheet.Samples.Count; sampleIndex++)
            {
                int pairIndex = pairer.GetPairIndex(sampleIndex);
                int sampleNumber = sampleIndex + 1;

                stats.AmpliconsBySample.Add(new List<AmpliconStatistics>());
                stats.Samples.Add(new SampleStatistics(TheAnalysisInfo.ReportAlignReadNumbers.Count));

                // The sample number is index + 1 because ManifestsBySample reserves entry 0.
                AmpliconManifest manifest = ManifestsBySample[sampleNumber];

                // Prepare amplicon statistics.
                string fileName = FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[sampleIndex].Name);
                // The VCF is looked up in the alignment folder under the filename-friendly sample
                // name. A missing file leaves an empty variant list, so every amplicon of that
                // sample reports zero variants.
                string VCFPath = Path.Combine(TheAnalysisInfo.AlignmentFolder, string.Format("{0}.vcf", fileName));

                // Read variants for this sample
                allVariantsBySample[pairIndex] = new List<VcfVariant>();
                // The slot is per pair, so the second member of a pair replaces the first member's
                // list. Each sample's amplicons are filled from its own list before that happens.
                if (File.Exists(VCFPath))
                    allVariantsBySample[pairIndex] = VcfReader.GetAllVariantsInFile(VCFPath);

                // Fill the amplicon data.
                if (manifest !=  null)
                {
                    // Amplicon records are appended in Targets order; the helpers rely on this
                    // when they index a sample's list by target position.
                    foreach (ProbeSetTarget target in manifest.Targets)
                    {
                        // Report the metrics for this amplicon in the current sample
                        AmpliconStatistics ampliconStat = new AmpliconStatistics(overallStats.CyclesForAlignedRead) { Name = target.Name, Manifest = manifest.Name };
                        stats.AmpliconsBySample[sampleIndex].Add(ampliconStat);

                        // Report embedded variants.
                        this.ReportVariantsForAmplicon(target, ampliconStat, allVariantsBySample[pairIndex]);
                    }
                }

                // Chromosome defaults to "Manifest" and is replaced by the manifest name below
                // when the sample has one.
                stats.Samples[sampleIndex].SampleName = Sheet.Samples[sampleIndex].Name;
                stats.Samples[sampleIndex].SampleID = Sheet.Samples[sampleIndex].SampleID;
                stats.Samples[sampleIndex].Chromosome = "Manifest";
                stats.Samples[sampleIndex].SampleNumber = sampleNumber;
                // GenomeNumber is fixed to 1 on this statistics record; BAM job selection reads
                // the sheet sample's own GenomeNumber instead.
                stats.Samples[sampleIndex].GenomeNumber = 1;

                if (this.ManifestsBySample[sampleNumber] != null)
                {
                    // Coverage is created only for samples with a manifest. The third pass indexes
                    // coverage[i] and ManifestsBySample[i + 1].Name directly, so every sheet
                    // sample is expected to have a manifest there.
                    coverage[sampleIndex] = new Coverage[3];
                    coverage[sampleIndex][0] = new Coverage(ManifestsBySample[sampleNumber]);  // "All" read coverage
                    coverage[sampleIndex][1] = new Coverage(ManifestsBySample[sampleNumber]);  // Read 1 coverage
                    coverage[sampleIndex][2] = new Coverage(ManifestsBySample[sampleNumber]);  // Read 2 coverage

                    stats.Samples[sampleIndex].Chromosome = ManifestsBySample[sampleNumber].Name;

                }
            }

            // Gather the variant statistics for each sample.
            for (int sampleIndex = 0; sampleIndex < Sheet.Samples.Count; sampleIndex++)
            {
                // Second pass: one summarized record per sample, appended in order so
                // stats.OverallSamples[i] matches sheet sample i.
                SummarizedSampleStatistics summarized = new SummarizedSampleStatistics();
                stats.OverallSamples.Add(summarized);
                int sampleNumber = sampleIndex + 1;

                string fileName = FileCommon.GetStrictFilenameFriendlyName(Sheet.Samples[sampleIndex].Name);
                string vcfPath = Path.Combine(TheAnalysisInfo.AlignmentFolder, string.Format("{0}.vcf", fileName));

                // VariantStats is made to exist even without a VCF, because the pair loop reads
                // its counts for every pool-1 sample.
                if (stats.Samples[sampleIndex].VariantStats == null)
                    stats.Samples[sampleIndex].VariantStats = new VariantStatistics();

                // The helper is handed this sample's number together with the whole sample list
                // and this sample's summarized record.
                if (File.Exists(vcfPath))
                    VariantStatisticsHelper.GetVariantStatisticsForSample(vcfPath, sampleNumber, stats.Samples, stats.OverallSamples[sampleIndex], false);
            }

            StatisticsThreadArguments currentThreadArguments;

            string BAMPath;
            string DafFolder, DataFile;

            // Indexed by sample number from 0 to N: slot 0 belongs to BAM slot 0 and the others to
            // sheet samples. Every chromosome job of a sample is given the same record from this
            // array.
            SampleChromosomeStatistics[] currentManifestSampleChromosomeStats = new SampleChromosomeStatistics[Sheet.Samples.Count + 1];
            for (int sampleIndex = 0; sampleIndex <= Sheet.Samples.Count; sampleIndex++)
            {
                string manifestName = "Manifest";
                // A null manifest falls back to the name "Manifest".
                if (ManifestsBySample[sampleIndex] != null)
                    manifestName = ManifestsBySample[sampleIndex].Name;
                currentManifestSampleChromosomeStats[sampleIndex] = PrepareSampleChromosomeStatistics(overallStats, manifestName);
            }

            /*
             * Collect the stats from the BAM files.
             */ 
            List<StatisticsThreadArguments> threadsToInvoke = new List<StatisticsThreadArguments>();
            // Jobs are built for every genome, every chromosome returned by
            // GetChromosomesIncludingNull, and every BAM slot from 0 to N.
            for (int i = 0; i < TheAnalysisInfo.GenomeInfo.Count; i++)
            {
                foreach (GenomeMetadata.SequenceMetadata currentChromosome in TheAnalysisInfo.GenomeInfo[i].GetChromosomesIncludingNull())
                {
                    for (int currentSampleIndex = 0; currentSampleIndex <= Sheet.Samples.Count; currentSampleIndex++)
                    {
                        SampleStatistics currentSampleStats = null;
                        List<AmpliconStatistics> currentAmplicons = null;
                        Coverage[] currentCoverage = null;
                        // Slot 0 gets a throwaway SampleStatistics and no amplicons or coverage.
                        // Slots 1..N reuse the first-pass objects, so the jobs write straight into
                        // stats.
                        if (currentSampleIndex == 0)
                        {
                            currentSampleStats = new SampleStatistics(TheAnalysisInfo.AlignReadNumbers.Count);
                        }
                        else
                        {
                            currentSampleStats = stats.Samples[currentSampleIndex - 1];
                            currentAmplicons = stats.AmpliconsBySample[currentSampleIndex - 1];

                            currentCoverage = coverage[currentSampleIndex - 1];
                        }
                        // A sample without a BAM file gets no jobs and keeps zeroed counts.
                        BAMPath = GetBamPathFromSampleNumber(currentSampleIndex);

                        if (File.Exists(BAMPath))
                        {
                            // Inside this loop GenomeInfo.Count is at least 1, so this test admits
                            // only slots 1..N.
                            if (TheAnalysisInfo.GenomeInfo.Count <= 0 || currentSampleIndex != 0)
                            {
                                // With the slot at 1 or more here, a job is queued only for
                                // chromosomes of the sample's own genome. Genome numbers are
                                // 1-based, so genome list entry 0 matches GenomeNumber 1.
                                if (currentSampleIndex <= 0 || i + 1 == Sheet.Samples[currentSampleIndex - 1].GenomeNumber)
                                {
                                    // SCS is the shared per-sample record from the array above;
                                    // the fold-in loop after the jobs reads it by sample number.
                                    currentThreadArguments = new StatisticsThreadArguments
                                    {
                                        BAMPath = BAMPath,
                                        OverallStats = overallStats,
                                        SampleStats = currentSampleStats,
                                        Chromosome = currentChromosome,
                                        Amplicons = currentAmplicons,
                                        ManifestCoverage = currentCoverage,
                                        SCS = currentManifestSampleChromosomeStats[currentSampleIndex],
                                        SummarizeSampleStats = false,
                                        RunProcess = runProcess
                                    };
                                    threadsToInvoke.Add(currentThreadArguments);
                                }
                            }
                        }
                    }
                }
            }

            /*
             * Summarize the stats from each thread.
             */ 
            int numToKeep = GetSummaryJobThreadCount(!runProcess);
            // The loops below read what the jobs wrote into the shared sample, amplicon, coverage
            // and chromosome records.
            this.InvokeSummaryJobThreads(threadsToInvoke,  numToKeep);

            // Third pass per sheet sample: folds the chromosome record into overallStats, fills
            // base metrics, sets amplicon rates and produces coverage output.
            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                int pairIndex = pairer.GetPairIndex(i);
                int currentSampleNumber = i + 1;

                var currentSampleStats = overallStats.Samples[currentSampleNumber];
                // These sums are added on top of whatever overallStats already held for the
                // sample, and the pair loop later weights rates by these totals.
                currentSampleStats.TotalBasesR1 += currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesR1;
                currentSampleStats.TotalBasesR2 += currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesR2;
                currentSampleStats.TotalErrorsR1 += currentManifestSampleChromosomeStats[currentSampleNumber].TotalErrorsR1;
                currentSampleStats.TotalBasesAlignedR1 += currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesAlignedR1;
                currentSampleStats.TotalErrorsR2 += currentManifestSampleChromosomeStats[currentSampleNumber].TotalErrorsR2;
                currentSampleStats.TotalBasesAlignedR2 += currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesAlignedR2;
                // QHistogramR1 and QHistogramR2 are both walked with R1's length, so both arrays
                // must be at least that long.
                for (int j = 0; j < currentSampleStats.QHistogramR1.Length; j++)
                {
                    currentSampleStats.QHistogramR1[j] += currentManifestSampleChromosomeStats[currentSampleNumber].QHistogramR1[j];
                    currentSampleStats.QHistogramR2[j] += currentManifestSampleChromosomeStats[currentSampleNumber].QHistogramR2[j];
                }

                for (int j = 0; j < currentSampleStats.LengthHistogram.Length; j++)
                {
                    currentSampleStats.LengthHistogram[j] += currentManifestSampleChromosomeStats[currentSampleNumber].LengthHistogram[j];
                }
                currentSampleStats.ResolvedClusters += currentManifestSampleChromosomeStats[currentSampleNumber].ResolvedClusters;
                currentSampleStats.DistinctReadPairs += currentManifestSampleChromosomeStats[currentSampleNumber].DistinctReadPairs;

                // Pool values are accumulated with += across both members of the pair, so each is
                // set to 0 the first time it is unset. The Read 2 fields are initialized here only
                // for multi-read runs.
                if (!summaryMetricsPool[pairIndex].BaseMetrics.TotalPf.HasValue())
                    summaryMetricsPool[pairIndex].BaseMetrics.TotalPf.Value = 0;
                if (!summaryMetricsPool[pairIndex].BaseMetrics.TotalAligned.HasValue())
                    summaryMetricsPool[pairIndex].BaseMetrics.TotalAligned.Value = 0;

                if (!summaryMetricsPool[pairIndex].BaseMetrics.TotalPfRead1.HasValue())
                    summaryMetricsPool[pairIndex].BaseMetrics.TotalPfRead1.Value = 0;
                if (isMultiRead && !summaryMetricsPool[pairIndex].BaseMetrics.TotalPfRead2.HasValue())
                    summaryMetricsPool[pairIndex].BaseMetrics.TotalPfRead2.Value = 0;
                if (!summaryMetricsPool[pairIndex].BaseMetrics.TotalAlignedRead1.HasValue())
                    summaryMetricsPool[pairIndex].BaseMetrics.TotalAlignedRead1.Value = 0;
                if (isMultiRead && !summaryMetricsPool[pairIndex].BaseMetrics.TotalAlignedRead2.HasValue())
                    summaryMetricsPool[pairIndex].BaseMetrics.TotalAlignedRead2.Value = 0;

                if (!summaryMetricsSample[i].BaseMetrics.TotalPf.HasValue())
                    summaryMetricsSample[i].BaseMetrics.TotalPf.Value = 0;
                if (!summaryMetricsSample[i].BaseMetrics.TotalAligned.HasValue())
                    summaryMetricsSample[i].BaseMetrics.TotalAligned.Value = 0;

                if (!summaryMetricsSample[i].BaseMetrics.TotalAlignedRead1.HasValue())
                    summaryMetricsSample[i].BaseMetrics.TotalAlignedRead1.Value = 0;
                if (isMultiRead && !summaryMetricsSample[i].BaseMetrics.TotalAlignedRead2.HasValue())
                    summaryMetricsSample[i].BaseMetrics.TotalAlignedRead2.Value = 0;

                // Base counts: the pool gets a running sum over both members and the sample gets
                // its own. Example: a member with R1 400 and R2 380 bases and one with R1 500 and
                // R2 490 give sample TotalPf 780 and 990 and pool TotalPf 1,770.
                summaryMetricsPool[pairIndex].BaseMetrics.TotalPf.Value += currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesR1 + currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesR2;
                summaryMetricsPool[pairIndex].BaseMetrics.TotalPfRead1.Value += currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesR1;
                summaryMetricsPool[pairIndex].BaseMetrics.TotalPfRead2.Value += currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesR2;

                summaryMetricsSample[i].BaseMetrics.TotalPf.Value = new long?(currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesR1 + currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesR2);
                summaryMetricsSample[i].BaseMetrics.TotalPfRead1.Value = new long?(currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesR1);
                summaryMetricsSample[i].BaseMetrics.TotalPfRead2.Value = new long?(currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesR2);

                // Aligned bases follow the same pattern. Read 2 aligned bases are added to the
                // pool only for multi-read runs but are always written per sample.
                summaryMetricsPool[pairIndex].BaseMetrics.TotalAligned.Value += currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesAlignedR1 + currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesAlignedR2;
                summaryMetricsSample[i].BaseMetrics.TotalAligned.Value = new long?(currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesAlignedR1 + currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesAlignedR2);
                summaryMetricsPool[pairIndex].BaseMetrics.TotalAlignedRead1.Value += currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesAlignedR1;
                summaryMetricsSample[i].BaseMetrics.TotalAlignedRead1.Value = new long?(currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesAlignedR1);
                if (isMultiRead)
                {
                    summaryMetricsPool[pairIndex].BaseMetrics.TotalAlignedRead2.Value += currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesAlignedR2;
                }
                summaryMetricsSample[i].BaseMetrics.TotalAlignedRead2.Value = new long?(currentManifestSampleChromosomeStats[currentSampleNumber].TotalBasesAlignedR2);

                // The name follows the s_G1.<sample number>.Manifest pattern that the plot file
                // names below also use.
                string sampledName = string.Format("s_G1.{0}.Manifest", currentSampleNumber);
                SummarizeSampleChromosomeStatistics(overallStats, stats.Samples[i], currentManifestSampleChromosomeStats[currentSampleNumber], sampledName);

                // This ends equal to the number of targets in the sample's manifest, since the
                // first pass added one record per target.
                int numAmpliconsReported = 0;
                foreach (AmpliconStatistics amplicon in stats.AmpliconsBySample[i])
                {
                    for (int j = 0; j < TheAnalysisInfo.ReportAlignReadNumbers.Count; j++)
                    {
                        // Rates are percentages, and Math.Max keeps the divisor at least 1.
                        // Example: 5 errors over 1,000 aligned bases give 0.5; with 0 aligned
                        // bases the divisor becomes 1.
                        amplicon.ErrorRate[j] = 100.0f * amplicon.ErrorCount[j] / Math.Max(1, amplicon.AlignedBaseCount[j]);
                        amplicon.NoCallRate[j] = 100.0f * amplicon.NoCallCount[j] / Math.Max(1, amplicon.BaseCount[j]);
                    }
                    numAmpliconsReported++;
                }

                // A sample whose manifest file is first in the sheet's manifest list fills the
                // Regions1 fields; any other result fills Regions2.
                if (Sheet.Manifests.IndexOf(Sheet.Samples[i].ManifestFileName) == 0)
                {
                    summaryMetricsPool[pairIndex].AmpliconDSMetrics.NumberOfRegions1.Value = numAmpliconsReported;
                    // The region length counts overlapping amplicons once; see
                    // CalculateManifestTotalRegionLength.
                    summaryMetricsPool[pairIndex].AmpliconDSMetrics.RegionsTotalLength1.Value = CalculateManifestTotalRegionLength(ManifestsBySample[currentSampleNumber]);

                    summaryMetricsSample[i].AmpliconDSMetrics.NumberOfRegions1.Value = numAmpliconsReported;
                    summaryMetricsSample[i].AmpliconDSMetrics.RegionsTotalLength1.Value = CalculateManifestTotalRegionLength(ManifestsBySample[currentSampleNumber]);
                }
                else
                {
                    summaryMetricsPool[pairIndex].AmpliconDSMetrics.NumberOfRegions2.Value = numAmpliconsReported;
                    summaryMetricsPool[pairIndex].AmpliconDSMetrics.RegionsTotalLength2.Value = CalculateManifestTotalRegionLength(ManifestsBySample[currentSampleNumber]);

                    summaryMetricsSample[i].AmpliconDSMetrics.NumberOfRegions2.Value = numAmpliconsReported;
                    summaryMetricsSample[i].AmpliconDSMetrics.RegionsTotalLength2.Value = CalculateManifestTotalRegionLength(ManifestsBySample[currentSampleNumber]);
                }

                string currentManifestName = ManifestsBySample[currentSampleNumber].Name;
                // The DAF holds the all-reads coverage and is written only when
                // SaveDataAccessFiles is set. Its name uses the chromosome-friendly form of the
                // manifest name.
                DafFolder = IsisFilePaths.DafFolder(TheAnalysisInfo.AlignmentFolder);

                DataFile = Path.Combine(DafFolder, string.Format("s_G1.{0}.{1}.ByPosition.daf", i + 1, FileCommon.GetChromosomeFilenameFriendlyName(currentManifestName)));
                if (SaveDataAccessFiles)
                {
                    coverage[i][0].SaveDataAccessFile(DataFile);
                }

                // Combined coverage stats come from coverage entry 0 and Read 1 stats from entry
                // 1. Read 2 is processed only when more than one read is reported.
                stats.Samples[i].SampleCoverage = coverage[i][0].GetCoverageStats();
                stats.Samples[i].SampleCoverageByRead[0] = coverage[i][1].GetCoverageStats();

                string filename = string.Format("s_G1.{0}.Manifest.R1", i + 1);
                // Plot paths are written straight into the sample's path arrays through the out
                // parameters.
                coverage[i][1].GenerateCoveragePlot(filename, TheAnalysisInfo.AlignmentFolder, out stats.Samples[i].CoveragePlotPath[0]);
                coverage[i][1].GenerateErrorCoveragePlot(filename, TheAnalysisInfo.AlignmentFolder, out stats.Samples[i].ErrorCoveragePlotPath[0]);

                if (TheAnalysisInfo.ReportAlignReadNumbers.Count > 1)
                {
                    stats.Samples[i].SampleCoverageByRead[1] = coverage[i][2].GetCoverageStats();

                    filename = string.Format("s_G1.{0}.Manifest.R2", i + 1);
                    coverage[i][2].GenerateCoveragePlot(filename, TheAnalysisInfo.AlignmentFolder, out stats.Samples[i].CoveragePlotPath[1]);
                    coverage[i][2].GenerateErrorCoveragePlot(filename, TheAnalysisInfo.AlignmentFolder, out stats.Samples[i].ErrorCoveragePlotPath[1]);
                }
            }

            // Reporting is wrapped so an exception is logged through OnError and the remaining
            // statistics still complete; files written before the failure stay in place.
            try
            {
                // Writes one TSV per distinct manifest, with a column for each sample that uses
                // it.
                ReportSampleAmpliconCoverage(stats);

                // Generate coverage file
                for (int i = 0; i < Sheet.Samples.Count; i++)
                {
                    string filenameFriendlySampleName = FileCommon.GetStrictFilenameFriendlyName(stats.Samples[i].SampleName);
                    string coverageReportFilename = string.Format("{0}_S{1}.coverage.csv.strand", filenameFriendlySampleName, i + 1);
                    string coverageReportPath = Path.Combine(TheAnalysisInfo.AlignmentFolder, coverageReportFilename);
                    // Per-sample coverage goes to a .coverage.csv.strand file. Passing -1 and null
                    // tells GenerateAmpliconCoverageFile there is no second sample.
                    GenerateAmpliconCoverageFile(coverageReportPath, i, stats.AmpliconsBySample[i], -1, null);
                }

                // Generate pool coverage reports
                for (int i = 0; i < Sheet.Samples.Count / 2; ++i)
                {
                    // The combined pool file is named after the pool-1 sample and adds the pool-2
                    // sample's counts region by region.
                    int pool1Index = pairer.GetPool1Index(i);
                    int pool2Index = pairer.GetPool2Index(i);

                    string combinedReportFilenameSampleName = FileCommon.GetStrictFilenameFriendlyName(stats.Samples[pool1Index].SampleName);
                    string combinedCoverageReportFilename = string.Format("{0}_S{1}.coverage.csv", combinedReportFilenameSampleName, pool1Index + 1);
                    string combinedCoverageReportPath = Path.Combine(TheAnalysisInfo.AlignmentFolder, combinedCoverageReportFilename);
                    GenerateAmpliconCoverageFile(combinedCoverageReportPath, pool1Index, stats.AmpliconsBySample[pool1Index], pool2Index, stats.AmpliconsBySample[pool2Index]);
                }
            }
            catch (Exception e)
            {
                this.OnError(string.Format("Error reporting sample+amplicon coverage summary.  Details: {0}", e.ToString()));
            }

            // Fourth pass: read (cluster) metrics. These are checked through Value.HasValue and
            // set to 0 before the pool sums use +=.
            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                int pairIndex = pairer.GetPairIndex(i);
                int currentSampleNumber = i + 1;

                if (!summaryMetricsPool[pairIndex].ReadMetrics.TotalAligned.Value.HasValue)
                    summaryMetricsPool[pairIndex].ReadMetrics.TotalAligned.Value = 0;
                if (!summaryMetricsPool[pairIndex].ReadMetrics.TotalAlignedRead1.Value.HasValue)
                    summaryMetricsPool[pairIndex].ReadMetrics.TotalAlignedRead1.Value = 0;
                if (!summaryMetricsPool[pairIndex].ReadMetrics.TotalAlignedRead2.Value.HasValue)
                    summaryMetricsPool[pairIndex].ReadMetrics.TotalAlignedRead2.Value = 0;
                if (!summaryMetricsPool[pairIndex].CoverageMetrics.UniformityOfCoverage.Value.HasValue)
                    summaryMetricsPool[pairIndex].CoverageMetrics.UniformityOfCoverage.Value = 0;

                if (!summaryMetricsSample[i].ReadMetrics.TotalAligned.Value.HasValue)
                    summaryMetricsSample[i].ReadMetrics.TotalAligned.Value = 0; 
                if (!summaryMetricsSample[i].ReadMetrics.TotalAlignedRead1.Value.HasValue)
                    summaryMetricsSample[i].ReadMetrics.TotalAlignedRead1.Value = 0;
                if (!summaryMetricsSample[i].ReadMetrics.TotalAlignedRead2.Value.HasValue)
                    summaryMetricsSample[i].ReadMetrics.TotalAlignedRead2.Value = 0;
                if (!summaryMetricsSample[i].CoverageMetrics.UniformityOfCoverage.Value.HasValue)
                    summaryMetricsSample[i].CoverageMetrics.UniformityOfCoverage.Value = 0;

                // Raw and PF cluster counts are copied from overallStats onto the reported sample
                // record.
                stats.Samples[i].NumberOfClustersRaw = overallStats.Samples[currentSampleNumber].TotalClustersRaw;
                stats.Samples[i].NumberOfClustersPF = overallStats.Samples[currentSampleNumber].TotalClustersPF;

                summaryMetricsPool[pairIndex].ReadMetrics.TotalAlignedRead1.Value += overallStats.Samples[currentSampleNumber].TotalClustersAlignedPfr1;
                summaryMetricsSample[i].ReadMetrics.TotalAlignedRead1.Value = new long?(overallStats.Samples[currentSampleNumber].TotalClustersAlignedPfr1);
                if (isMultiRead)
                {
                    summaryMetricsPool[pairIndex].ReadMetrics.TotalAlignedRead2.Value += overallStats.Samples[currentSampleNumber].TotalClustersAlignedPfr2;
                }
                summaryMetricsSample[i].ReadMetrics.TotalAlignedRead2.Value = new long?(overallStats.Samples[currentSampleNumber].TotalClustersAlignedPfr2);

                // TotalAligned counts aligned clusters of both reads; for single-read runs the
                // stored Read 2 value is still added here.
                summaryMetricsPool[pairIndex].ReadMetrics.TotalAligned.Value += overallStats.Samples[currentSampleNumber].TotalClustersAlignedPfr1 + overallStats.Samples[currentSampleNumber].TotalClustersAlignedPfr2;
                summaryMetricsSample[i].ReadMetrics.TotalAligned.Value = new long?(overallStats.Samples[currentSampleNumber].TotalClustersAlignedPfr1 + overallStats.Samples[currentSampleNumber].TotalClustersAlignedPfr2);
            }

            // stats.OverallSamples is passed here before the pair loop reads PercentQ30, error
            // rates and PF clusters from it.
            this.PrepareStandardPerSampleStats(overallStats, stats.OverallSamples);

            stats.CleanDummyChromosomeStatsRecords();

            // Fifth pass per pair: i1 and i2 are the pool-1 and pool-2 sample indexes, and their
            // sample numbers (index + 1) select the overallStats records.
            for (int pairIndex = 0; pairIndex < Sheet.Samples.Count / 2; pairIndex++)
            {
                int i1 = pairer.GetPool1Index(pairIndex);
                int i2 = pairer.GetPool2Index(pairIndex);

                int currentSampleNumber1 = i1 + 1;
                int currentSampleNumber2 = i2 + 1;

                OverallSampleStats sampleOverall = overallStats.Samples[currentSampleNumber1];
                OverallSampleStats pairOverall = overallStats.Samples[currentSampleNumber2];

                SummarizedSampleStatistics summary = stats.OverallSamples[i1];
                SummarizedSampleStatistics pairSummary = stats.OverallSamples[i2];

                // Pool variant totals come from the pool-1 sample only; the pool-2 sample's counts
                // are not added.
                summaryMetricsPool[pairIndex].VariantMetrics.SNV.Total.Value = stats.Samples[i1].VariantStats.NumberOfSNPs;
                summaryMetricsPool[pairIndex].VariantMetrics.Indel.Total.Value = stats.Samples[i1].VariantStats.NumberOfIndels;
                summaryMetricsPool[pairIndex].VariantMetrics.Insertion.Total.Value = stats.Samples[i1].VariantStats.NumberOfInsertions;
                summaryMetricsPool[pairIndex].VariantMetrics.Deletion.Total.Value = stats.Samples[i1].VariantStats.NumberOfDeletions;

                // The pool mean is the plain average of the two sample means, not weighted by
                // amplicon count: means of 400 and 600 give 500.
                double ampliconMeanCoverage1 = CalculateMeanCoverage(i1, stats.AmpliconsBySample[i1]);
                double ampliconMeanCoverage2 = CalculateMeanCoverage(i2, stats.AmpliconsBySample[i2]);
                summaryMetricsPool[pairIndex].CoverageMetrics.RegionCoverageMean.Value = (ampliconMeanCoverage1 + ampliconMeanCoverage2) / 2.0;

                summaryMetricsSample[i1].CoverageMetrics.RegionCoverageMean.Value = ampliconMeanCoverage1;
                summaryMetricsSample[i2].CoverageMetrics.RegionCoverageMean.Value = ampliconMeanCoverage2;

                // Uniformity is the percentage of amplicons whose PF clusters, summed over both
                // reads, exceed 20% of the sample's mean. Example: a mean of 500 sets the
                // threshold at 100, and 9 of 10 amplicons above it give 90. A sample with no
                // amplicons gets 0.
                double targetValue = 0.20f * CalculateMeanCoverage(i1, stats.AmpliconsBySample[i1]);
                int amp = 0;
                foreach (AmpliconStatistics ampliconStat in stats.AmpliconsBySample[i1])
                {
                    var clusters = ampliconStat.ClustersPF;
                    var sum = clusters.Length == 2 ? clusters[0] + clusters[1] : clusters[0];

                    if (sum > targetValue)
                    {
                        amp++;
                    }
                }
                summaryMetricsSample[i1].CoverageMetrics.UniformityOfCoverage.Value = stats.AmpliconsBySample[i1].Count > 0 ? 100.0 * amp / stats.AmpliconsBySample[i1].Count : 0.0;

                targetValue = 0.20f * CalculateMeanCoverage(i2, stats.AmpliconsBySample[i2]);
                amp = 0;
                foreach (AmpliconStatistics ampliconStat in stats.AmpliconsBySample[i2])
                {
                    var clusters = ampliconStat.ClustersPF;
                    var sum = clusters.Length == 2 ? clusters[0] + clusters[1] : clusters[0];

                    if (sum > targetValue)
                    {
                        amp++;
                    }
                }
                summaryMetricsSample[i2].CoverageMetrics.UniformityOfCoverage.Value = stats.AmpliconsBySample[i2].Count > 0 ? 100.0 * amp / stats.AmpliconsBySample[i2].Count : 0.0;

                // Pool uniformity is the plain average of the two sample percentages.
                summaryMetricsPool[pairIndex].CoverageMetrics.UniformityOfCoverage.Value = (summaryMetricsSample[i1].CoverageMetrics.UniformityOfCoverage.Value + summaryMetricsSample[i2].CoverageMetrics.UniformityOfCoverage.Value) / 2.0;
                // PF reads are PF clusters times 2 for multi-read runs: 1,000 PF clusters give
                // 2,000 reads, or 1,000 in a single-read run.
                summaryMetricsPool[pairIndex].ReadMetrics.TotalPf.Value = summary.NumberOfClustersPF * (isMultiRead ? 2 : 1) + pairSummary.NumberOfClustersPF * (isMultiRead ? 2 : 1);
                summaryMetricsSample[i1].ReadMetrics.TotalPf.Value = summary.NumberOfClustersPF * (isMultiRead ? 2 : 1);
                summaryMetricsSample[i2].ReadMetrics.TotalPf.Value = pairSummary.NumberOfClustersPF * (isMultiRead ? 2 : 1);

                // Pool Q30 is a base-weighted average. Example: sample values of 90 over 1,000
                // bases and 80 over 3,000 bases give (90,000 + 240,000) / 4,000 = 82.5, when the
                // divisor, the pool TotalPf base count set in the third pass, equals those 4,000
                // bases.
                summaryMetricsPool[pairIndex].BaseMetrics.PercentQ30.Value = summary.PercentQ30 * (sampleOverall.TotalBasesR1 + sampleOverall.TotalBasesR2) + pairSummary.PercentQ30 * (pairOverall.TotalBasesR1 + pairOverall.TotalBasesR2);
                summaryMetricsPool[pairIndex].BaseMetrics.PercentQ30.Value /= summaryMetricsPool[pairIndex].BaseMetrics.TotalPf.Value;
                summaryMetricsSample[i1].BaseMetrics.PercentQ30.Value = summary.PercentQ30;
                summaryMetricsSample[i2].BaseMetrics.PercentQ30.Value = pairSummary.PercentQ30;

                // Per-read Q30 and mismatch rates use the same weighting, dividing by the two
                // samples' bases for that read alone.
                summaryMetricsPool[pairIndex].BaseMetrics.PercentQ30Read1.Value = summary.PercentQ30R1 * sampleOverall.TotalBasesR1 + pairSummary.PercentQ30R1 * pairOverall.TotalBasesR1;
                summaryMetricsPool[pairIndex].BaseMetrics.PercentQ30Read1.Value /= sampleOverall.TotalBasesR1 + pairOverall.TotalBasesR1;
                summaryMetricsSample[i1].BaseMetrics.PercentQ30Read1.Value = summary.PercentQ30R1;
                summaryMetricsSample[i2].BaseMetrics.PercentQ30Read1.Value = pairSummary.PercentQ30R1;


                summaryMetricsPool[pairIndex].BaseMetrics.PercentQ30Read2.Value = summary.PercentQ30R2 * sampleOverall.TotalBasesR2 + pairSummary.PercentQ30R2 * pairOverall.TotalBasesR2;
                summaryMetricsPool[pairIndex].BaseMetrics.PercentQ30Read2.Value /= sampleOverall.TotalBasesR2 + pairOverall.TotalBasesR2;
                summaryMetricsSample[i1].BaseMetrics.PercentQ30Read2.Value = summary.PercentQ30R2;
                summaryMetricsSample[i2].BaseMetrics.PercentQ30Read2.Value = pairSummary.PercentQ30R2;

                summaryMetricsPool[pairIndex].BaseMetrics.MismatchRateRead1.Value = summary.ErrorRateR1 * sampleOverall.TotalBasesR1 + pairSummary.ErrorRateR1 * pairOverall.TotalBasesR1;
                summaryMetricsPool[pairIndex].BaseMetrics.MismatchRateRead1.Value /= sampleOverall.TotalBasesR1 + pairOverall.TotalBasesR1;
                summaryMetricsSample[i1].BaseMetrics.MismatchRateRead1.Value = summary.ErrorRateR1;
                summaryMetricsSample[i2].BaseMetrics.MismatchRateRead1.Value = pairSummary.ErrorRateR1;

                summaryMetricsPool[pairIndex].BaseMetrics.MismatchRateRead2.Value = summary.ErrorRateR2 * sampleOverall.TotalBasesR2 + pairSummary.ErrorRateR2 * pairOverall.TotalBasesR2;
                summaryMetricsPool[pairIndex].BaseMetrics.MismatchRateRead2.Value /= sampleOverall.TotalBasesR2 + pairOverall.TotalBasesR2;
                summaryMetricsSample[i1].BaseMetrics.MismatchRateRead2.Value = summary.ErrorRateR2;
                summaryMetricsSample[i2].BaseMetrics.MismatchRateRead2.Value = pairSummary.ErrorRateR2;

                // The overall mismatch rate weights each read's rate by that read's bases across
                // both samples. The pool numerator is divided only after both sample values are
                // computed.
                summaryMetricsPool[pairIndex].BaseMetrics.MismatchRate.Value = summary.ErrorRateR1 * sampleOverall.TotalBasesR1 + pairSummary.ErrorRateR1 * pairOverall.TotalBasesR1 + summary.ErrorRateR2 * sampleOverall.TotalBasesR2 + pairSummary.ErrorRateR2 * pairOverall.TotalBasesR2;
                summaryMetricsSample[i1].BaseMetrics.MismatchRate.Value = summary.ErrorRateR1 * sampleOverall.TotalBasesR1 + summary.ErrorRateR2 * sampleOverall.TotalBasesR2;
                summaryMetricsSample[i1].BaseMetrics.MismatchRate.Value /= sampleOverall.TotalBasesR1 + sampleOverall.TotalBasesR2;
                summaryMetricsSample[i2].BaseMetrics.MismatchRate.Value = pairSummary.ErrorRateR1 * pairOverall.TotalBasesR1 + pairSummary.ErrorRateR2 * pairOverall.TotalBasesR2;
                summaryMetricsSample[i2].BaseMetrics.MismatchRate.Value /= pairOverall.TotalBasesR1 + pairOverall.TotalBasesR2;
                summaryMetricsPool[pairIndex].BaseMetrics.MismatchRate.Value /= sampleOverall.TotalBasesR1 + pairOverall.TotalBasesR1 + sampleOverall.TotalBasesR2 + pairOverall.TotalBasesR2;

                // The annotation check and the pool variant metrics use the pool-1 sample. dbSNP
                // percentages are copied only when a database was found and an annotator other
                // than None is configured.
                bool haveDatabase = CheckForAnnotations(i1, TheJobInfo.Workflow.WorkflowSettings.VarCallerSettings.Annotation == SupportedVariantAnnotators.SnpEffAndSnpSift);
                // Without summarized variants for the pool-1 sample, the Ts/Tv, passing and
                // het/hom metrics of the pool stay unset.
                if (summary.Variants != null)
                {
                    summaryMetricsPool[pairIndex].VariantMetrics.SNV.TsTvRatio.Value = summary.Variants.TransitionTransversionRatio;

                    summaryMetricsPool[pairIndex].VariantMetrics.SNV.TotalPassing.Value = summary.Variants.SNPs.NumPassingVariants;
                    summaryMetricsPool[pairIndex].VariantMetrics.Insertion.TotalPassing.Value = summary.Variants.Insertions.NumPassingVariants;
                    summaryMetricsPool[pairIndex].VariantMetrics.Deletion.TotalPassing.Value = summary.Variants.Deletions.NumPassingVariants;

                    summaryMetricsPool[pairIndex].VariantMetrics.SNV.HetHomRatio.Value = summary.Variants.SNPs.HeterozygoteToHomozygoteRatio;
                    summaryMetricsPool[pairIndex].VariantMetrics.Insertion.HetHomRatio.Value = summary.Variants.Insertions.HeterozygoteToHomozygoteRatio;
                    summaryMetricsPool[pairIndex].VariantMetrics.Deletion.HetHomRatio.Value = summary.Variants.Deletions.HeterozygoteToHomozygoteRatio;

                    if (haveDatabase && TheJobInfo.Workflow.WorkflowSettings.VarCallerSettings.Annotation != SupportedVariantAnnotators.None)
                    {
                        summaryMetricsPool[pairIndex].VariantMetrics.SNV.PercentPassingInDbSnp.Value = summary.Variants.SNPs.PercentVariantsInDbSnp;
                        summaryMetricsPool[pairIndex].VariantMetrics.Insertion.PercentPassingInDbSnp.Value = summary.Variants.Insertions.PercentVariantsInDbSnp;
                        summaryMetricsPool[pairIndex].VariantMetrics.Deletion.PercentPassingInDbSnp.Value = summary.Variants.Deletions.PercentVariantsInDbSnp;
                    }
                }
            }


            // These run after the per-sample records are final: the cross-sample step averages the
            // amplicon rates set in the third pass, and the run stats take stats.Samples.
            stats.PairedEndByGenome = this.GetPairedEndStats(stats.RunStats);

            GetCrossSampleAmpliconStatistics(stats, overallStats);

            // Add the report AD stats (before overall).
            GetOverallRunStats(stats.RunStats, overallStats, stats.Samples);

            GetPerTileStats(overallStats);

            // A failure while generating the summary page is logged through Error and does not
            // stop the reports or the save.
            try { this.GenerateSummaryPage(overallStats); }
            catch (Exception e) { Error(string.Format("Error generating summary page: {0}", e)); }

            stats.StartTime = TheJobInfo.StartTime;
            // Completion time is the local clock at this point, taken before the summary files and
            // the XML are written.
            stats.CompletionTime = DateTime.Now;

            // Per-sample summary: identity fields come from the sheet, using the first run folder
            // only. Percent aligned is computed from the totals gathered above before the
            // .summary.csv.strand file is written.
            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                summaryMetricsSample[i].SampleMetrics.SampleId.Value = Sheet.Samples[i].SampleID;
                summaryMetricsSample[i].SampleMetrics.SampleName.Value = Sheet.Samples[i].Name;
                summaryMetricsSample[i].SampleMetrics.RunFolder.Value = Sheet.Samples[i].RunFolders[0];
                summaryMetricsSample[i].SampleMetrics.SetReferenceGenomeName(Sheet.Samples[i], TheAnalysisInfo);

                summaryMetricsSample[i].ReadMetrics.CalculatePercentAligned(isMultiRead);
                summaryMetricsSample[i].BaseMetrics.CalculatePercentAligned(isMultiRead);

                string filenameFriendlySampleName = FileCommon.GetStrictFilenameFriendlyName(stats.Samples[i].SampleName);
                string summaryReportFilename = string.Format("{0}_S{1}.summary.csv.strand", filenameFriendlySampleName, i + 1);
                string summaryReportPath = Path.Combine(TheAnalysisInfo.AlignmentFolder, summaryReportFilename);
                summaryMetricsSample[i].WriteSummaryMetrics(summaryReportPath, "AmpliconDS Summary Report");
            }

            // Per-pair summary: the IDs of both samples are joined with a comma, while the name,
            // run folder and reference come from the pool-1 sample. The manifest labels are fixed
            // strings, not manifest names.
            for (int pairIndex = 0; pairIndex < Sheet.Samples.Count / 2; pairIndex++)
            {
                int pool1Index = pairer.GetPool1Index(pairIndex);
                int pool2Index = pairer.GetPool2Index(pairIndex);

                summaryMetricsPool[pairIndex].SampleMetrics.SampleId.Value = summaryMetricsSample[pool1Index].SampleMetrics.SampleId.Value + ", " + summaryMetricsSample[pool2Index].SampleMetrics.SampleId.Value;
                summaryMetricsPool[pairIndex].SampleMetrics.SampleName.Value = Sheet.Samples[pool1Index].Name;
                summaryMetricsPool[pairIndex].SampleMetrics.RunFolder.Value = Sheet.Samples[pool1Index].RunFolders[0];

                summaryMetricsPool[pairIndex].AmpliconDSMetrics.Manifest1.Value = "Pool_FPA";
                summaryMetricsPool[pairIndex].AmpliconDSMetrics.Manifest2.Value = "Pool_FPB";

                summaryMetricsPool[pairIndex].SampleMetrics.SetReferenceGenomeName(Sheet.Samples[pool1Index], TheAnalysisInfo);

                summaryMetricsPool[pairIndex].ReadMetrics.CalculatePercentAligned(isMultiRead);
                summaryMetricsPool[pairIndex].BaseMetrics.CalculatePercentAligned(isMultiRead);

                string filenameFriendlySampleName = FileCommon.GetStrictFilenameFriendlyName(stats.Samples[pool1Index].SampleName);
                string combinedSummaryReportFilename = string.Format("{0}_S{1}.summary.csv", filenameFriendlySampleName, pool1Index + 1);
                string combinedSummaryReportPath = Path.Combine(TheAnalysisInfo.AlignmentFolder, combinedSummaryReportFilename);

                // The combined file holds three records in order: pool, pool-1 sample, pool-2
                // sample.
                var combinedMetrics = new List<WorkflowSummaryMetrics> { summaryMetricsPool[pairIndex], summaryMetricsSample[pool1Index], summaryMetricsSample[pool2Index] };
                WorkflowSummaryMetrics.WriteSummaryMetrics(combinedMetrics, combinedSummaryReportPath, "AmpliconDS Summary Report");
            }

            OnLog("Saving...");
            string fileNameNoPath = StatisticsAmplicon.FileName;

            // The same XML is written twice under StatisticsAmplicon.FileName, once to the run
            // folder and once to the alignment folder.
            string pathToSave = Path.Combine(TheJobInfo.RunFolder, fileNameNoPath);
            Utilities.XMLSerialize(stats, pathToSave);

            pathToSave = Path.Combine(TheJobInfo.AlignmentFolder, fileNameNoPath);
            Utilities.XMLSerialize(stats, pathToSave);

            OnLog("Amplicon Statistics Complete");
        }

        /// <summary>
        /// Writes one tab-separated matrix per distinct manifest, named
        /// AmpliconCoverage_M&lt;n&gt;.tsv with n starting at 1. Rows are the manifest's targets,
        /// columns are the samples using that manifest entry, and cells are PF clusters summed over
        /// both reads. Every cell ends with a tab, and the header opens with an empty cell above
        /// the target names.
        /// </summary>
        private void ReportSampleAmpliconCoverage(StatisticsAmplicon stats)
        {
            for (int i = 0; i < Manifests.Length; i++)
            {
                string reportPath = Path.Combine(TheAnalysisInfo.AlignmentFolder, String.Format("AmpliconCoverage_M{0}.tsv", i + 1));
                OnLog(String.Format("Writing coverage by amplicon + sample to {0}", reportPath));

                AmpliconManifest currentManifest = Manifests[i];

                // Create report
                using (StreamWriter writer = new StreamWriter(reportPath))
                {
                    // Write header
                    writer.Write("\t");
                    for (int sampleIndex = 0; sampleIndex < Sheet.Samples.Count; sampleIndex++)
                    {
                        // Skip samples that aren't using current manifest
                        if (ManifestsBySample[sampleIndex + 1] != currentManifest)
                        {
                            continue;
                        }

                        writer.Write("{0}\t", Sheet.Samples[sampleIndex].SampleID);
                    }
                    writer.WriteLine();

                    // Write each row
                    for (int ampliconIndex = 0; ampliconIndex < currentManifest.Targets.Length; ampliconIndex++)
                    {
                        writer.Write("{0}\t", currentManifest.Targets[ampliconIndex].Name);
                        for (int sampleIndex = 0; sampleIndex < Sheet.Samples.Count; sampleIndex++) 
                        {
                            // Skip samples that aren't using current manifest
                            if (ManifestsBySample[sampleIndex + 1] != currentManifest)
                            {
                                continue;
                            }

                            // The sample's amplicon list is indexed by target position, which
                            // matches because the list was filled in Targets order for this same
                            // manifest.
                            long[] c1 = stats.AmpliconsBySample[sampleIndex][ampliconIndex].ClustersPF;

                            // With two read entries the counts are summed, otherwise only the
                            // first is used: PF clusters of 120 and 118 give 238.
                            long total = c1.Length == 2 ? c1[0] + c1[1] : c1[0];

                            writer.Write("{0}\t", total);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// For each distinct manifest, loads its reference FASTA from the Reference subfolder of
        /// the alignment folder and adds each sample that uses the manifest to a consensus. The
        /// variant array is read at j - 1 for sample number j.
        /// </summary>
        private void GenerateConsensusReport(StatisticsAmplicon stats, List<VcfVariant>[] allVariantsBySample)
        {
            // The variant folder is created if missing, even when SaveDataAccessFiles later keeps
            // the file from being written.
            string outputFolder = Path.Combine(TheAnalysisInfo.AlignmentFolder, AnalysisInfo.VariantFolder);
            if (!Directory.Exists(outputFolder))
                Directory.CreateDirectory(outputFolder);

            // Create one report per unique manifest used in analysis
            foreach (AmpliconManifest currentManifest in Manifests)
            {
                // Load manifest reference sequence
                string referenceFolderPath = Path.Combine(TheAnalysisInfo.AlignmentFolder, "Reference");
                string referencePath = Path.Combine(referenceFolderPath, string.Format("{0}.fa", currentManifest.Name));
                string referenceSequence = Utilities.LoadFASTA(referencePath);

                // Generate report
                string manifestName = currentManifest.Name;
                // A .txt extension is stripped for the output name only, so "panel.txt" becomes
                // "panel"; the FASTA path above keeps the full name.
                if (manifestName.EndsWith(".txt"))
                {
                    manifestName = Path.Combine(Path.GetDirectoryName(manifestName), Path.GetFileNameWithoutExtension(manifestName));
                }
                string outputPath = Path.Combine(outputFolder, String.Format("s_G1.{0}.consensus.txt", manifestName));

                // First determine how many samples are using this manifest
                int sampleCount = 0;
                // Counting starts at entry 1, skipping slot 0, so only sheet samples are counted;
                // the count sizes the consensus.
                for (int i = 1; i < ManifestsBySample.Length; i++)
                {
                    if (ManifestsBySample[i] == currentManifest)
                    {
                        sampleCount++;
                    }
                }

                // Build consensus sequences
                var consensus = new ConsensusSequence(referenceSequence, sampleCount);

                int sampleIndex = 0;
                for (int j = 1; j < ManifestsBySample.Length; j++)
                {
                    // Only use samples that use the current manifest
                    if(ManifestsBySample[j] != currentManifest)
                    {
                        continue;
                    }
                    // Samples are numbered from 1 within this manifest, independent of their sheet
                    // numbers.
                    consensus.AddSampleData(currentManifest, allVariantsBySample[j - 1], sampleIndex + 1);
                    sampleIndex++;
                }
                // Save result
                if (SaveDataAccessFiles)
                {
                    consensus.SaveDataAccessFile(outputPath);
                }
            }
        }

        /// <summary>
        /// Copies design coordinates from the target onto an aggregate record. The concatenated
        /// range runs from the target's offset to the offset plus the full amplicon length: offset
        /// 1,000 and a 150-base amplicon give 1,000 to 1,150. Nothing is set when the target, the
        /// record or the full sequence is null.
        /// </summary>
        private void MapRelativeCoordinates(AmpliconStatistics ampliconStat, ProbeSetTarget target)
        {
            // This if statement checks for NULL targets.
            if(target != null && ampliconStat != null && target.FullAmpliconSequence!=null)
            {
                ampliconStat.ConcatenatedStart = target.ConcatenatedOffset;
                ampliconStat.ConcatenatedEnd = target.ConcatenatedOffset + target.FullAmpliconSequence.Length;
                ampliconStat.DesignChromosome = target.Chromosome;
                ampliconStat.DesignChromosomeStart = target.StartPosition;
            }
        }

        /// <summary>
        /// Writes a CSV with a Region,Coverage header and one row per target of the first sample's
        /// manifest, coverage being PF clusters over both reads. When sampleIndex2 is 0 or more and
        /// stats2 is given, the second sample's counts are added by target name. Names found only
        /// there become new rows, and all rows are sorted by name with the default string ordering.
        /// </summary>
        private void GenerateAmpliconCoverageFile(string outputPath, int sampleIndex1, List<AmpliconStatistics> stats1, int sampleIndex2, List<AmpliconStatistics> stats2, string delimiter = ",")
        {
            using (var writer = new StreamWriter(outputPath))
            {
                writer.WriteLine(String.Join(delimiter, new string[] { "Region", "Coverage" }));

                Dictionary<string, long> coverageReport = new Dictionary<string, long>();
                for (int i = 0; i < Manifests.Length; i++)
                {
                    AmpliconManifest currentManifest = Manifests[i];

                    // Skip samples that aren't using current manifest
                    if (ManifestsBySample[sampleIndex1 + 1] != currentManifest)
                    {
                        continue;
                    }

                    for (int ampliconIndex = 0; ampliconIndex < currentManifest.Targets.Length; ampliconIndex++)
                    {
                        // stats1 must follow the Targets order of this same manifest, as built in
                        // the first pass.
                        long[] clusters = stats1[ampliconIndex].ClustersPF;

                        long total = clusters.Length == 2 ? clusters[0] + clusters[1] : clusters[0];

                        // Add throws on a target name repeated within the manifest; the caller's
                        // try block logs that as a reporting error.
                        coverageReport.Add(currentManifest.Targets[ampliconIndex].Name, total);
                    }
                }

                // If sampleIndex2 is not -1, it means we have a pool sample and need to combine
                // coverage for both the pool sample and its original.
                if (sampleIndex2 >= 0 && stats2 != null)
                {
                    for (int i = 0; i < Manifests.Length; i++)
                    {
                        AmpliconManifest currentManifest = Manifests[i];

                        // Skip samples that aren't using current manifest
                        if (ManifestsBySample[sampleIndex2 + 1] != currentManifest)
                        {
                            continue;
                        }

                        for (int ampliconIndex = 0; ampliconIndex < currentManifest.Targets.Length; ampliconIndex++)
                        {
                            long[] clusters = stats2[ampliconIndex].ClustersPF;

                            long total = clusters.Length == 2 ? clusters[0] + clusters[1] : clusters[0];
                            var ampliconName = currentManifest.Targets[ampliconIndex].Name;

                            if (coverageReport.ContainsKey(ampliconName))
                            {
                                // Matching names are summed: region A with 220 clusters in pool 1
                                // and 80 in pool 2 is written as A,300.
                                coverageReport[ampliconName] += total;
                            }
                            else
                            {
                                coverageReport.Add(ampliconName, total);
                            }
                        }
                    }
                }

                // Rows always join with a comma; the delimiter parameter only affects the header.
                foreach (var row in coverageReport.OrderBy(x => x.Key))
                {
                    writer.WriteLine(string.Format("{0},{1}", row.Key, row.Value.ToString()));
                }
            }
        }

        /// <summary>
        /// Calculates the amount of non-overlapping sequence covered by amplicons in the manifest.
        /// </summary>
        /// <param name="manifest">The target manifest.</param>
        /// <returns>Total non-overlapping sequence covered by amplicons in the manifest.</returns>
        private long CalculateManifestTotalRegionLength(AmpliconManifest manifest)
        {
            // Targets are grouped by chromosome and each group is sorted by start. A single sweep
            // then tracks cur_end, the last covered position, and each interval adds only its part
            // beyond cur_end. Start and end are both inclusive.
            long regionsTotalLength = 0;

            // First break all the amplicon targets by chromosome
            Dictionary<string, int> chrTargetIndex = new Dictionary<string, int>();
            List<List<Tuple<long, long>>> manifestTargetByChrs = new List<List<Tuple<long, long>>>();

            foreach (ProbeSetTarget target in manifest.Targets)
            {
                if(!chrTargetIndex.ContainsKey(target.Chromosome))
                {
                    // chrTargetIndex maps a chromosome name to its position in
                    // manifestTargetByChrs, in first-seen order.
                    chrTargetIndex.Add(target.Chromosome, chrTargetIndex.Count);

                    manifestTargetByChrs.Add(new List<Tuple<long, long>>());
                    manifestTargetByChrs.Last().Add(new Tuple<long, long>((long)target.StartPosition, (long)target.EndPosition));
                }
                else
                {
                    manifestTargetByChrs[chrTargetIndex[target.Chromosome]].Add(new Tuple<long, long>((long)target.StartPosition, (long)target.EndPosition));
                }
            }


            foreach (List<Tuple<long, long>> targetsByChr in manifestTargetByChrs)
            {
                // Sorting is by start only; the sweep does not depend on the order of intervals
                // that share a start.
                targetsByChr.Sort(delegate(Tuple<long, long> x, Tuple<long, long> y)
                {
                    return x.Item1.CompareTo(y.Item1);
                });
            

                // Union all the non-overlapped amplicon segment for each chromosome
                long cur_end = 0;
                // cur_end resets to 0 for each chromosome, so the first interval of a chromosome
                // is counted from its own start.
                long cur_start = 0;

                foreach (Tuple<long, long> target in targetsByChr)
                {
                    //Use inclusive start/end (as in BED but not in Sapphire) 
                    cur_start = target.Item1;
                    // Overlap trimming: [100,200] adds 101, then [150,250] starts at 201 and adds
                    // 50, giving 151 in total, the same as 250 - 100 + 1. An interval lying inside
                    // an earlier one leaves cur_start past cur_end and adds nothing.
                    if (cur_end >= cur_start)
                        cur_start = cur_end + 1;

                    if (target.Item2 > cur_end)
                        cur_end = target.Item2;

                    // Only a piece whose end is greater than its start is added, so a piece of
                    // exactly one base, where end equals start, adds nothing.
                    if (cur_end - cur_start > 0)
                        regionsTotalLength += cur_end - cur_start + 1;
                }
            }

            return regionsTotalLength;
        }

        private double CalculateMeanCoverage(int sampleIndex, List<AmpliconStatistics> stats)
        {
            // Computes mean PF clusters per amplicon: sums both reads for each target of the
            // sample's manifest and divides by the target count. Example: three amplicons with
            // 300, 600 and 900 give 600. The first matching manifest with targets ends the search,
            // and the result is 0 if none matches.
            double ampliconMeanCoverage = 0;
            long ampliconTotalCoverage = 0;
            for (int i = 0; i < Manifests.Length; i++)
            {
                AmpliconManifest currentManifest = Manifests[i];

                // Skip samples that aren't using current manifest
                if (ManifestsBySample[sampleIndex + 1] != currentManifest)
                {
                    continue;
                }

                for (int ampliconIndex = 0; ampliconIndex < currentManifest.Targets.Length; ampliconIndex++)
                {
                    // stats is indexed by target position, matching the Targets order used in the
                    // first pass.
                    long[] clusters = stats[ampliconIndex].ClustersPF;

                    ampliconTotalCoverage += clusters.Length == 2 ? clusters[0] + clusters[1] : clusters[0];
                }

                if (currentManifest.Targets.Length > 0)
                {
                    ampliconMeanCoverage = ((double)ampliconTotalCoverage) / currentManifest.Targets.Length;
                    break;
                }
            }

            return ampliconMeanCoverage;
        }

        /// <summary>
        /// Fills in relative coordinate data for each amplicon and aggregates key statistics across amplicons
        /// from multiple samples.
        /// </summary>
        /// <param name="stats">The overall amplicon statistic including all samples.</param>
        /// <param name="overallStats">The overall common statistic.</param>
        private void GetCrossSampleAmpliconStatistics(StatisticsAmplicon stats, OverallCommonStats overallStats)
        {
            // Do aggregation for each target regardless of amplicon
            var targetToAggregateStats = new Dictionary<string, AmpliconStatistics>();
            // Aggregation is keyed by amplicon name, so the same name in different samples, or in
            // different manifests, lands in one record.
            var targetToSampleCount = new Dictionary<string, int>();

            foreach (var sampleStat in stats.AmpliconsBySample)
            {
                foreach (var ampliconStat in sampleStat)
                {
                    // Do not summarize the null placeholders for non-amplified manifests
                    if (ampliconStat.Name == null)
                    {
                        continue;
                    }

                    if (!targetToAggregateStats.ContainsKey(ampliconStat.Name))
                    {
                        // The aggregate is sized like the per-sample records, so the per-read
                        // loops below stay within both.
                        targetToAggregateStats[ampliconStat.Name] = new AmpliconStatistics(overallStats.CyclesForAlignedRead) { Name = ampliconStat.Name, Manifest = ampliconStat.Manifest };
                    }

                    if (!targetToSampleCount.ContainsKey(ampliconStat.Name))
                    {
                        targetToSampleCount[ampliconStat.Name] = 0;
                    }

                    // Accumulate across samples
                    for (int i = 0; i < overallStats.CyclesForAlignedRead.Count; ++i)
                    {
                        targetToAggregateStats[ampliconStat.Name].ErrorRate[i] += ampliconStat.ErrorRate[i];
                        targetToAggregateStats[ampliconStat.Name].NoCallRate[i] += ampliconStat.NoCallRate[i];
                        targetToAggregateStats[ampliconStat.Name].ClustersRaw[i] += ampliconStat.ClustersRaw[i];
                        targetToAggregateStats[ampliconStat.Name].ClustersPF[i] += ampliconStat.ClustersPF[i];

                        // Accumulate variants positions for each sample.
                        if(i == 0)
                        {
                            targetToAggregateStats[ampliconStat.Name].VariantInfo.NumberOfSNPs          += ampliconStat.VariantInfo.NumberOfSNPs;
                            targetToAggregateStats[ampliconStat.Name].VariantInfo.NumberOfIndels        += ampliconStat.VariantInfo.NumberOfIndels;
                            targetToAggregateStats[ampliconStat.Name].VariantInfo.NumberHeterozygousSNPs+= ampliconStat.VariantInfo.NumberHeterozygousSNPs;
                            targetToAggregateStats[ampliconStat.Name].VariantInfo.NumberHomozygousSNPs  += ampliconStat.VariantInfo.NumberHomozygousSNPs;
                            targetToAggregateStats[ampliconStat.Name].VariantInfo.NumberOfInsertions    += ampliconStat.VariantInfo.NumberOfInsertions;
                            targetToAggregateStats[ampliconStat.Name].VariantInfo.NumberOfDeletions     += ampliconStat.VariantInfo.NumberOfDeletions;

                            targetToSampleCount[ampliconStat.Name]++;
                        }
                    }
                }
            }

            // Average the data columns across samples
            foreach (var ampliconName in targetToAggregateStats.Keys.ToArray())
            {
                for (int i = 0; i < overallStats.CyclesForAlignedRead.Count; ++i)
                {
                    // Only the two rate arrays are divided, giving per-sample means, while cluster
                    // counts stay as totals. Example: error rates of 0.4 and 0.6 in two samples
                    // become 0.5, while PF clusters of 100 and 300 stay 400.
                    if(targetToSampleCount[ampliconName] > 0)
                    {
                        targetToAggregateStats[ampliconName].ErrorRate[i] /= targetToSampleCount[ampliconName];
                        targetToAggregateStats[ampliconName].NoCallRate[i] /= targetToSampleCount[ampliconName];
                    }
                }
            }

            // Finally, put each aggregation back into stats based on their appropriate amplicon manifests
            stats.Amplicons = new List<AmpliconStatistics>();

            // Take care "null placeholder" for non-amplified manifests
            foreach (AmpliconManifest manifest in Manifests)
            {
                // Output follows the order of Manifests and then their Targets. A target with no
                // aggregate gets a record holding only its name and manifest, built with the
                // parameterless constructor.
                foreach (var target in manifest.Targets)
                {
                    if (targetToAggregateStats.ContainsKey(target.Name))
                    {
                        // Design coordinates are set only on aggregates. A name shared by several
                        // manifests adds the same aggregate object once per target, and its
                        // coordinates come from the last such target.
                        MapRelativeCoordinates(targetToAggregateStats[target.Name], target);
                        stats.Amplicons.Add(targetToAggregateStats[target.Name]);
                    }
                    else
                    {
                        var null_stat = new AmpliconStatistics { Name = target.Name, Manifest = manifest.Name };
                        stats.Amplicons.Add(null_stat);
                    }
                }
            }
        }
    }
}
