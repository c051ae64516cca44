// Stand-in for the InterOp metric-files library, written from its callers in 024 and 026.
using System.Collections.Generic;
using InterOp.Model;

namespace InterOp.Model.Summary
{
    /// <summary>
    /// The run's figures: totals over every read and lane, and the same by read and lane.
    /// </summary>
    public class RunMetricsSummary
    {
        internal RunMetricsSummary()
        {
            SummaryByRead = new List<ReadSummary>();
        }

        /// <summary>One per read of RunInfo.xml, in its order.</summary>
        public List<ReadSummary> SummaryByRead { get; private set; }

        /// <summary>Base calls in the quality metrics, in billions.</summary>
        public float YieldTotalG { get; internal set; }

        /// <summary>Percent of base calls at Q30 or above (NaN without quality metrics).</summary>
        public float GtQ30Percent { get; internal set; }

        public CycleStatus CycleStatus { get; internal set; }
    }

    /// <summary>
    /// How far the run got: the highest cycle in the extraction, corrected-intensity and quality metrics.
    /// </summary>
    public class CycleStatus
    {
        public int ExtractedCycle { get; internal set; }

        public int CalledCycle { get; internal set; }

        public int QScoredCycle { get; internal set; }
    }

    public class ReadSummary
    {
        internal ReadSummary(Read read)
        {
            Read = read;
            SummaryByLane = new List<LaneSummary>();
        }

        public Read Read { get; private set; }

        /// <summary>One per lane, in lane order.</summary>
        public List<LaneSummary> SummaryByLane { get; private set; }
    }

    /// <summary>
    /// One lane in one read. Stats are over the lane's tiles; values that are absent are NaN.
    /// </summary>
    public class LaneSummary
    {
        public int Lane { get; internal set; }

        /// <summary>Clusters in the lane (tile code 102, summed).</summary>
        public long Reads { get; internal set; }

        /// <summary>Clusters passing filter (tile code 103, summed).</summary>
        public long ReadsPf { get; internal set; }

        /// <summary>Clusters per mm2 (tile code 100).</summary>
        public MetricStat Density { get; internal set; }

        /// <summary>Percent phasing of this read.</summary>
        public MetricStat Phasing { get; internal set; }

        /// <summary>Percent prephasing of this read.</summary>
        public MetricStat PrePhasing { get; internal set; }

        /// <summary>Percent error over the read's cycles (tile mean of the cycles' rates).</summary>
        public MetricStat ErrorRate { get; internal set; }

        /// <summary>Intensity of the first channel at the read's first cycle.</summary>
        public MetricStat IntensityC1 { get; internal set; }

        /// <summary>Percent aligned in this read (tile codes 300 and up).</summary>
        public MetricStat AlignedPercent { get; internal set; }

        /// <summary>Percent of the read's base calls in the lane at Q30 or above.</summary>
        public float PrcGtQ30 { get; internal set; }
    }

    public class MetricStat
    {
        /// <summary>Mean over the values that are not NaN; NaN when there are none.</summary>
        public float Mean { get; internal set; }
    }
}
