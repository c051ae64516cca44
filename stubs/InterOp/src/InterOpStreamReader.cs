// Stand-in for the InterOp metric-files library, written from its callers in 024 and 026.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using InterOp.IO.Read.Source;
using InterOp.Model;
using InterOp.Model.Metrics;

namespace InterOp.IO.Read
{
    /// <summary>
    /// Loads the binary metric files of a run folder. Each file but the index metrics starts with a
    /// version byte and a record-size byte, followed by little-endian records.
    /// </summary>
    public static class InterOpStreamReader
    {
        internal const string TileMetricsFile = "TileMetricsOut.bin";
        internal const string CorrectedIntensityFile = "CorrectedIntMetricsOut.bin";
        internal const string ExtractionFile = "ExtractionMetricsOut.bin";
        internal const string ErrorFile = "ErrorMetricsOut.bin";
        internal const string QualityFile = "QMetricsOut.bin";
        internal const string IndexFile = "IndexMetricsOut.bin";

        /// <param name="source">The run folder.</param>
        /// <param name="metricFiles">File names under InterOp/ to load; null loads them all.</param>
        /// <param name="skipMissingFiles">Leave a missing file's data empty rather than throw.</param>
        /// <param name="log">Told of each file loaded or skipped.</param>
        public static RunMetrics LoadRunData(FileSystemSource source, ICollection<string> metricFiles = null, bool skipMissingFiles = true, Action<string> log = null)
        {
            if (!Directory.Exists(source.InterOpFolder))
            {
                throw new DirectoryNotFoundException("No InterOp folder at " + source.InterOpFolder);
            }
            var metrics = new RunMetrics();
            metrics.Run = RunParameters.Load(source.RunInfoPath);

            // Records with a code not tested below, among them 101, are dropped in this stub,
            // while the InterOp library keeps them too.
            Load(source, TileMetricsFile, 2, 10, metricFiles, skipMissingFiles, log, reader =>
            {
                TileMetric tile = metrics.TileMetricData.GetOrAdd(reader.ReadUInt16(), reader.ReadUInt16());
                int code = reader.ReadUInt16();
                float value = reader.ReadSingle();
                if (code == 100) tile.ClusterDensity = value;
                else if (code == 102) tile.ClusterCount = value;
                else if (code == 103) tile.ClusterCountPf = value;
                else if (code >= 200 && code < 300 && code % 2 == 0) tile.PercentPhasing[(code - 200) / 2 + 1] = value * 100f;
                else if (code >= 200 && code < 300) tile.PercentPrephasing[(code - 201) / 2 + 1] = value * 100f;
                else if (code >= 300 && code < 400) tile.PercentAligned[code - 300 + 1] = value;
            });
            Load(source, CorrectedIntensityFile, 2, 48, metricFiles, skipMissingFiles, log, reader =>
            {
                // Only lane, tile, cycle and average intensity are read from each record; the
                // InterOp library also reads the record's remaining values.
                metrics.CorrectedIntensityData.AllMetrics.Add(new CorrectedIntensityMetric
                {
                    Lane = reader.ReadUInt16(),
                    Tile = reader.ReadUInt16(),
                    Cycle = reader.ReadUInt16(),
                    AverageCycleIntensity = reader.ReadUInt16()
                });
            });
            Load(source, ExtractionFile, 2, 38, metricFiles, skipMissingFiles, log, reader =>
            {
                var metric = new ExtractionMetric { Lane = reader.ReadUInt16(), Tile = reader.ReadUInt16(), Cycle = reader.ReadUInt16() };
                // This stub drops the 16 skipped bytes and whatever follows the four intensities,
                // which the InterOp library also reads.
                reader.ReadBytes(16);
                metric.Intensities = Enumerable.Range(0, 4).Select(i => reader.ReadUInt16()).ToArray();
                metrics.ExtractionData.Add(metric);
            });
            Load(source, ErrorFile, 3, 30, metricFiles, skipMissingFiles, log, reader =>
            {
                // Only the error rate is kept here; the InterOp library also reads the rest of
                // each record.
                metrics.ErrorData.Add(new ErrorMetric { Lane = reader.ReadUInt16(), Tile = reader.ReadUInt16(), Cycle = reader.ReadUInt16(), ErrorRate = reader.ReadSingle() });
            });
            Load(source, QualityFile, 4, 206, metricFiles, skipMissingFiles, log, reader =>
            {
                var metric = new QMetric { Lane = reader.ReadUInt16(), Tile = reader.ReadUInt16(), Cycle = reader.ReadUInt16() };
                metric.Histogram = Enumerable.Range(0, 50).Select(i => reader.ReadUInt32()).ToArray();
                metrics.QData.Add(metric);
            });
            LoadIndexMetrics(source, metrics, metricFiles, skipMissingFiles, log);

            foreach (TileMetric tile in metrics.TileMetricData.AllMetrics)
            {
                tile.LatestCalledCycle = metrics.CorrectedIntensityData.AllMetrics.Where(m => m.Lane == tile.Lane && m.Tile == tile.Tile).Select(m => m.Cycle).DefaultIfEmpty(0).Max();
                tile.LatestQScoredCycle = metrics.QData.Where(m => m.Lane == tile.Lane && m.Tile == tile.Tile).Select(m => m.Cycle).DefaultIfEmpty(0).Max();
            }
            return metrics;
        }

