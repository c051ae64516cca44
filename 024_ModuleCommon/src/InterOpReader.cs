/*
 * Loads a sequencing run's InterOp metrics from a run folder and reports run-level, per-lane and
 * lane-averaged figures. The constructor reads the metric data and builds the run summary at once,
 * while the list and summary properties are computed on first access and cached in private fields.
 * AverageMetrics depends on MetricSummaryByLanes, which pairs each lane of the lowest-numbered
 * read with the same lane of the last non-index read. ClustersPassFilterPercentage sums tile-level
 * cluster counts, and CyclesCalled and CyclesScored scan tile metrics on every call.
 */
using InterOp.IO.Read;
using InterOp.IO.Read.Source;
using InterOp.Logic.Summary;
using InterOp.Model;
using InterOp.Model.Metrics;
using InterOp.Model.Summary;
using ModuleCommon.Models;
using QCModuleCommon.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ModuleCommon
{
    public class InterOpReader
    {
        public const string TOTAL_YIELD_GB_METRIC__DISPLAY_NAME = "Total Yield (GB)";
        public const string TOTAL_READS_PF_METRIC__DISPLAY_NAME = "Total Reads PF";
        public const string PERCENT_GREATER_THAN_OR_EQUAL_Q30_METRIC__DISPLAY_NAME = "% >= Q30";

        private string _runFolder;
        private RunMetrics _sequencingData;
        private RunMetricsSummary _runMetricsSummary;
        private long _totalNumberOfClusters;
        private long _clustersPassingFilter;

        /// <summary>
        /// Counts are summed on first use, and a truncated whole percentage is returned: e.g.
        /// 1,700,000 of 2,000,000 clusters gives 85, and zero total clusters gives 0. If both
        /// counts come out zero, the sum is redone on each read.
        /// </summary>
        public long ClustersPassFilterPercentage
        {
            get
            {
                if (_totalNumberOfClusters == 0 && _clustersPassingFilter == 0)
                {
                    GenerateClusterCountData();
                }
                return _totalNumberOfClusters == 0 ? 0 : (long)(((double)_clustersPassingFilter / (double)_totalNumberOfClusters) * 100.0);
            }
        }

        private List<MetricSummary> _laneSummaries;
        public List<MetricSummary> MetricSummaryByLanes
        {
            get
            {
                // The constructor leaves an empty list, so the first read builds it; when no lanes
                // result, later reads try again.
                if (_laneSummaries == null || _laneSummaries.Count == 0)
                {
                    GetLaneSummaryMetrics();
                }
                return _laneSummaries;
            }
        }

        private MetricSummary _averageMetrics;
        public MetricSummary AverageMetrics
        {
            get
            {
                if (_averageMetrics == null)
                {
                    GetLaneAverages();
                }
                return _averageMetrics;
            }
        }

        private List<RunMetric> _runMetrics;
        public List<RunMetric> RunMetrics
        {
            get
            {
                if (_runMetrics == null)
                {
                    GetRunMetrics();
                }
                return _runMetrics;
            }
        }

        public int CyclesCalled
        {
            get
            {
                // Highest latest-called cycle over all tiles; Max throws when the tile metric list
                // is empty.
                return _sequencingData.TileMetricData.AllMetrics.Max(m => m.LatestCalledCycle);
            }
        }

        public int CyclesScored
        {
            get
            {
                return _sequencingData.TileMetricData.AllMetrics.Max(m => m.LatestQScoredCycle);
            }
        }

        public InterOpReader(string runFolder)
        {
            _runFolder = runFolder;
            _sequencingData = InterOpStreamReader.LoadRunData(new FileSystemSource(_runFolder));
            _runMetricsSummary = SummaryLogic.GetRunSummary(_sequencingData);
            _laneSummaries = new List<MetricSummary>();
        }

        /// <summary>
        /// Adds a value to a running total but skips NaN and zero, so entries without a reading do
        /// not count. A null total means nothing has been added yet, e.g. null then 3 gives 3, then
        /// NaN keeps 3, then 2 gives 5.
        /// </summary>
        private float? AddIfAvailable(float? total, float value)
        {
            if (!float.IsNaN(value) && value != 0)
            {
                if (!total.HasValue)
                {
                    return value;
                }
                return total + value;
            }
            return total;
        }

        /// <summary>
        /// Long counterpart used for cluster counts; the float is truncated, e.g. a null total and
        /// 2.7 give 2.
        /// </summary>
        private long? AddIfAvailable(long? total, float value)
        {
            if (!float.IsNaN(value) && value != 0)
            {
                if (!total.HasValue)
                {
                    return (long)value;
                }
                return (long)(((float?)total) + value);
            }
            return total;
        }

        private void GetRunMetrics()
        {
            // Builds three display rows: total yield and the Q30 percentage, each to two decimals
            // (12.3 shows as 12.30), and reads passing filter summed over the lanes of the first
            // summarized read only.
            _runMetrics = new List<RunMetric>();
            var yield = new RunMetric();
            yield.Name = TOTAL_YIELD_GB_METRIC__DISPLAY_NAME;
            yield.Value = _runMetricsSummary.YieldTotalG.ToString("0.00");
            _runMetrics.Add(yield);

            var reads = new RunMetric();
            reads.Name = TOTAL_READS_PF_METRIC__DISPLAY_NAME;
            long Read1ReadsPf = 0;
            foreach (var value in _runMetricsSummary.SummaryByRead[0].SummaryByLane)
            {
                Read1ReadsPf += value.ReadsPf;
            }
            reads.Value = Read1ReadsPf.ToString();
            _runMetrics.Add(reads);

            var q30 = new RunMetric();
            q30.Name = PERCENT_GREATER_THAN_OR_EQUAL_Q30_METRIC__DISPLAY_NAME;
            q30.Value = _runMetricsSummary.GtQ30Percent.ToString("0.00");
            _runMetrics.Add(q30);
        }

        private void GetLaneSummaryMetrics()
        {
            var Read1ResultData = new Dictionary<int, SummaryForLane>();
            var Read2ResultData = new Dictionary<int, SummaryForLane>();
            // Runs only when cycle status exists and at least one read is summarized; otherwise
            // the lane list stays empty.
            if (_runMetricsSummary.CycleStatus != null && _runMetricsSummary.SummaryByRead.Count > 0)
            {
                var summaryByRead = _runMetricsSummary.SummaryByRead;
                // Sorting by read number makes the first entry the lowest-numbered read, whatever
                // order the summary used.
                summaryByRead = new List<ReadSummary>(summaryByRead.OrderBy(read => read.Read.Number));
                // lastRead is null when there is one read or the highest-numbered read is an index
                // read, which leaves the second dictionary empty. For example, reads 1, 2 (index)
                // and 3 use read 3, while reads 1, 2 and 3 (index) use none.
                var firstRead = summaryByRead[0];
                //If the last read is an index, we need to pass in a null reference.
                var lastRead = summaryByRead.Count == 1 || summaryByRead[summaryByRead.Count - 1].Read.IsIndexed ? null : summaryByRead[summaryByRead.Count - 1];
                GetReadDataForEachLane(firstRead, Read1ResultData);
                GetReadDataForEachLane(lastRead, Read2ResultData);

                // Lanes come from the first read only. A lane seen only in the last read is
                // dropped, and a lane missing from it gets zeros in every read 2 field.
                foreach (var laneNumber in Read1ResultData.Keys)
                {
                    var Read1SummaryForLane = Read1ResultData[laneNumber];
                    var Read2SummaryForLane = Read2ResultData.ContainsKey(laneNumber) ? Read2ResultData[laneNumber] : null;

                    // PercentReSynthesis is the last read's intensity as a percentage of the first
                    // read's, e.g. 800 over 1000 gives 80. CumulativeQ30 then averages both reads'
                    // Q30, e.g. 90 and 80 give 85, or keeps read 1's value when read 2's is NaN or
                    // zero.
                    var statsForLane = new MetricSummary()
                    {
                        Lane = laneNumber,
                        ClusterDensity = Read1SummaryForLane.ClusterDensity,
                        PercentReadsPassFilter = Read1SummaryForLane.PercentPassFilter,

                        //Register PreRead Summary
                        Read1Phasing = Read1SummaryForLane.Phasing,
                        Read1PrePhasing = Read1SummaryForLane.PrePhasing,
                        Read1ErrorRate = Read1SummaryForLane.ErrorRate,
                        Read1Q30 = Read1SummaryForLane.GtQ30Percent,
                        Read1Intensity = Read1SummaryForLane.Intensity,
                        PercentAlignedRead1 = Read1SummaryForLane.PercentAligned,

                        Read2Phasing = Read2SummaryForLane != null ? Read2SummaryForLane.Phasing : 0.0f,
                        Read2PrePhasing = Read2SummaryForLane != null ? Read2SummaryForLane.PrePhasing : 0.0f,
                        Read2ErrorRate = Read2SummaryForLane != null ? Read2SummaryForLane.ErrorRate : 0.0f,
                        Read2Q30 = Read2SummaryForLane != null ? Read2SummaryForLane.GtQ30Percent : 0.0f,
                        Read2Intensity = Read2SummaryForLane != null ? Read2SummaryForLane.Intensity : 0.0f,
                        PercentAlignedRead2 = Read2SummaryForLane != null ? Read2SummaryForLane.PercentAligned : 0.0f,
                        MeanReadsPassFilter = Read1SummaryForLane.ReadsPassFilter,
                        PercentReSynthesis = Read2SummaryForLane != null ? Read2SummaryForLane.Intensity / Read1SummaryForLane.Intensity * 100 : 0.0f
                    };

                    //Cumulative Q30
                    statsForLane.CumulativeQ30 = !float.IsNaN(statsForLane.Read2Q30) && statsForLane.Read2Q30 != 0 ? (statsForLane.Read1Q30 + statsForLane.Read2Q30) / 2 : statsForLane.Read1Q30;
                    _laneSummaries.Add(statsForLane);
                }
                // Re-sorts by lane because dictionary key order is not guaranteed.
                _laneSummaries = new List<MetricSummary>(_laneSummaries.OrderBy(l => l.Lane));
            }
        }

        /// <summary>
        /// Adds one entry per lane and does nothing for a null read; a repeated lane number makes
        /// Dictionary.Add throw. Pass-filter percentage is ReadsPf over Reads times 100, e.g. 850
        /// of 1000 gives 85, while zero reads give NaN or infinity.
        /// </summary>
        private static void GetReadDataForEachLane(ReadSummary summary, Dictionary<int, SummaryForLane> resultData)
        {
            if (summary != null && summary.SummaryByLane != null)
            {
                foreach (var laneSummary in summary.SummaryByLane)
                {
                    var summaryForLane = new SummaryForLane
                    {
                        Phasing = laneSummary.Phasing.Mean,
                        ClusterDensity = laneSummary.Density.Mean,
                        PercentPassFilter = (float)(((double)laneSummary.ReadsPf / (double)laneSummary.Reads) * 100),
                        PrePhasing = laneSummary.PrePhasing.Mean,
                        ErrorRate = laneSummary.ErrorRate.Mean,
                        Intensity = laneSummary.IntensityC1.Mean,
                        PercentAligned = laneSummary.AlignedPercent.Mean,
                        ReadsPassFilter = laneSummary.ReadsPf,
                        GtQ30Percent = laneSummary.PrcGtQ30
                    };
                    resultData.Add(laneSummary.Lane, summaryForLane);
                }
            }
        }

        /// <summary>
        /// Averages every float property of MetricSummary across lanes by reflection. NaN and zero
        /// values are left out of the sum, but the divisor is still the full lane count: 80, 0 and
        /// 90 over three lanes give about 56.67. Non-float properties keep their defaults, and an
        /// empty lane list leaves an all-default result.
        /// </summary>
        private void GetLaneAverages()
        {
            _averageMetrics = new MetricSummary();
            if (!MetricSummaryByLanes.Any())
            {
                return;
            }
            var props = MetricSummaryByLanes.First().GetType().GetProperties();
            foreach (var prop in props)
            {
                if (prop.PropertyType.Name.Equals("Single"))
                {
                    float? metricValueAccumulated = 0;
                    foreach (var summary in MetricSummaryByLanes)
                    {
                        var value = (float)summary.GetType().GetProperty(prop.Name).GetValue(summary, null);
                        metricValueAccumulated = AddIfAvailable(metricValueAccumulated, value);
                    }
                    _averageMetrics.GetType().GetProperty(prop.Name).SetValue(_averageMetrics, metricValueAccumulated / MetricSummaryByLanes.Count);
                }
            }
        }

        private void GenerateClusterCountData()
        {
            // Without tile metrics both counts stay zero. Otherwise ClusterCount and
            // ClusterCountPf are summed over every tile, skipping NaN and zero, and a count with
            // nothing added becomes 0.
            if (_sequencingData.TileMetricData != null)
            {
                long? clustersPassingFilter = null;
                long? totalClusters = null;
                foreach (var metric in _sequencingData.TileMetricData.AllMetrics)
                {
                    totalClusters = AddIfAvailable(totalClusters, metric.ClusterCount);
                    clustersPassingFilter = AddIfAvailable(clustersPassingFilter, metric.ClusterCountPf);
                }
                _totalNumberOfClusters = totalClusters ?? 0;
                _clustersPassingFilter = clustersPassingFilter ?? 0;
            }
        }
    }
}
