/*
 * Calls copy number changes from amplicon coverage tables. Coverage for each sheet sample is read
 * from tab-separated files and divided by that sample's median. Control samples are pooled per
 * manifest by geometric mean, and each non-control sample becomes log2 ratios against its
 * manifest's pool. Those ratios are centred and scaled, averaged per gene, merged across manifests
 * by keeping the value nearest zero, and turned into MAD scores. CallCNVs runs these steps in a
 * fixed order because each step reads protected fields that the step before it fills. Score tables
 * and sample correlation matrices are written under a CNV folder.
 */
using Isis.Shared;
using Ralnedex.SecondaryAnalysis.VariantCalling;
using SequencingFiles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using static Ralnedex.SecondaryAnalysis.StatisticsAnalysis;
using Ralnedex.NumericalAnalysis;
using static Isis.Shared.SecondaryAnalysisWorkflow;
using Ralnedex.Common;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Amplicon-mode/Dx copy number variant calling
    /// </summary>
    public class AmpliconDSCNVCalling
    {
        /// <summary>
        /// Added to both sides of the log2 ratio, so a zero count on either side still gives a
        /// finite value; with x = y = 0 the ratio is log2(PseudoCount / PseudoCount) = 0.
        /// </summary>
        protected double PseudoCount;
        protected string CNVFolder;
        protected AnalysisInfo AnalysisInfo;
        protected AmpliconManifest[] ManifestsBySample;
        protected List<AmpliconManifest> Manifests;
        protected SampleSheet Sheet;
        protected CallbackLog OnLog;
        protected CallbackLog OnError;
        /// <summary>
        /// Slot index is the sheet Index minus one. A slot stays null if no coverage file has a
        /// header column matching that sample's ID.
        /// </summary>
        protected Dictionary<string, double>[] AmpliconCoverageBySample; //by SampleID - 1
        protected Dictionary<string, double>[] PerSampleNormalizedAmpliconCoverageBySample; //by SampleID - 1
        /// <summary>
        /// Pooled control per manifest, mapping target name to the averaged median-scaled control
        /// value. Only manifests used by at least one control sample get an entry.
        /// </summary>
        protected Dictionary<AmpliconManifest, Dictionary<string, double>> ControlSampleByManifest;
        protected string[] ControlSampleNames;
        /// <summary>
        /// Matrix rows and columns follow the order of ControlSampleNames.
        /// </summary>
        protected Dictionary<AmpliconManifest, double[,]> ControlSampleCorrelationByManifest;
        protected string[] SampleNames;
        /// <summary>
        /// Matrix rows and columns follow the order of SampleNames, with controls first.
        /// </summary>
        protected Dictionary<AmpliconManifest, double[,]> SampleCorrelationByManifest;
        /// <summary>
        /// Holds non-control samples only. Values are log2 ratios against the pooled control,
        /// before centring.
        /// </summary>
        protected Dictionary<string, Dictionary<AmpliconManifest, Dictionary<string, double>>> CoverageByManifestBySampleName; //[sampleName][manifest][target]
        protected Dictionary<string, Dictionary<AmpliconManifest, Dictionary<string, double>>> CenteredScaledCoverageByManifestBySampleName; //[sampleName][manifest][target]
        protected Dictionary<string, Dictionary<AmpliconManifest, Dictionary<string, double>>> GeneCoverageByManifestBySampleName; //[sampleName][manifest][gene]
        protected Dictionary<string, Dictionary<string, double>> GeneCoverageBySampleName; //[sampleName][gene]
        protected Dictionary<string, Dictionary<string, double>> OutlierScoresBySampleName; //[sampleName][gene]
        /// <summary>
        /// Counted from every target in Manifests, including targets whose names end in _OT.
        /// </summary>
        protected Dictionary<string, int> NumAmpliconsByGeneName;
        /// <summary>
        /// Glob pattern passed to Directory.GetFiles in the alignment folder.
        /// </summary>
        protected string AmpliconCoveragePattern = "AmpliconCoverage_M*.tsv";
        /// <summary>
        /// Splits a target name of the form GENEexN[_suffix].rest. For "ABCex3_OT.1" it gives
        /// GeneName "ABC", Exon "ex3" and IsOT true. A name with no '.' or no "ex" makes Substring
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        private class TargetName
        {
            public string GeneName { get; set; }
            public string Exon { get; set; }
            public bool IsOT { get; set; }

            public TargetName(string targetName)
            {
                int start = 0;
                // Only the text before the first '.' is parsed; everything after it is ignored.
                int index = targetName.IndexOf('.');
                string substr = targetName.Substring(start, index - start);
                // The gene name ends at the first "ex" in the name, so Exon starts with "ex".
                index = substr.IndexOf("ex");
                GeneName = substr.Substring(start, index - start);

                start = index;
                // Looks for the suffix separator only after the exon marker, so underscores inside
                // the gene part are not seen.
                index = substr.IndexOf('_', start);

                IsOT = false;
                // With no underscore, the exon runs to the end of the parsed text and IsOT stays
                // false.
                if (index == -1)
                    index = substr.Length;
                else
                {
                    string postfix = substr.Substring(index + 1);
                    // Only a suffix of exactly "OT" marks the target; other suffixes are cut from
                    // Exon but do not set IsOT.
                    if (postfix.CompareTo("OT") == 0)
                        IsOT = true;
                }

                Exon = substr.Substring(start, index - start);
            }
        }

        /// <summary>
        /// ManifestsBySample is read with the one-based sheet Index (i + 1 for list position i).
        /// </summary>
        public AmpliconDSCNVCalling(AmpliconWorkflowSettings ampliconSettings, AnalysisInfo analysisInfo, AmpliconManifest[] manifestsBySample, SampleSheet sheet, CallbackLog log, CallbackLog error)
        {
            PseudoCount = ampliconSettings.PseudoCount;
            AnalysisInfo = analysisInfo;
            ManifestsBySample = manifestsBySample;
            Sheet = sheet;
            // The CNV folder is created here so that every later writer can open files in it
            // without checking.
            CNVFolder = Path.Combine(analysisInfo.AlignmentFolder, "CNV");
            if (!Directory.Exists(CNVFolder))
                Directory.CreateDirectory(CNVFolder);
            OnLog = log;
            OnError = error;
        }

        /// <summary>
        /// Runs the pipeline. The order is required: each step reads fields that earlier steps
        /// fill. For example, PerSampleNormalization needs AmpliconCoverageBySample, and
        /// WriteOutlierScores needs Manifests from GetControlSample.
        /// </summary>
        public void CallCNVs()
        {
            OnLog("Reading amplicon coverage");
            GetAmpliconCoverage();

            OnLog("Per-sample normalization");
            PerSampleNormalization();

            OnLog("Pooling control samples");
            GetControlSample(GeometricMean);

            OnLog(String.Format("Normalization by the pooled control sample (pseudo count: {0})", PseudoCount));
            // With PseudoCount 0.1, a sample value of 2 against a control of 1 gives log2(2.1 /
            // 1.1) ≈ 0.933.
            NormalizeByControl((double x, double y) => Math.Log((x + PseudoCount) / (y + PseudoCount), 2));

            OnLog("Centering and scaling log2 ratios");
            CenterScaleLog2Ratios();

            OnLog("Computing gene-level coverage");
            GetGeneCoverage();

            OnLog("Aggregating gene-level coverage");
            // For each gene, keeps the manifest value closest to zero with its sign. Values 0.8
            // and -0.3 give -0.3.
            GeneCoverageBySampleName = AggregateScores(GeneCoverageByManifestBySampleName, SignedMinAbs);

            OnLog("Computing outlier scores");
            OutlierScoresBySampleName = ComputeMADScores(GeneCoverageBySampleName);

            OnLog("Writing outlier scores to file");
            WriteOutlierScores(OutlierScoresBySampleName);

            OnLog("Computing control sample correlation matrix");
            ComputeControlSampleCorrelation();

            OnLog("Writing control sample correlation matrix to file");
            WriteSampleCorrelation("ControlSampleCorrelationMatrix.txt", ControlSampleCorrelationByManifest, ControlSampleNames);

            OnLog("Computing sample correlation matrix");
            ComputeSampleCorrelation();

            OnLog("Writing sample correlation matrix to file");
            WriteSampleCorrelation("SampleCorrelationMatrix.txt", SampleCorrelationByManifest, SampleNames);

            OnLog("Writing centered and scaled log ratios to file");
            WriteCenteredScaledCoverage();

            OnLog("Copying CNV HTML report to output folder");
            CopyCNVReport();
        }

        /// <summary>
        /// Maps sample ID to zero-based position (sheet Index minus one). If an ID repeats, the
        /// later sample's position wins.
        /// </summary>
        Dictionary<string, int> GetSampleID2Index()
        {
            Dictionary<string, int> SampleID2Index = new Dictionary<string, int>();
            foreach (AmpliconSample s in Sheet.Samples)
                SampleID2Index[s.SampleID] = s.Index - 1;
            return SampleID2Index;
        }

        /// <summary>
        /// Header token i is paired with data column i + 1, because column 0 of each data row is
        /// the target name. A sample ID found in several files keeps only the last file's values,
        /// since a new dictionary is made each time its column is seen.
        /// </summary>
        private void GetAmpliconCoverage()
        {
            Dictionary<string, int> SampleID2Index = GetSampleID2Index();
            AmpliconCoverageBySample = new Dictionary<string, double>[Sheet.Samples.Count];

            char[] tab = new char[1] { '\t' };
            string[] coveragefiles = Directory.GetFiles(AnalysisInfo.AlignmentFolder, AmpliconCoveragePattern);
            foreach (string filename in coveragefiles)
            {
                using (StreamReader sr = new StreamReader(filename))
                {
                    string line = sr.ReadLine();
                    // Trim drops leading whitespace, so a header that begins with a tab still
                    // yields tokens that line up with entries[i + 1].
                    string[] tokens = line.Trim().Split(tab);
                    int[] sIndices = new int[tokens.Length];
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        if (SampleID2Index.ContainsKey(tokens[i]))
                        {
                            sIndices[i] = SampleID2Index[tokens[i]];
                            AmpliconCoverageBySample[sIndices[i]] = new Dictionary<string, double>();
                        }
                        else
                        {
                            // -1 marks header columns whose ID is not in the sample sheet; those
                            // columns are skipped.
                            sIndices[i] = -1;
                        }
                    }
                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] entries = line.Trim().Split(tab);
                        string targetName = entries[0];
                        TargetName t = new TargetName(targetName);

                        // Off-target amplicons are dropped here, so no later step or output sees
                        // them.
                        if (t.IsOT)
                            continue;

                        for (int i = 0; i < tokens.Length; i++)
                        {
                            if (sIndices[i] != -1)
                            {
                                AmpliconCoverageBySample[sIndices[i]][targetName] = Convert.ToDouble(entries[i + 1]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Divides each sample by its median coverage. Values 10, 20 and 40 (median 20) become 0.5,
        /// 1 and 2. Every sheet sample must have coverage loaded, or the null slot throws.
        /// </summary>
        private void PerSampleNormalization()
        {
            PerSampleNormalizedAmpliconCoverageBySample = new Dictionary<string, double>[Sheet.Samples.Count];
            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                double sizeFactor = DescriptiveStatistics.Median(AmpliconCoverageBySample[i].Values.ToArray());
                // A zero median would divide every value by zero, so such a sample is left
                // unscaled.
                if (sizeFactor == 0)
                    sizeFactor = 1;
                PerSampleNormalizedAmpliconCoverageBySample[i] = Scale(AmpliconCoverageBySample[i], sizeFactor);
            }
        }

        /// <summary>
        /// Groups each control's median-scaled values by its manifest and target, then reduces each
        /// group with the given average. A target missing from some controls is averaged over fewer
        /// values.
        /// </summary>
        private void GetControlSample(Func<List<double>, double> average)
        {
            //pool control samples
            Dictionary<AmpliconManifest, Dictionary<string, List<double>>> coverageListByManifestByTargetName = new Dictionary<AmpliconManifest, Dictionary<string, List<double>>>();
            // Manifests lists only manifests used by control samples, in first-seen order. Later
            // output columns follow this list.
            Manifests = new List<AmpliconManifest>();
            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                AmpliconSample s = (AmpliconSample)Sheet.Samples[i];
                if (s.Control)
                {
                    // The sheet Index is one-based, hence i + 1.
                    AmpliconManifest manifest = ManifestsBySample[i + 1];
                    if (!Manifests.Contains(manifest))
                        Manifests.Add(manifest);
                    if (!coverageListByManifestByTargetName.ContainsKey(manifest))
                        coverageListByManifestByTargetName[manifest] = new Dictionary<string, List<double>>();
                    foreach (KeyValuePair<string, double> coveragePerTarget in PerSampleNormalizedAmpliconCoverageBySample[i])
                    {
                        if (!coverageListByManifestByTargetName[manifest].ContainsKey(coveragePerTarget.Key))
                            coverageListByManifestByTargetName[manifest][coveragePerTarget.Key] = new List<double>();
                        coverageListByManifestByTargetName[manifest][coveragePerTarget.Key].Add(coveragePerTarget.Value);
                    }
                }
            }

            ControlSampleByManifest = new Dictionary<AmpliconManifest, Dictionary<string, double>>();
            foreach (AmpliconManifest manifest in coverageListByManifestByTargetName.Keys)
            {
                ControlSampleByManifest[manifest] = new Dictionary<string, double>();
                foreach (KeyValuePair<string, List<double>> coveragePerTarget in coverageListByManifestByTargetName[manifest])
                    ControlSampleByManifest[manifest][coveragePerTarget.Key] = average(coveragePerTarget.Value);
            }
        }

        /// <summary>
        /// Produces ratios for non-control samples only. A sample whose manifest has no control
        /// pool throws KeyNotFoundException. A sample name listed once per manifest collects one
        /// entry per manifest under that name.
        /// </summary>
        private void NormalizeByControl(Func<double, double, double> normalize)
        {
            CoverageByManifestBySampleName = new Dictionary<string, Dictionary<AmpliconManifest, Dictionary<string, double>>>();

            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                AmpliconSample s = (AmpliconSample)Sheet.Samples[i];
                if (!s.Control)
                {
                    AmpliconManifest manifest = ManifestsBySample[i + 1];
                    if (!CoverageByManifestBySampleName.ContainsKey(s.Name))
                        CoverageByManifestBySampleName[s.Name] = new Dictionary<AmpliconManifest, Dictionary<string, double>>();
                    CoverageByManifestBySampleName[s.Name][manifest] = Normalize(PerSampleNormalizedAmpliconCoverageBySample[i], ControlSampleByManifest[manifest], normalize); ;
                }
            }
        }

        /// <summary>
        /// Each value becomes (x - median) / (75th percentile - median). With median 0.1 and 75th
        /// percentile 0.5, a ratio of 0.9 becomes 2.
        /// </summary>
        private void CenterScaleLog2Ratios()
        {
            CenteredScaledCoverageByManifestBySampleName = new Dictionary<string, Dictionary<AmpliconManifest, Dictionary<string, double>>>();

            foreach (string sampleName in CoverageByManifestBySampleName.Keys)
            {
                CenteredScaledCoverageByManifestBySampleName[sampleName] = new Dictionary<AmpliconManifest, Dictionary<string, double>>();
                foreach (AmpliconManifest manifest in CoverageByManifestBySampleName[sampleName].Keys)
                {
                    double[] logRatios = CoverageByManifestBySampleName[sampleName][manifest].Values.ToArray();
                    double location = DescriptiveStatistics.Median(logRatios);
                    // GetPercentile takes floats, so the ratios are converted first, which can
                    // lose precision.
                    double scale = MathSupportFunctions.GetPercentile(DoubleToFloatArray(logRatios), 0.75f) - location;
                    CenteredScaledCoverageByManifestBySampleName[sampleName][manifest] = CenterScale(CoverageByManifestBySampleName[sampleName][manifest], location, scale);
                }
            }
        }

        /// <summary>
        /// Averages the centred and scaled amplicon values per gene, separately for each sample and
        /// manifest.
        /// </summary>
        private void GetGeneCoverage()
        {
            GeneCoverageByManifestBySampleName = new Dictionary<string, Dictionary<AmpliconManifest, Dictionary<string, double>>>();
            foreach (string sampleName in CenteredScaledCoverageByManifestBySampleName.Keys)
            {
                if (!GeneCoverageByManifestBySampleName.ContainsKey(sampleName))
                    GeneCoverageByManifestBySampleName[sampleName] = new Dictionary<AmpliconManifest, Dictionary<string, double>>();
                foreach (AmpliconManifest manifest in CenteredScaledCoverageByManifestBySampleName[sampleName].Keys)
                    GeneCoverageByManifestBySampleName[sampleName][manifest] = GeneCoverage(CenteredScaledCoverageByManifestBySampleName[sampleName][manifest]);
            }
        }

        /// <summary>
        /// Applies the per-sample overload to every sample, merging each sample's manifest-level
        /// gene scores into one score per gene.
        /// </summary>
        private Dictionary<string, Dictionary<string, double>> AggregateScores(Dictionary<string, Dictionary<AmpliconManifest, Dictionary<string, double>>> ScoresByManifestBySampleName, Func<double, double, double> aggregate)
        {
            Dictionary<string, Dictionary<string, double>> scoreBySampleName = new Dictionary<string, Dictionary<string, double>>();
            foreach (string sampleName in ScoresByManifestBySampleName.Keys)
                scoreBySampleName[sampleName] = AggregateScores(ScoresByManifestBySampleName[sampleName], aggregate);
            return scoreBySampleName;
        }

        /// <summary>
        /// Scores each sample against the distribution of its own gene values, not across samples.
        /// </summary>
        private Dictionary<string, Dictionary<string, double>> ComputeMADScores(Dictionary<string, Dictionary<string, double>> geneCoverageBySampleName)
        {
            Dictionary<string, Dictionary<string, double>> madScoreBySampleName = new Dictionary<string, Dictionary<string, double>>();
            foreach (string sampleName in geneCoverageBySampleName.Keys)
                madScoreBySampleName[sampleName] = ComputeMADScores(geneCoverageBySampleName[sampleName]);
            return madScoreBySampleName;
        }

        /// <summary>
        /// Writes five kinds of tables: a gene-by-sample score matrix, a long score table, a table
        /// with per-manifest gene log ratios, and per-sample copies of the last two in a folder
        /// named after the sample.
        /// </summary>
        private void WriteOutlierScores(Dictionary<string, Dictionary<string, double>> outlierScoresBySampleName)
        {
            // sort by gene name
            string[] geneNames = outlierScoresBySampleName.First().Value.Keys.ToArray<string>();
            Array.Sort<string>(geneNames);

            // The matrix header starts each name with a tab, leaving the corner cell empty above
            // the gene-name column.
            string filename = Path.Combine(CNVFolder, "MADScoreMatrix.txt");
            using (StreamWriter writer = new StreamWriter(filename))
            {
                //header
                foreach (string sampleName in outlierScoresBySampleName.Keys)
                    writer.Write("\t{0}", sampleName);
                writer.Write("\n");

                foreach (string geneName in geneNames)
                {
                    writer.Write(geneName);
                    foreach (string sampleName in outlierScoresBySampleName.Keys)
                        writer.Write("\t{0}", outlierScoresBySampleName[sampleName][geneName]);
                    writer.Write("\n");
                }
            }

            // Must run before the tables below, which look up NumAmpliconsByGeneName. A gene that
            // is absent from Manifests throws KeyNotFoundException.
            GetNumAmpliconsByGeneName();

            {
                filename = Path.Combine(CNVFolder, "MADScoreTable.txt");
                using (StreamWriter writer = new StreamWriter(filename))
                {
                    writer.Write("{0}\t{1}\t{2}\t{3}\t{4}\n", "SampleName", "GeneName", "NumAmplicons", "MADScore", "AbsMADScore");
                    foreach (string geneName in geneNames)
                    {
                        foreach (string sampleName in outlierScoresBySampleName.Keys)
                        {
                            double madScore = outlierScoresBySampleName[sampleName][geneName];
                            writer.Write("{0}\t{1}\t{2}\t{3}\t{4}\n", sampleName, geneName, NumAmpliconsByGeneName[geneName], madScore, Math.Abs(madScore));
                        }
                    }
                }

                // report logratios by amplicon
                filename = Path.Combine(CNVFolder, "ResultTable.txt");
                // One log-ratio column per manifest in Manifests order. Each sample name needs an
                // entry for every such manifest, or the lookup in the row loop throws.
                using (StreamWriter writer = new StreamWriter(filename))
                {
                    writer.Write("{0}\t{1}\t{2}\t", "SampleName", "GeneName", "NumAmplicons");
                    foreach (AmpliconManifest manifest in Manifests)
                        writer.Write("Normalized Log2 Ratio ({0})\t", manifest.Name);
                    writer.Write("MADScore\tAbsMADScore\n");
                    foreach (string geneName in geneNames)
                    {
                        foreach (string sampleName in outlierScoresBySampleName.Keys)
                        {
                            double madScore = outlierScoresBySampleName[sampleName][geneName];
                            writer.Write("{0}\t{1}\t{2}\t", sampleName, geneName, NumAmpliconsByGeneName[geneName]);
                            foreach (AmpliconManifest manifest in Manifests)
                                writer.Write("{0}\t", GeneCoverageByManifestBySampleName[sampleName][manifest][geneName]);
                            writer.Write("{0}\t{1}\n", madScore, Math.Abs(madScore));
                        }
                    }
                }

                // per-sample
                foreach (string sampleName in outlierScoresBySampleName.Keys)
                {
                    // Results for each sample go into a subfolder named after that sample.
                    string folder = Path.Combine(CNVFolder, sampleName);
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    filename = Path.Combine(folder, sampleName + ".MADScoreTable.txt");
                    using (StreamWriter writer = new StreamWriter(filename))
                    {
                        writer.Write("{0}\t{1}\t{2}\t{3}\n", "GeneName", "NumAmplicons", "MADScore", "AbsMADScore");
                        foreach (string geneName in geneNames)
                        {
                            double madScore = outlierScoresBySampleName[sampleName][geneName];
                            writer.Write("{0}\t{1}\t{2}\t{3}\n", geneName, NumAmpliconsByGeneName[geneName], madScore, Math.Abs(madScore));
                        }
                    }
                }

                // per-sample
                foreach (string sampleName in outlierScoresBySampleName.Keys)
                {
                    // The folder was already created by the previous loop; the check only repeats
                    // it.
                    string folder = Path.Combine(CNVFolder, sampleName);
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    //report logratios by sample
                    filename = Path.Combine(folder, sampleName + ".ResultTable.txt");
                    using (StreamWriter writer = new StreamWriter(filename))
                    {
                        writer.Write("{0}\t{1}\t", "GeneName", "NumAmplicons");
                        foreach (AmpliconManifest manifest in Manifests)
                            writer.Write("Normalized Log2 Ratio ({0})\t", manifest.Name);
                        writer.Write("MADScore\tAbsMADScore\n");
                        foreach (string geneName in geneNames)
                        {
                            double madScore = outlierScoresBySampleName[sampleName][geneName];
                            writer.Write("{0}\t{1}\t", geneName, NumAmpliconsByGeneName[geneName]);
                            foreach (AmpliconManifest manifest in Manifests)
                                writer.Write("{0}\t", GeneCoverageByManifestBySampleName[sampleName][manifest][geneName]);
                            writer.Write("{0}\t{1}\n", madScore, Math.Abs(madScore));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Correlates the median-scaled coverage of control samples within each manifest. Means and
        /// standard deviations are computed once per sample and passed to Correlation, so they are
        /// not recomputed for each pair.
        /// </summary>
        private void ComputeControlSampleCorrelation()
        {
            //create sample coverage arrays
            ControlSampleCorrelationByManifest = new Dictionary<AmpliconManifest, double[,]>();
            Dictionary<AmpliconManifest, Dictionary<string, Dictionary<string, double>>> coverageByTargetBySampleIDByManifest = new Dictionary<AmpliconManifest, Dictionary<string, Dictionary<string, double>>>();

            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                AmpliconSample s = (AmpliconSample)Sheet.Samples[i];
                if (s.Control)
                {
                    AmpliconManifest manifest = ManifestsBySample[i + 1];
                    if (!coverageByTargetBySampleIDByManifest.ContainsKey(manifest))
                        coverageByTargetBySampleIDByManifest[manifest] = new Dictionary<string, Dictionary<string, double>>();
                    coverageByTargetBySampleIDByManifest[manifest][s.Name] = PerSampleNormalizedAmpliconCoverageBySample[i];
                }
            }
            // Names come from the first manifest's group, and every manifest's matrix uses them.
            // Each control name must therefore exist under every manifest. With no control
            // samples, First throws.
            ControlSampleNames = coverageByTargetBySampleIDByManifest.First().Value.Keys.ToArray();

            foreach (AmpliconManifest manifest in coverageByTargetBySampleIDByManifest.Keys)
            {
                int M = ControlSampleNames.Length;
                double[] mu = new double[M];
                double[] std = new double[M];
                for (int i = 0; i < M; i++)
                {
                    string sampleName = ControlSampleNames[i];
                    double[] coverage = coverageByTargetBySampleIDByManifest[manifest][sampleName].Values.ToArray();
                    mu[i] = DescriptiveStatistics.Mean(coverage);
                    std[i] = DescriptiveStatistics.StandardDeviation(coverage, mu[i]);
                }

                // Only the upper triangle is computed; each value is mirrored to keep the matrix
                // symmetric, and the diagonal is set to 1.
                ControlSampleCorrelationByManifest[manifest] = new double[M, M];
                for (int x = 0; x < M; x++)
                {
                    string sampleNameX = ControlSampleNames[x];
                    ControlSampleCorrelationByManifest[manifest][x, x] = 1;
                    for (int y = x + 1; y < M; y++)
                    {
                        string sampleNameY = ControlSampleNames[y];
                        double correlationXY = Correlation(coverageByTargetBySampleIDByManifest[manifest][sampleNameX], coverageByTargetBySampleIDByManifest[manifest][sampleNameY], mu[x], std[x], mu[y], std[y]);
                        ControlSampleCorrelationByManifest[manifest][x, y] = correlationXY;
                        ControlSampleCorrelationByManifest[manifest][y, x] = correlationXY;
                    }
                }
            }
        }

        /// <summary>
        /// Like the control version, but over all samples, with control names placed before
        /// non-control names in SampleNames. It also uses median-scaled coverage, not log ratios.
        /// </summary>
        private void ComputeSampleCorrelation()
        {
            //create sample coverage arrays
            SampleCorrelationByManifest = new Dictionary<AmpliconManifest, double[,]>();
            Dictionary<AmpliconManifest, Dictionary<string, Dictionary<string, double>>> coverageByTargetBySampleIDByManifest = new Dictionary<AmpliconManifest, Dictionary<string, Dictionary<string, double>>>();
            Dictionary<string, bool> ControlNames = new Dictionary<string, bool>();
            Dictionary<string, bool> NonControlNames = new Dictionary<string, bool>();

            for (int i = 0; i < Sheet.Samples.Count; i++)
            {
                AmpliconSample s = (AmpliconSample)Sheet.Samples[i];
                if (s.Control)
                    ControlNames[s.Name] = true;
                else
                    NonControlNames[s.Name] = true;
                AmpliconManifest manifest = ManifestsBySample[i + 1];
                if (!coverageByTargetBySampleIDByManifest.ContainsKey(manifest))
                    coverageByTargetBySampleIDByManifest[manifest] = new Dictionary<string, Dictionary<string, double>>();
                coverageByTargetBySampleIDByManifest[manifest][s.Name] = PerSampleNormalizedAmpliconCoverageBySample[i];
            }

            // This list fixes the row and column order of every manifest's matrix.
            // WriteSampleCorrelation relies on SampleNames having the same order.
            List<string> sampleNameList = new List<string>();
            sampleNameList.AddRange(ControlNames.Keys);
            sampleNameList.AddRange(NonControlNames.Keys);
            SampleNames = sampleNameList.ToArray();

            foreach (AmpliconManifest manifest in coverageByTargetBySampleIDByManifest.Keys)
            {
                int M = sampleNameList.Count;
                double[] mu = new double[M];
                double[] std = new double[M];
                for (int i = 0; i < M; i++)
                {
                    string sampleName = sampleNameList[i];
                    // Each sample name must have coverage under every manifest key, or this lookup
                    // throws KeyNotFoundException.
                    double[] coverage = coverageByTargetBySampleIDByManifest[manifest][sampleName].Values.ToArray();
                    mu[i] = DescriptiveStatistics.Mean(coverage);
                    std[i] = DescriptiveStatistics.StandardDeviation(coverage, mu[i]);
                }

                SampleCorrelationByManifest[manifest] = new double[M, M];
                for (int x = 0; x < M; x++)
                {
                    string sampleNameX = sampleNameList[x];
                    SampleCorrelationByManifest[manifest][x, x] = 1;
                    for (int y = x + 1; y < M; y++)
                    {
                        string sampleNameY = sampleNameList[y];
                        double correlationXY = Correlation(coverageByTargetBySampleIDByManifest[manifest][sampleNameX], coverageByTargetBySampleIDByManifest[manifest][sampleNameY], mu[x], std[x], mu[y], std[y]);
                        SampleCorrelationByManifest[manifest][x, y] = correlationXY;
                        SampleCorrelationByManifest[manifest][y, x] = correlationXY;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the centred and scaled ratio for each target, then the per-manifest gene averages
        /// before manifests are merged.
        /// </summary>
        private void WriteCenteredScaledCoverage()
        {
            string filename = Path.Combine(CNVFolder, "AmpliconLogRatios.txt");
            using (StreamWriter writer = new StreamWriter(filename))
            {
                writer.Write("{0}\t{1}\t{2}\t{3}\t{4}\n", "SampleName", "Manifest", "GeneName", "TargetName", "LogRatio");
                string geneName;
                foreach (string sampleName in CenteredScaledCoverageByManifestBySampleName.Keys)
                    foreach (AmpliconManifest manifest in CenteredScaledCoverageByManifestBySampleName[sampleName].Keys)
                        foreach (string targetName in CenteredScaledCoverageByManifestBySampleName[sampleName][manifest].Keys)
                        {
                            // Parses the name again only to fill the gene column.
                            geneName = new TargetName(targetName).GeneName;
                            writer.Write("{0}\t{1}\t{2}\t{3}\t{4}\n", sampleName, manifest.Name, geneName, targetName, CenteredScaledCoverageByManifestBySampleName[sampleName][manifest][targetName]);
                        }
            }
            filename = Path.Combine(CNVFolder, "GeneLogRatios.txt");
            using (StreamWriter writer = new StreamWriter(filename))
            {
                writer.Write("{0}\t{1}\t{2}\t{3}\n", "SampleName", "Manifest", "GeneName", "LogRatio");
                // Here the innermost keys are gene names produced by GeneCoverage, although the
                // loop variable is called targetName.
                foreach (string sampleName in GeneCoverageByManifestBySampleName.Keys)
                    foreach (AmpliconManifest manifest in GeneCoverageByManifestBySampleName[sampleName].Keys)
                        foreach (string targetName in GeneCoverageByManifestBySampleName[sampleName][manifest].Keys)
                            writer.Write("{0}\t{1}\t{2}\t{3}\n", sampleName, manifest.Name, targetName, GeneCoverageByManifestBySampleName[sampleName][manifest][targetName]);
            }
        }

        /// <summary>
        /// A missing report template is only logged and the step is skipped. An existing copy in
        /// the CNV folder is overwritten.
        /// </summary>
        private void CopyCNVReport()
        {
            string cnvReportFile = Path.Combine(AnalysisInfo.ExecutableFolder, "CNVReport.html");
            if (!File.Exists(cnvReportFile))
            {
                OnLog(String.Format("{0} not found! Skipped.", cnvReportFile));
                return;
            }
            string targetFile = Path.Combine(CNVFolder, "CNVReport.html");
            File.Copy(cnvReportFile, targetFile, true);
        }

        #region Utilities

        /// <summary>
        /// Returns a new dictionary with the same keys; the input is not changed.
        /// </summary>
        private Dictionary<string, double> Transform(Dictionary<string, double> coverage, Func<double, double> transform)
        {
            Dictionary<string, double> newCoverage = new Dictionary<string, double>();

            foreach (KeyValuePair<string, double> kvPair in coverage)
                newCoverage[kvPair.Key] = transform(kvPair.Value);
            return newCoverage;
        }

        private Dictionary<string, double> CenterScale(Dictionary<string, double> coverage, double location, double scale)
        {
            // A value equal to the centre becomes 0 directly, so a zero scale does not give 0/0.
            // Other values with a zero scale become ±infinity.
            return Transform(coverage, (x) => { return (x - location == 0) ? 0 : (x - location) / scale; });
        }

        private Dictionary<string, double> Scale(Dictionary<string, double> coverage, double sizeFactor)
        {
            return Transform(coverage, (x) => { return x / sizeFactor; });
        }

        /// <summary>
        /// Output keys follow the tumor dictionary. Targets only in the control are dropped, and a
        /// tumor target missing from the control throws KeyNotFoundException.
        /// </summary>
        private Dictionary<string, double> Normalize(Dictionary<string, double> tumor, Dictionary<string, double> control, Func<double, double, double> normalize)
        {
            Dictionary<string, double> normTarget = new Dictionary<string, double>();
            foreach (KeyValuePair<string, double> tc in tumor)
                normTarget[tc.Key] = normalize(tc.Value, control[tc.Key]);
            return normTarget;
        }

        private Dictionary<string, double> GeneCoverage(Dictionary<string, double> ampliconCoverage)
        {
            //log(ratio of geneMean(sample1) and geneMean(sample2)) = mean(log(ratio of all amplicons))

            Dictionary<string, double> geneCoverage = new Dictionary<string, double>();
            // Amplicons are grouped by the gene part of their name. Values -0.4, 0.2 and 0.5 for
            // one gene give 0.1.
            Dictionary<string, List<double>> ampliconCoverageByGene = new Dictionary<string, List<double>>();
            foreach (KeyValuePair<string, double> targetCoverage in ampliconCoverage)
            {
                TargetName targetName = new TargetName(targetCoverage.Key);
                if (!ampliconCoverageByGene.ContainsKey(targetName.GeneName))
                    ampliconCoverageByGene[targetName.GeneName] = new List<double>();
                ampliconCoverageByGene[targetName.GeneName].Add(targetCoverage.Value);
            }

            foreach (KeyValuePair<string, List<double>> kv in ampliconCoverageByGene)
                geneCoverage[kv.Key] = kv.Value.Average();
            return geneCoverage;
        }

        private Dictionary<string, double> ComputeMADScores(Dictionary<string, double> coverage)
        {
            // MAD (Median Absolute Deviation) Normalization.  
            // WARNING : By design this normalization procedure will mask focused high-level amplifications and homozygous deletions.
            //           This normalization procedure assumes that the majority of genes are copy number neutral.
            //           In situations where this assumption is violated (such as treated tumors with widespread amplifications and deletions), this procedure can produce misleading results.

            Dictionary<string, double> MADScore = new Dictionary<string, double>();
            // The score is (x - median) / mad, with 1.4826 passed as the MAD scale factor. With
            // median 0.1 and mad 0.15, a value of 1.0 scores 6. A value equal to the median scores
            // 0 even when mad is 0.
            double[] logRatios = coverage.Values.ToArray();
            double median = DescriptiveStatistics.Median(logRatios);
            double mad = DescriptiveStatistics.MedianAbsoluteDeviation(logRatios, median, 1.4826);

            foreach (KeyValuePair<string, double> kv in coverage)
                MADScore[kv.Key] = (kv.Value - median == 0) ? 0 : (kv.Value - median) / mad;

            return MADScore;
        }

        /// <summary>
        /// The first manifest's value seeds each gene, and later manifests are folded in with
        /// aggregate. A gene found in only one manifest keeps that value unchanged.
        /// </summary>
        private Dictionary<string, double> AggregateScores(Dictionary<AmpliconManifest, Dictionary<string, double>> ScoresByManifest, Func<double, double, double> aggregate)
        {
            Dictionary<string, double> scoreByGene = new Dictionary<string, double>();

            foreach (AmpliconManifest manifest in ScoresByManifest.Keys)
            {
                foreach (KeyValuePair<string, double> geneScore in ScoresByManifest[manifest])
                    if (scoreByGene.ContainsKey(geneScore.Key))
                        scoreByGene[geneScore.Key] = aggregate(scoreByGene[geneScore.Key], geneScore.Value);
                    else
                        scoreByGene[geneScore.Key] = geneScore.Value;
            }
            return scoreByGene;
        }

        /// <summary>
        /// Returns exp(mean(ln x)). The values 1 and 4 give exp(ln 4 / 2) = 2. Any zero makes the
        /// result 0 at once, before its log is taken.
        /// </summary>
        private double GeometricMean(List<double> dList)
        {
            double geoMean = 0;
            for (int i = 0; i < dList.Count; i++)
                if (dList[i] == 0)
                    return 0;
                else
                    geoMean += Math.Log(dList[i]);
            geoMean = Math.Exp(geoMean / dList.Count);
            return geoMean;
        }

        /// <summary>
        /// Element-wise cast, used only to feed GetPercentile.
        /// </summary>
        private float[] DoubleToFloatArray(double[] dArray)
        {
            float[] fArray = new float[dArray.Length];
            for (int i = 0; i < dArray.Length; i++)
                fArray[i] = (float)dArray[i];
            return fArray;
        }

        private double SignedMinAbs(double x, double y)
        {
            // When the absolute values are equal, the second argument wins: (0.5, -0.5) gives
            // -0.5.
            return (Math.Abs(x) < Math.Abs(y)) ? x : y;
        }

        /// <summary>
        /// Computes (Σ x·y − n·muX·muY) / (n·stdX·stdY) over x's keys. This equals Pearson
        /// correlation when the standard deviations divide by n. x = {1,2,3} and y = {2,4,6} give
        /// (28 − 24) / (3 · 0.816 · 1.633) = 1. NaN arguments mean the value is computed here.
        /// </summary>
        private double Correlation(Dictionary<string, double> x, Dictionary<string, double> y, double muX = double.NaN, double stdX = double.NaN, double muY = double.NaN, double stdY = double.NaN)
        {
            //#Correlation between standardized coverage X and Y

            double c = 0;
            double[] x_array = null;
            if (double.IsNaN(muX))
            {
                // The ?? builds each values array at most once, whether it is needed for the mean,
                // the deviation or both.
                x_array = x_array ?? x.Values.ToArray();
                muX = DescriptiveStatistics.Mean(x_array);
            }
            if (double.IsNaN(stdX))
            {
                x_array = x_array ?? x.Values.ToArray();
                stdX = DescriptiveStatistics.StandardDeviation(x_array, muX);
            }
            // A constant series has no defined correlation, so 0 is returned instead of dividing
            // by zero.
            if (stdX == 0)
                return 0;

            double[] y_array = null;
            if (double.IsNaN(muY))
            {
                y_array = y_array ?? y.Values.ToArray();
                muY = DescriptiveStatistics.Mean(y_array);
            }
            if (double.IsNaN(stdY))
            {
                y_array = y_array ?? y.Values.ToArray();
                stdY = DescriptiveStatistics.StandardDeviation(y_array, muY);
            }
            if (stdY == 0)
                return 0;

            // y must contain every key of x, or the lookup throws KeyNotFoundException.
            foreach (string key in x.Keys)
                c += x[key] * y[key];
            c -= x.Count * muX * muY;
            c /= (x.Count * stdX * stdY);

            return c;
        }

        /// <summary>
        /// Counts manifest targets per gene across every manifest in Manifests. A gene present in
        /// two manifests gets both counts added.
        /// </summary>
        private void GetNumAmpliconsByGeneName()
        {
            NumAmpliconsByGeneName = new Dictionary<string, int>();
            foreach (AmpliconManifest manifest in Manifests)
                for (int i = 0; i < manifest.Targets.Length; i++)
                {
                    TargetName t = new TargetName(manifest.Targets[i].Name);
                    if (!NumAmpliconsByGeneName.ContainsKey(t.GeneName))
                        NumAmpliconsByGeneName[t.GeneName] = 0;
                    NumAmpliconsByGeneName[t.GeneName]++;
                }
        }

        /// <summary>
        /// Writes a combined matrix and one file per manifest, named
        /// "&lt;manifest&gt;.&lt;filename&gt;". Rows and columns follow sampleNames, which must be
        /// the order used to build the matrices.
        /// </summary>
        private void WriteSampleCorrelation(string filename, Dictionary<AmpliconManifest, double[,]> sampleCorrelationByManifest, string[] sampleNames)
        {
            int sampleCount = sampleNames.Length;
            string sampleCorrelationFile = Path.Combine(CNVFolder, filename);
            // The combined matrix averages the first two manifests in dictionary enumeration
            // order, or uses the only manifest when there is just one. A third or later manifest
            // appears only in its own per-manifest file.
            AmpliconManifest[] manifests = sampleCorrelationByManifest.Keys.ToArray();
            using (StreamWriter writer = new StreamWriter(sampleCorrelationFile))
            {
                foreach (string name in sampleNames)
                    writer.Write("\t{0}", name);
                writer.Write("\n");

                for (int i = 0; i < sampleCount; i++)
                {
                    writer.Write(sampleNames[i]);
                    for (int j = 0; j < sampleCount; j++)
                    {
                        //## Lazy : (A+C)/2 instead of average
                        double correlation = (sampleCorrelationByManifest[manifests[0]][i, j] + sampleCorrelationByManifest[manifests[manifests.Length > 1 ? 1 : 0]][i, j]) / 2;
                        writer.Write("\t{0}", correlation);
                    }
                    writer.Write("\n");
                }
            }

            foreach (AmpliconManifest manifest in manifests)
            {
                // Each per-manifest file holds the unaveraged matrix, including for manifests
                // beyond the first two.
                sampleCorrelationFile = Path.Combine(CNVFolder, String.Format("{0}.{1}", manifest.Name, filename));
                using (StreamWriter writer = new StreamWriter(sampleCorrelationFile))
                {
                    foreach (string name in sampleNames)
                        writer.Write("\t{0}", name);
                    writer.Write("\n");
                    for (int i = 0; i < sampleCount; i++)
                    {
                        writer.Write(sampleNames[i]);
                        for (int j = 0; j < sampleCount; j++)
                            writer.Write("\t{0}", sampleCorrelationByManifest[manifest][i, j]);
                        writer.Write("\n");
                    }
                }
            }
        }

        #endregion
    }
}