        private static byte[] Open(FileSystemSource source, string name, ICollection<string> metricFiles, bool skipMissingFiles, Action<string> log)
        {
            if (metricFiles != null && !metricFiles.Contains(name))
            {
                return null;
            }
            byte[] data = source.ReadMetricFile(name);
            if (data == null)
            {
                if (!skipMissingFiles)
                {
                    throw new FileNotFoundException("Metric file not found", Path.Combine(source.InterOpFolder, name));
                }
                if (log != null) log("Skipped missing " + name);
            }
            else if (log != null)
            {
                log(String.Format("Read {0} ({1} bytes)", name, data.Length));
            }
            return data;
        }

        private static void Load(FileSystemSource source, string name, byte version, byte recordSize, ICollection<string> metricFiles, bool skipMissingFiles, Action<string> log, Action<BinaryReader> readRecord)
        {
            byte[] data = Open(source, name, metricFiles, skipMissingFiles, log);
            if (data == null || data.Length == 0)
            {
                return;
            }
            // Only the one version and record size passed in are accepted, and any other throws,
            // whereas the InterOp library reads several versions of each metric file.
            if (data.Length < 2 || data[0] != version || data[1] != recordSize)
            {
                throw new InvalidDataException(String.Format("{0}: expected version {1} with {2}-byte records, found version {3} with {4}-byte records",
                    name, version, recordSize, data[0], data.Length > 1 ? data[1] : 0));
            }
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                for (long start = 2; start + recordSize <= data.Length; start += recordSize)
                {
                    reader.BaseStream.Position = start;
                    readRecord(reader);
                }
            }
        }

        private static void LoadIndexMetrics(FileSystemSource source, RunMetrics metrics, ICollection<string> metricFiles, bool skipMissingFiles, Action<string> log)
        {
            byte[] data = Open(source, IndexFile, metricFiles, skipMissingFiles, log);
            if (data == null || data.Length == 0)
            {
                return;
            }
            if (data[0] != 1)
            {
                throw new InvalidDataException(String.Format("{0}: expected version 1, found version {1}", IndexFile, data[0]));
            }
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.ASCII))
            {
                reader.BaseStream.Position = 1;
                while (reader.BaseStream.Position < data.Length)
                {
                    var metric = new IndexMetric { Lane = reader.ReadUInt16(), Tile = reader.ReadUInt16(), Read = reader.ReadUInt16() };
                    string indexName = ReadString(reader);
                    uint count = reader.ReadUInt32();
                    string sample = ReadString(reader);
                    string project = ReadString(reader);
                    metric.Index = new IndexInfo(indexName, sample, project) { Count = count };
                    metrics.IndexMetricData.AllMetrics.Add(metric);
                }
            }
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadUInt16();
            return Encoding.ASCII.GetString(reader.ReadBytes(length));
        }
    }
}
