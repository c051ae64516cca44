// Stand-in for the InterOp metric-files library, written from its callers in 024 and 026.
using System.Collections.Generic;
using System.IO;
using System.Text;
using InterOp.Model.Metrics;

namespace InterOp.IO.Write
{
    /// <summary>
    /// Writes index metrics (IndexMetricsOut.bin, version 1) in the layout InterOpStreamReader reads.
    /// </summary>
    public static class InterOpStreamWriter
    {
        /// <summary>
        /// Appends one record per sample of one tile: lane, tile, read (uint16 each), index name,
        /// cluster count (uint32), sample id, project (strings as uint16 length + ASCII). The version
        /// byte comes first when writeHeader is set. The stream is flushed and left open.
        /// </summary>
        public static void LogIndexMetrics(Stream stream, bool writeHeader, int lane, int tile, int read, Dictionary<string, IndexInfo> indexes)
        {
            var writer = new BinaryWriter(stream, Encoding.ASCII, true);
            if (writeHeader)
            {
                writer.Write((byte)1);
            }
            foreach (KeyValuePair<string, IndexInfo> pair in indexes)
            {
                writer.Write((ushort)lane);
                writer.Write((ushort)tile);
                writer.Write((ushort)read);
                WriteString(writer, pair.Value.IndexName ?? pair.Key);
                writer.Write(pair.Value.Count);
                WriteString(writer, pair.Value.SampleId);
                WriteString(writer, pair.Value.Project);
            }
            writer.Flush();
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(value ?? "");
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }
    }
}
