/*
 * Builds one sequencing report per sample pair, where a pair is two sample-sheet rows that share a
 * sample name, one row per amplicon pool. SamplePairer reads the sheet once and maps each pair to
 * two zero-based sample positions, the first row seen as pool 1 and the second as pool 2.
 * CreateReports walks the pairs and reads a multi-entry summary CSV from the pool 1 alignment
 * prefix. From it, entry 0 supplies combined values and manifest names, entry 1 supplies pool 1
 * values and entry 2 supplies pool 2 values. It then adds tables, coverage charts and notes
 * through inherited builder methods, calling Clean first and Generate last for every pair.
 */
using static Ralnedex.SecondaryAnalysis.AmpliconDSSummaryMetrics;
using SequencingFiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI.DataVisualization.Charting;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// A sample pairer class maps between a pair index and two sample indexes. It also maps the
    /// other way around. The mapping between sample and pair index is given by a human readable 
    /// sample sheet where the sample name is used to see if samples belong to a non-control pair.
    /// </summary>
    public class SamplePairer
    {
        /// <summary>
        /// Maps each distinct sample name to its pair index, assigned in order of the name's first
        /// appearance in the sheet.
        /// </summary>
        private Dictionary<string, int> name2pair = new Dictionary<string, int>();
        /// <summary>
        /// Maps a pair index to a two-slot array of zero-based sample positions, slot 0 for pool 1
        /// and slot 1 for pool 2; -1 marks a slot no row has filled.
        /// </summary>
        private Dictionary<int,int[]> pair2sample = new Dictionary<int, int[]>();
        /// <summary>
        /// Reverse lookup from a zero-based sample position to its pair index, filled for every row
        /// in the sheet.
        /// </summary>
        private Dictionary<int, int> sample2pair = new Dictionary<int, int>();

        /// <summary>
        /// Expected SampleSheet is a raw HumanReadable SampleSheet
        /// </summary>
        public SamplePairer(SampleSheet sheet)
        {
            // Advances only when a new name is seen, so pair indexes run 0, 1, 2… with no gaps.
            int pairIndex = 0;
            foreach (var sample in sheet.Samples)
            {
                // Example: rows A (Index 1), B (Index 2), A (Index 3) give name2pair {A:0, B:1},
                // pair2sample {0:[0,2], 1:[1,-1]} and sample2pair {0:0, 1:1, 2:0}.
                int poolIndex = 0;
                if (name2pair.ContainsKey(sample.Name))
                {
                    // Any repeat of a known name writes slot 1, so a third row with the same name
                    // replaces the second row's position in that slot.
                    poolIndex = 1;
                    int pi = name2pair[sample.Name];
                    // Sample.Index is treated as one-based, so subtracting 1 gives the row's
                    // position in Sheet.Samples, which CreateReports indexes directly.
                    pair2sample[pi][poolIndex] = sample.Index - 1;
                    sample2pair[sample.Index-1] = pi;
                }
                else
                {
                    name2pair[sample.Name] = pairIndex;
                    pair2sample[pairIndex] = new int[2] { -1, -1 };
                    pair2sample[pairIndex][poolIndex] = sample.Index - 1;
                    sample2pair[sample.Index - 1] = pairIndex;
                    ++pairIndex;
                }
            }
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a position that no sheet row
        /// produced.
        /// </summary>
        public int GetPairIndex(int sampleIndex)
        {
            return sample2pair[sampleIndex];
        }

        /// <summary>
        /// Returns the position of the first row with the pair's name.
        /// </summary>
        public int GetPool1Index(int pairIndex)
        {
            return pair2sample[pairIndex][0];
        }

        /// <summary>
        /// Returns -1 when only one row carries the pair's name.
        /// </summary>
        public int GetPool2Index(int pairIndex)
        {
            return pair2sample[pairIndex][1];
        }

        /// <summary>
        /// Check sample sheet pairings are balanced, i.e. all pairs correcty specify 2 samples
        /// with the same sample name.
        /// </summary>
        /// <returns>Tuple.Item1 is true == good
        /// Tuple.Item1 is false == bad . In the case, Tuple.Item2 will represent
        /// the bad sample name.
        /// </returns>
        public Tuple<bool, string> AreAllSamplesPaired()
        {
            // Scans every name and stops at the first pair whose slots are not both filled.
            foreach (var p2s in name2pair)
            {
                string name = p2s.Key;
                int pairIndex = p2s.Value;
                var indexes = pair2sample[pairIndex];
                // A slot still holding the -1 initial value means the name appeared only once.
                if (!indexes.All(x => x >= 0))
                {
                    return new Tuple<bool, string>(false, name);
                }
            }
            // The success result carries an empty name; an empty sheet also gives success because
            // the loop never runs.
            return new Tuple<bool, string>(true, "");
        }
    }

    /// <summary>
    /// Fills the inherited report builder with AmpliconDS sections, one generated report per sample
    /// pair.
    /// </summary>
    public class AmpliconDSReportGenerator : WorkflowReportGenerator
    {
        /// <summary>
        /// Public field that callers set before CreateReports; it is passed to
        /// AddAnalysisDetailsSection, and neither constructor assigns it.
        /// </summary>
        public Isis.Shared.SecondaryAnalysisWorkflow WorkflowSettings;

        public AmpliconDSReportGenerator()
        { }
        /// <summary>
        /// Forwards all arguments to the base generator, which exposes them as Sheet, AnalysisInfo
        /// and EmbedImages below.
        /// </summary>
        public AmpliconDSReportGenerator(AnalysisInfo analysisInfo, SampleSheet sheet, ErrorHandler log, ErrorHandler error, bool embedImages)
            : base(analysisInfo, sheet, log, error, embedImages)
        { }

        /// <summary>
        /// Reads every pair's summary, coverage and strand-coverage files under
        /// AnalysisInfo.AlignmentFolder and writes one report per pair next to them.
        /// </summary>
        public void CreateReports()
        {
            //### report general info ###
            string title = "AmpliconDS Sequencing Report";
            string workflow = "AmpliconDS";
            // Stays null unless the sheet's "analysisname" setting is non-empty, so an empty
            // setting is not shown as a name.
            string analysisName = null;
      
            string analysisNameParam = Sheet.GetStringSetting("analysisname");
            
            if (! string.IsNullOrEmpty(analysisNameParam))
            {
                analysisName = analysisNameParam;
            }

            var numSamples = Sheet.Samples.Count;

            // Pairing is built from the same Sheet whose Samples list is indexed below with the
            // pool positions.
            var pairer = new SamplePairer(this.Sheet);

            // Integer division sets the pair count, for example 6 rows give pairs 0, 1 and 2, and
            // 7 rows still give 3.
            for (int pairIndex = 0 ; pairIndex < Sheet.Samples.Count / 2 ; ++pairIndex)
            {
                // Both values are zero-based positions in Sheet.Samples, not the sheet's one-based
                // Index.
                int pool1 = pairer.GetPool1Index(pairIndex);
                int pool2 = pairer.GetPool2Index(pairIndex);

                // Called before any section of this pair is added, so each loop pass builds its
                // report content from the start.
                Clean();

                //## Get Data for Pool1
                string sample = Sheet.Samples[pool1].Name;
                // Title and subtitle are set on every pass, and the subtitle uses the pool 1 row's
                // name, which both rows of the pair share.
                Title = title;
                Subtitle = String.Format("Sample: {0}", sample);
                Workflow = workflow;
                AnalysisName = analysisName;

                // The file root adds the one-based position, for example name "S-01" at position 0
                // gives "<friendly name>_S1.", with a trailing dot so suffixes such as
                // "summary.csv" can be appended.
                string fileroot_pool1 = String.Format("{0}_S{1}.", SequencingFiles.FileCommon.GetStrictFilenameFriendlyName(sample), pool1 + 1);
                string fileroot_pool2 = String.Format("{0}_S{1}.", SequencingFiles.FileCommon.GetStrictFilenameFriendlyName(sample), pool2 + 1);

                //## Report for Pool1 including control from Pool2
                string seqRoot_pool1 = Path.Combine(this.AnalysisInfo.AlignmentFolder, fileroot_pool1);
                // Both pools share the sample name, so the S number is what keeps the two prefixes
                // apart.
                string seqRoot_pool2 = Path.Combine(this.AnalysisInfo.AlignmentFolder, fileroot_pool2);

                // Only the pool 1 prefix is read; this file must hold at least three entries
                // because indexes 0 to 2 are read below.
                string summaryFile1 = string.Format("{0}summary.csv", seqRoot_pool1);
                AmpliconDSSummaryMetrics[] multiMetrics = null;
                // Entry 0 feeds the combined "Total" rows and the manifest names, entry 1 feeds
                // pool 1 values and entry 2 feeds pool 2 values.
                multiMetrics = AmpliconDSSummaryMetrics.ParseMultiSummaryFile(summaryFile1);

                List<String> cell_run_headers = new List<string>();
                List<string[]> cell_run_values = new List<string[]>();

                // The sample information comes from the combined entry.
                AddSampleInformationSection(multiMetrics[0], null);
                AddSectionTitle("Amplicon Summary");

                cell_run_headers = new List<string>();
                cell_run_headers.AddRange(new string[] {
                    "Pool Name",
                    "Number Of Amplicons",
                    "Total Length of Amplicons"
                });

                // Each row pairs a manifest name taken from entry 0 with region counts and lengths
                // from that pool's own entry.
                cell_run_values = new List<string[]>()
                {
                    new string[]
                    {
                        multiMetrics[0].AmpliconDSMetrics.Manifest1.Value,
                        multiMetrics[1].AmpliconDSMetrics.NumberOfRegions1.ToFormattedValueString(),
                        String.Format("{0} bp", multiMetrics[1].AmpliconDSMetrics.RegionsTotalLength1.ToFormattedValueString()),
                    },
                    new string[]
                    {
                        multiMetrics[0].AmpliconDSMetrics.Manifest2.Value,
                        multiMetrics[2].AmpliconDSMetrics.NumberOfRegions2.ToFormattedValueString(),
                        String.Format("{0} bp", multiMetrics[2].AmpliconDSMetrics.RegionsTotalLength2.ToFormattedValueString()),
                    }
                };
                // Every row has exactly three cells to match the three headers.
                AddTable(cell_run_headers.ToArray(), cell_run_values);
                AddSpace();
              
                // Read-level and base-level tables come before the small-variant section, which is
                // placed on a new page and uses only the combined entry.
                AddReadLevelSummarySection(multiMetrics);
                AddBaseLevelSummarySection(multiMetrics);
                AddNewPage();
                AddSmallVariantsSection(multiMetrics[0]);
          
                AddNewPage();
                
                //Coverage Summary
                AddSectionTitle("Coverage Summary");

                cell_run_headers = new List<string>();

                // The empty first header is the column for the row labels below.
                cell_run_headers.AddRange(new string[] {
                    "",
                    multiMetrics[0].CoverageMetrics.RegionCoverageMean.Name,
                    multiMetrics[0].CoverageMetrics.UniformityOfCoverage.Name
                });


                // Rows are pool 1, pool 2 and then the combined "Total" from entry 0.
                cell_run_values = new List<string[]>()
                {
                    new string[]
                    {
                        multiMetrics[0].AmpliconDSMetrics.Manifest1.Value,
                        multiMetrics[1].CoverageMetrics.RegionCoverageMean.ToFormattedValueString(),
                        multiMetrics[1].CoverageMetrics.UniformityOfCoverage.ToFormattedValueString()
                    },
                    new string[]
                    {
                        multiMetrics[0].AmpliconDSMetrics.Manifest2.Value,
                        multiMetrics[2].CoverageMetrics.RegionCoverageMean.ToFormattedValueString(),
                        multiMetrics[2].CoverageMetrics.UniformityOfCoverage.ToFormattedValueString()
                    },
                    new string[]
                    {
                        "Total",
                        multiMetrics[0].CoverageMetrics.RegionCoverageMean.ToFormattedValueString(),
                        multiMetrics[0].CoverageMetrics.UniformityOfCoverage.ToFormattedValueString()
                    }
                };
                AddTable(cell_run_headers.ToArray(), cell_run_values);
                AddSpace(); 
              
                // Every chart below is added only when its CSV parses to at least one row;
                // otherwise a note is added in its place.
                AddSectionTitle("Coverage Plots");

                // Coverage File for Pool 1
                string coverageFile = string.Format("{0}coverage.csv", seqRoot_pool1);
                // This name is used only in the note text, not to open a file.
                string coverage_filename = String.Format("{0}.coverage.csv", sample);

                List<List<string>> report = CSVReader.ParseCSVReportFile(coverageFile, true);
                //Coverage Plots


                if (report.Count > 0)
                {
                    AddSpace();
                    // The note names the sample-named coverage file, the pool 1 coverage file and
                    // the pool 2 coverage file built from the pool 2 prefix.
                    AddNote(string.Format("Amplicon regions with coverage values of less than the low coverage threshold (0.2 * amplicon mean coverage) " +
                        "are highlighted in red. The low coverage threshold is marked by the horizontal red line. " +
                        "The moving average of all coverage values is shown by the orange line. Coverage values for each amplicon can be found in the " +
                        "'{0}', '{1}' and '{2}' files.",
                        coverage_filename,
                        System.IO.Path.GetFileName(coverageFile),
                        System.IO.Path.GetFileName(seqRoot_pool2 + "coverage.csv"))
                    );
                    AddSpace();

                    // The overall chart is drawn from the pool 1 coverage.csv.
                    Chart mean_cov_chart = Charts.CreateAmpliconCoverageGraph(report, String.Format("Coverage by Amplicon Region (Overall)"), String.Format("Amplicon Regions"), String.Format("Coverage"), true);
                    string chart_loc = "";
                    // Embedded images need no file; otherwise the PNG is written under the
                    // alignment folder while the report refers to it by bare file name, which
                    // works because the report itself is generated with the same folder prefix.
                    if (EmbedImages)
                    {
                        chart_loc = ConvertChartToEmbedImageSrc(mean_cov_chart);
                    }
                    else
                    {
                        // Relative name placed in the report.
                        chart_loc = string.Format("{0}report_coverage.png", fileroot_pool1);
                        // Full path where the PNG is actually written.
                        var chart_loc_temp = string.Format("{0}report_coverage.png", seqRoot_pool1);
                        mean_cov_chart.SaveImage(chart_loc_temp, ChartImageFormat.Png);
                    }

                    AddImage(chart_loc, "Mean Coverage by Targeted Region", mean_cov_chart);
                    AddSpace();
                }
                else
                {
                    AddNote("Insufficient data to generate amplicon coverage plot.");
                }


                AddNewPage();
                // The pool 1 strand coverage file drives the first per-manifest chart, titled with
                // Manifest1.
                string strandCovFile = string.Format("{0}coverage.csv.strand", seqRoot_pool1);
                report = CSVReader.ParseCSVReportFile(strandCovFile, true);

                if (report.Count > 0)
                {
                    Chart ampli_cov_chart = Charts.CreateAmpliconCoverageGraph(report, String.Format("Coverage by Amplicon Region ({0})",multiMetrics[0].AmpliconDSMetrics.Manifest1.Value), String.Format("Amplicon Regions"), String.Format("Coverage"), true);
                    string chart_loc = "";
                    if (EmbedImages)
                    {
                        chart_loc = ConvertChartToEmbedImageSrc(ampli_cov_chart);
                    }
                    else
                    {
                        // The pool 1 and pool 2 strand charts use the same suffix, so their
                        // distinct S numbers keep the two PNG files from overwriting each other.
                        chart_loc = String.Format("{0}report_coverage.strand.png", fileroot_pool1);
                        string chart_loc_temp = String.Format("{0}report_coverage.strand.png", seqRoot_pool1);
                        ampli_cov_chart.SaveImage(chart_loc_temp, ChartImageFormat.Png);
                    }

                    AddImage(chart_loc, "Mean Coverage by Targeted Region", ampli_cov_chart);
                    AddSpace();
                }
                else
                {
                    AddNote(string.Format("Insufficient data to generate amplicon coverage plot for manifest: '{0}'.",
                        multiMetrics[0].AmpliconDSMetrics.Manifest1.Value));
                }
                AddSpace();

                //pool2
                string strandCovFileControl = string.Format("{0}coverage.csv.strand", seqRoot_pool2);
                // The second strand chart reads the pool 2 prefix and is titled with Manifest2
                // from entry 0.
                report = CSVReader.ParseCSVReportFile(strandCovFileControl, true);

                if (report.Count > 0)
                {

                    Chart ampli_cov_chart = Charts.CreateAmpliconCoverageGraph(report, 
                        String.Format("Coverage by Amplicon Region ({0})", multiMetrics[0].AmpliconDSMetrics.Manifest2.Value), 
                        String.Format("Amplicon Regions"), 
                        String.Format("Coverage"), true);

                    string chart_loc = "";
                    if (EmbedImages)
                    {
                        chart_loc = ConvertChartToEmbedImageSrc(ampli_cov_chart);
                    }
                    else
                    {
                        // Relative name from the pool 2 file root, while the PNG is written under
                        // the pool 2 prefix in the same alignment folder.
                        chart_loc = String.Format("{0}report_coverage.strand.png", fileroot_pool2);
                        string chart_loc_temp = String.Format("{0}report_coverage.strand.png", seqRoot_pool2);
                        ampli_cov_chart.SaveImage(chart_loc_temp, ChartImageFormat.Png);
                    }

                    AddImage(chart_loc, "Mean Coverage by Targeted Region", ampli_cov_chart);
                    AddSpace();
                }
                else
                {
                    AddNote(string.Format("Insufficient data to generate amplicon coverage plot for manifest: '{0}'.",
                        multiMetrics[0].AmpliconDSMetrics.Manifest2.Value));
                }
                AddSpace();


            
                AddNewPage();

                // An empty list is passed, so the details section gets no extra run rows from
                // here.
                List<string[]> ignoreRunValues = new List<string[]>();

                // Details use the combined entry and the pool 1 sample position.
                AddAnalysisDetailsSection(multiMetrics[0], WorkflowSettings, pool1, ignoreRunValues);

                // For example "<AlignmentFolder>/<friendly name>_S1.report"; each pair's report is
                // named after its pool 1 sample, so pairs do not overwrite one another.
                string reportFilenamePrefix = String.Format("{0}report", seqRoot_pool1);
                Generate(reportFilenamePrefix);
            }
        }

        /// <summary>
        /// Adds two five-column tables, one per manifest, each with Read 1, Read 2 and Total rows;
        /// column headers take the metric names from entry 0 and values come from entry 1 or entry
        /// 2, so the array needs at least three entries.
        /// </summary>
        public void AddBaseLevelSummarySection(AmpliconDSSummaryMetrics[] metrics)
        {
            AddSubsectionTitle("Base Level Statistics");
            List<string> cell_run_headers = new List<string>();

            //Manifest1 section ("Pool 1")
            cell_run_headers.AddRange(new string[] {
                metrics[0].AmpliconDSMetrics.Manifest1.Value,
                metrics[0].BaseMetrics.TotalAligned.Name,
                metrics[0].BaseMetrics.PercentAligned.Name,
                metrics[0].BaseMetrics.PercentQ30.Name,
                metrics[0].BaseMetrics.MismatchRate.Name
            });

            // All values in this table come from entry 1, the pool 1 metrics.
            List<string[]> cell_run_values = new List<string[]>()
             {
                 new string[]
                 {
                     "Read 1",
                     metrics[1].BaseMetrics.TotalAlignedRead1.ToFormattedValueString(),
                     metrics[1].BaseMetrics.PercentAlignedRead1.ToFormattedValueString(),
                     metrics[1].BaseMetrics.PercentQ30Read1.ToFormattedValueString(),
                     metrics[1].BaseMetrics.MismatchRateRead1.ToFormattedValueString()
                 },
                 new string[]
                 {
                     "Read 2",
                     metrics[1].BaseMetrics.TotalAlignedRead2.ToFormattedValueString(),
                     metrics[1].BaseMetrics.PercentAlignedRead2.ToFormattedValueString(),
                     metrics[1].BaseMetrics.PercentQ30Read2.ToFormattedValueString(),
                     metrics[1].BaseMetrics.MismatchRateRead2.ToFormattedValueString()
                 },
                 new string[]
                 {
                     "Total",
                     metrics[1].BaseMetrics.TotalAligned.ToFormattedValueString(),
                     metrics[1].BaseMetrics.PercentAligned.ToFormattedValueString(),
                     metrics[1].BaseMetrics.PercentQ30.ToFormattedValueString(),
                     metrics[1].BaseMetrics.MismatchRate.ToFormattedValueString()
                 }
             };
            AddTable(cell_run_headers.ToArray(), cell_run_values);

            //Manifest2 section ("Pool 2)

            cell_run_headers = new List<string>();
            cell_run_headers.AddRange(new string[] {
                metrics[0].AmpliconDSMetrics.Manifest2.Value,
                metrics[0].BaseMetrics.TotalAligned.Name,
                metrics[0].BaseMetrics.PercentAligned.Name,
                metrics[0].BaseMetrics.PercentQ30.Name,
                metrics[0].BaseMetrics.MismatchRate.Name
            });

            // All values in this table come from entry 2, the pool 2 metrics.
            cell_run_values = new List<string[]>()
            {
                new string[]
                {
                    "Read 1",
                    metrics[2].BaseMetrics.TotalAlignedRead1.ToFormattedValueString(),
                    metrics[2].BaseMetrics.PercentAlignedRead1.ToFormattedValueString(),
                    metrics[2].BaseMetrics.PercentQ30Read1.ToFormattedValueString(),
                    metrics[2].BaseMetrics.MismatchRateRead1.ToFormattedValueString(),
                },
                new string[]
                {
                    "Read 2",
                    metrics[2].BaseMetrics.TotalAlignedRead2.ToFormattedValueString(),
                    metrics[2].BaseMetrics.PercentAlignedRead2.ToFormattedValueString(),
                    metrics[2].BaseMetrics.PercentQ30Read2.ToFormattedValueString(),
                    metrics[2].BaseMetrics.MismatchRateRead2.ToFormattedValueString()
                },
                new string[]
                {
                    "Total",
                    metrics[2].BaseMetrics.TotalAligned.ToFormattedValueString(),
                    metrics[2].BaseMetrics.PercentAligned.ToFormattedValueString(),
                    metrics[2].BaseMetrics.PercentQ30.ToFormattedValueString(),
                    metrics[2].BaseMetrics.MismatchRate.ToFormattedValueString()
                }
            };
            AddTable(cell_run_headers.ToArray(), cell_run_values);
        }

        /// <summary>
        /// Builds the read-level counterpart of AddBaseLevelSummarySection with three columns,
        /// aligned total and percent aligned; it uses the same entry layout, with headers from
        /// entry 0, pool 1 values from entry 1 and pool 2 values from entry 2.
        /// </summary>
        public void AddReadLevelSummarySection(AmpliconDSSummaryMetrics[] metrics)
        {
            // Sub Section : Read-Level Statistics
            AddSubsectionTitle("Read Level Statistics");
            List<string> cell_run_headers = new List<string>();

            //Manifest1 section ("Pool 1")
            cell_run_headers.AddRange(new string[] {
                metrics[0].AmpliconDSMetrics.Manifest1.Value,
                metrics[0].ReadMetrics.TotalAligned.Name,
                metrics[0].ReadMetrics.PercentAligned.Name                            
            });

            // Row cell counts must stay at three to match the header array above.
            List<string[]> cell_run_values = new List<string[]>()
             {
                 new string[]
                 {
                     "Read 1",
                     metrics[1].ReadMetrics.TotalAlignedRead1.ToFormattedValueString(),
                     metrics[1].ReadMetrics.PercentAlignedRead1.ToFormattedValueString(),
                 },
                 new string[]
                 {
                     "Read 2",
                     metrics[1].ReadMetrics.TotalAlignedRead2.ToFormattedValueString(),
                     metrics[1].ReadMetrics.PercentAlignedRead2.ToFormattedValueString(),
                 },
                 new string[]
                 {
                     "Total",
                     metrics[1].ReadMetrics.TotalAligned.ToFormattedValueString(),
                     metrics[1].ReadMetrics.PercentAligned.ToFormattedValueString()
                 }
             };
            AddTable(cell_run_headers.ToArray(), cell_run_values);

            //Manifest2 section ("Pool 2)

            cell_run_headers = new List<string>();
            cell_run_headers.AddRange(new string[] {
                metrics[0].AmpliconDSMetrics.Manifest2.Value,
                metrics[0].ReadMetrics.TotalAligned.Name,
                metrics[0].ReadMetrics.PercentAligned.Name                            
            });

            // Values come from entry 2, the pool 2 metrics, under the Manifest2 header.
            cell_run_values = new List<string[]>()
            {
                new string[]
                {
                    "Read 1",
                    metrics[2].ReadMetrics.TotalAlignedRead1.ToFormattedValueString(),
                    metrics[2].ReadMetrics.PercentAlignedRead1.ToFormattedValueString(),
                },
                new string[]
                {
                    "Read 2",
                    metrics[2].ReadMetrics.TotalAlignedRead2.ToFormattedValueString(),
                    metrics[2].ReadMetrics.PercentAlignedRead2.ToFormattedValueString()
                },
                new string[]
                {
                    "Total",
                    metrics[2].ReadMetrics.TotalAligned.ToFormattedValueString(),
                    metrics[2].ReadMetrics.PercentAligned.ToFormattedValueString()
                }
            };
            AddTable(cell_run_headers.ToArray(), cell_run_values);
        }
    }

}
