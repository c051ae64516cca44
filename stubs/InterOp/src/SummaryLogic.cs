// Stand-in for the InterOp metric-files library, written from its callers in 024 and 026.
using System.Collections.Generic;
using System.Linq;
using InterOp.Model;
using InterOp.Model.Metrics;
using InterOp.Model.Summary;

namespace InterOp.Logic.Summary
{
    public static class SummaryLogic
    {
        /// <summary>
        /// Summarises loaded metrics by read (from RunInfo.xml) and by lane (every lane seen in any file).
        /// </summary>
        public static RunMetricsSummary GetRunSummary(RunMetrics metrics)
        {
            var summary = new RunMetricsSummary();
            summary.CycleStatus = new CycleStatus
            {
                ExtractedCycle = metrics.ExtractionData.Select(m => m.Cycle).DefaultIfEmpty(0).Max(),
                CalledCycle = metrics.CorrectedIntensityData.AllMetrics.Select(m => m.Cycle).DefaultIfEmpty(0).Max(),
                QScoredCycle = metrics.QData.Select(m => m.Cycle).DefaultIfEmpty(0).Max()
            };
            long q30, total;
            CountQ30(metrics.QData, out q30, out total);
            summary.YieldTotalG = (float)(total / 1e9);
            summary.GtQ30Percent = Percent(q30, total);

            var lanes = metrics.TileMetricData.AllMetrics.Select(m => m.Lane)
                .Concat(metrics.CorrectedIntensityData.AllMetrics.Select(m => m.Lane))
                .Concat(metrics.ExtractionData.Select(m => m.Lane))
                .Concat(metrics.ErrorData.Select(m => m.Lane))
                .Concat(metrics.QData.Select(m => m.Lane))
                .Distinct().OrderBy(l => l).ToList();
            foreach (Read read in metrics.Run.Reads)
            {
                var readSummary = new ReadSummary(read);
                foreach (int lane in lanes)
                {
                    readSummary.SummaryByLane.Add(SummariseLane(metrics, read, lane));
                }
                summary.SummaryByRead.Add(readSummary);
            }
            return summary;
        }

        private static LaneSummary SummariseLane(RunMetrics metrics, Read read, int lane)
        {
            List<TileMetric> tiles = metrics.TileMetricData.AllMetrics.Where(m => m.Lane == lane).ToList();
            var errors = metrics.ErrorData.Where(m => m.Lane == lane && InRead(read, m.Cycle))
                .GroupBy(m => m.Tile).Select(g => g.Average(m => m.ErrorRate));
            long q30, total;
            CountQ30(metrics.QData.Where(m => m.Lane == lane && InRead(read, m.Cycle)), out q30, out total);
            return new LaneSummary
            {
                Lane = lane,
                Reads = (long)tiles.Where(t => !float.IsNaN(t.ClusterCount)).Sum(t => (double)t.ClusterCount),
                ReadsPf = (long)tiles.Where(t => !float.IsNaN(t.ClusterCountPf)).Sum(t => (double)t.ClusterCountPf),
                Density = Stat(tiles.Select(t => t.ClusterDensity)),
                Phasing = Stat(tiles.Select(t => ValueFor(t.PercentPhasing, read.Number))),
                PrePhasing = Stat(tiles.Select(t => ValueFor(t.PercentPrephasing, read.Number))),
                AlignedPercent = Stat(tiles.Select(t => ValueFor(t.PercentAligned, read.Number))),
                ErrorRate = Stat(errors),
                IntensityC1 = Stat(metrics.ExtractionData.Where(m => m.Lane == lane && m.Cycle == read.FirstCycle).Select(m => (float)m.Intensities[0])),
                PrcGtQ30 = Percent(q30, total)
            };
        }

        private static bool InRead(Read read, int cycle)
        {
            return cycle >= read.FirstCycle && cycle <= read.LastCycle;
        }

        private static float ValueFor(Dictionary<int, float> values, int readNumber)
        {
            float value;
            return values.TryGetValue(readNumber, out value) ? value : float.NaN;
        }

        private static MetricStat Stat(IEnumerable<float> values)
        {
            var present = values.Where(v => !float.IsNaN(v)).ToList();
            return new MetricStat { Mean = present.Count == 0 ? float.NaN : (float)present.Average(v => (double)v) };
        }

        /// <summary>Base calls at Q30 or above (histogram bins 30..50) and all base calls.</summary>
        private static void CountQ30(IEnumerable<QMetric> records, out long q30, out long total)
        {
            q30 = 0;
            total = 0;
            foreach (QMetric record in records)
            {
                for (int bin = 0; bin < record.Histogram.Length; bin++)
                {
                    total += record.Histogram[bin];
                    if (bin + 1 >= 30)
                    {
                        q30 += record.Histogram[bin];
                    }
                }
            }
        }

        private static float Percent(long part, long whole)
        {
            return whole == 0 ? float.NaN : (float)(100.0 * part / whole);
        }
    }
}
