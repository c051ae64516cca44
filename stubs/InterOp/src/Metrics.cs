// Stand-in for the InterOp metric-files library, written from its callers in 024 and 026.
using System.Collections.Generic;
using System.Linq;

namespace InterOp.Model.Metrics
{
    /// <summary>
    /// The tile metrics of one tile, gathered from its (code, value) records.
    /// </summary>
    public class TileMetric
    {
        internal TileMetric(int lane, int tile)
        {
            Lane = lane;
            Tile = tile;
            ClusterDensity = float.NaN;
            ClusterCount = float.NaN;
            ClusterCountPf = float.NaN;
            PercentPhasing = new Dictionary<int, float>();
            PercentPrephasing = new Dictionary<int, float>();
            PercentAligned = new Dictionary<int, float>();
        }

        internal int Lane { get; private set; }

        internal int Tile { get; private set; }

        /// <summary>Clusters on the tile (code 102); NaN when absent.</summary>
        public float ClusterCount { get; internal set; }

        /// <summary>Clusters passing filter (code 103); NaN when absent.</summary>
        public float ClusterCountPf { get; internal set; }

        /// <summary>Phasing in percent by read number (codes 200 + 2 * (read - 1)).</summary>
        public Dictionary<int, float> PercentPhasing { get; private set; }

        /// <summary>Prephasing in percent by read number (codes 201 + 2 * (read - 1)).</summary>
        public Dictionary<int, float> PercentPrephasing { get; private set; }

        /// <summary>Highest cycle of this tile in the corrected-intensity metrics (0 when none).</summary>
        public int LatestCalledCycle { get; internal set; }

        /// <summary>Highest cycle of this tile in the quality metrics (0 when none).</summary>
        public int LatestQScoredCycle { get; internal set; }

        /// <summary>Clusters per mm2 (code 100).</summary>
        internal float ClusterDensity { get; set; }

        /// <summary>Percent aligned to PhiX by read number (codes 300 + read - 1).</summary>
        internal Dictionary<int, float> PercentAligned { get; private set; }
    }

    /// <summary>
    /// The tile metrics of a run, one TileMetric per lane and tile.
    /// </summary>
    public class TileMetrics
    {
        private readonly Dictionary<long, TileMetric> _byTile = new Dictionary<long, TileMetric>();

        internal TileMetrics()
        {
            AllMetrics = new List<TileMetric>();
        }

        public List<TileMetric> AllMetrics { get; private set; }

        /// <summary>The tile numbers of one lane, in ascending order.</summary>
        public List<int> GetTiles(int lane)
        {
            return AllMetrics.Where(m => m.Lane == lane).Select(m => m.Tile).OrderBy(t => t).ToList();
        }

        /// <summary>The metrics of one tile, or null when the file has none for it.</summary>
        public TileMetric GetMetric(int lane, int tile)
        {
            TileMetric metric;
            return _byTile.TryGetValue(Key(lane, tile), out metric) ? metric : null;
        }

        internal TileMetric GetOrAdd(int lane, int tile)
        {
            TileMetric metric = GetMetric(lane, tile);
            if (metric == null)
            {
                metric = new TileMetric(lane, tile);
                _byTile[Key(lane, tile)] = metric;
                AllMetrics.Add(metric);
            }
            return metric;
        }

        private static long Key(int lane, int tile)
        {
            return ((long)lane << 32) | (uint)tile;
        }
    }

    /// <summary>
    /// Corrected intensities of one tile at one cycle.
    /// </summary>
    public class CorrectedIntensityMetric
    {
        public int Lane { get; internal set; }

        public int Tile { get; internal set; }

        public int Cycle { get; internal set; }

        /// <summary>Average intensity over all channels.</summary>
        public float AverageCycleIntensity { get; internal set; }
    }

    /// <summary>
    /// The corrected-intensity metrics of a run.
    /// </summary>
    public class CorrectedIntensityMetrics
    {
        internal CorrectedIntensityMetrics()
        {
            AllMetrics = new List<CorrectedIntensityMetric>();
        }

        internal List<CorrectedIntensityMetric> AllMetrics { get; private set; }

        /// <summary>The records whose cycle is one of the given cycles, ordered by cycle, lane and tile.</summary>
        public IEnumerable<CorrectedIntensityMetric> GetMetricsByCycle(IEnumerable<int> cycles)
        {
            var wanted = new HashSet<int>(cycles);
            return AllMetrics.Where(m => wanted.Contains(m.Cycle)).OrderBy(m => m.Cycle).ThenBy(m => m.Lane).ThenBy(m => m.Tile).ToList();
        }
    }

    /// <summary>
    /// The clusters of one sample (index) on a tile.
    /// </summary>
    public class IndexInfo
    {
        public IndexInfo(string indexName, string sampleId, string project)
        {
            IndexName = indexName;
            SampleId = sampleId;
            Project = project;
        }

        public string IndexName { get; private set; }

        public string SampleId { get; private set; }

        public string Project { get; private set; }

        /// <summary>Clusters passing filter that carry this index.</summary>
        public uint Count { get; set; }
    }

    /// <summary>
    /// One record of the index metrics: a tile, the index read and one sample's count.
    /// </summary>
    public class IndexMetric
    {
        public int Lane { get; internal set; }

        public int Tile { get; internal set; }

        public int Read { get; internal set; }

        public IndexInfo Index { get; internal set; }
    }

    /// <summary>
    /// The index metrics of a run.
    /// </summary>
    public class IndexMetrics
    {
        internal IndexMetrics()
        {
            AllMetrics = new List<IndexMetric>();
        }

        public List<IndexMetric> AllMetrics { get; private set; }
    }

    internal class ExtractionMetric
    {
        public int Lane;
        public int Tile;
        public int Cycle;
        public ushort[] Intensities;
    }

    internal class ErrorMetric
    {
        public int Lane;
        public int Tile;
        public int Cycle;
        public float ErrorRate;
    }

    internal class QMetric
    {
        public int Lane;
        public int Tile;
        public int Cycle;
        public uint[] Histogram;
    }
}
