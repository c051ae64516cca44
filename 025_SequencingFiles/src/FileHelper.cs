using System;
using System.IO;
using System.Security.Cryptography;

namespace SequencingFiles
{
    /// <summary>
    /// The instrument's per-cluster files. Numbers are little-endian.
    /// - Base calls (.bcl, or gzipped .bcl.gz): uint32 cluster count, then one byte per cluster,
    ///   the base in bits 0-1 (A, C, G, T) and the quality in bits 2-7; 0 is a no-call.
    /// - Lane base calls (.bcl.bgzf, BGZF): the same for every tile of a lane one after another,
    ///   the tiles and their cluster counts listed in the lane's .bci as uint32 pairs.
    /// - Filter (.filter): uint32 0, uint32 version, uint32 cluster count, then one byte per
    ///   cluster, bit 0 set when the cluster passed filter. Control (.control): the same header,
    ///   then a uint16 per cluster.
    /// - Demultiplex (.demux, written here): uint32 cluster count, then the uint16 sample number of
    ///   each cluster, 0 for none.
    /// Calls come back as { calls, qualities }: calls are the stored bytes (0 for a no-call),
    /// qualities the upper six bits.
    /// </summary>
    public static class FileHelper
    {
        public static byte[][] LoadCallsAndScores(string path)
        {
            return LoadCallsAndScores(path, -1);
        }

        /// <param name="clusterCount">When 0 or more, at most this many clusters are read.</param>
        public static byte[][] LoadCallsAndScores(string path, int clusterCount)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            {
                return ReadCalls(stream.Read, clusterCount, path);
            }
        }

        public static byte[][] LoadCompressedCallsAndScores(string path)
        {
            return LoadCompressedCallsAndScores(path, -1);
        }

        /// <summary>
        /// A gzipped base calls file: one gzip member (a tile's .bcl.gz) or BGZF members (a lane
        /// file). clusterCount as for LoadCallsAndScores.
        /// </summary>
        public static byte[][] LoadCompressedCallsAndScores(string path, int clusterCount)
        {
            using (var reader = new BgzipReader(path))
                return ReadCalls(reader.Read, clusterCount, path);
        }

        /// <summary>
        /// Reads clusterCount calls of a lane .bcl.bgzf from bookmark, the BGZF position where the
        /// previous tile ended (0 for the first tile, before the count), and returns where it ended.
        /// </summary>
        public static byte[][] LoadBGZippedCallsAndScores(string path, ulong bookmark, int clusterCount, out ulong newBookmark)
        {
            using (var reader = new BgzipReader(path))
            {
                if (bookmark == 0)
                    ReadExactly(reader.Read, new byte[4], path);
                else
                    reader.Seek((long)bookmark);
                var calls = new byte[clusterCount];
                ReadExactly(reader.Read, calls, path);
                newBookmark = (ulong)reader.Tell();
                return SplitCalls(calls);
            }
        }

        private static byte[][] ReadCalls(Func<byte[], int, int, int> read, int clusterCount, string path)
        {
            var header = new byte[4];
            ReadExactly(read, header, path);
            long count = BitConverter.ToUInt32(header, 0);
            if (clusterCount >= 0)
                count = Math.Min(count, clusterCount);
            var calls = new byte[count];
            ReadExactly(read, calls, path);
            return SplitCalls(calls);
        }

        private static byte[][] SplitCalls(byte[] calls)
        {
            var qualities = new byte[calls.Length];
            for (int i = 0; i < calls.Length; i++)
                qualities[i] = (byte)(calls[i] >> 2);
            return new[] { calls, qualities };
        }

        private static void ReadExactly(Func<byte[], int, int, int> read, byte[] buffer, string path)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int n = read(buffer, done, buffer.Length - done);
                if (n <= 0)
                    throw new ApplicationException(string.Format("File {0} ends early", path));
                done += n;
            }
        }

        /// <summary>Tile numbers and their cluster counts, in lane file order.</summary>
        public static void LoadBCIFile(string path, out int[] tiles, out int[] clusterCounts)
        {
            byte[] bytes = File.ReadAllBytes(path);
            int count = bytes.Length / 8;
            tiles = new int[count];
            clusterCounts = new int[count];
            for (int i = 0; i < count; i++)
            {
                tiles[i] = (int)BitConverter.ToUInt32(bytes, 8 * i);
                clusterCounts[i] = (int)BitConverter.ToUInt32(bytes, 8 * i + 4);
            }
        }

        public static string GetFilterFilePath(int lane, int tile, string laneFolder)
        {
            return Path.Combine(laneFolder, string.Format("s_{0}_{1:D4}.filter", lane, tile));
        }

        public static void LoadFilterFile(string path, out bool[] passed)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                int count = ReadClusterFileHeader(reader, path);
                byte[] flags = reader.ReadBytes(count);
                if (flags.Length < count)
                    throw new ApplicationException(string.Format("File {0} ends early", path));
                passed = new bool[count];
                for (int i = 0; i < count; i++)
                    passed[i] = (flags[i] & 1) != 0;
            }
        }

        public static ushort[] LoadControlFile(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                int count = ReadClusterFileHeader(reader, path);
                return ReadUShorts(reader, count, path);
            }
        }

        private static int ReadClusterFileHeader(BinaryReader reader, string path)
        {
            if (reader.ReadUInt32() != 0)
                throw new ApplicationException(string.Format("{0} does not start with the zero of a versioned header", path));
            reader.ReadUInt32();
            return (int)reader.ReadUInt32();
        }

        private static ushort[] ReadUShorts(BinaryReader reader, int count, string path)
        {
            byte[] bytes = reader.ReadBytes(2 * count);
            if (bytes.Length < 2 * count)
                throw new ApplicationException(string.Format("File {0} ends early", path));
            var values = new ushort[count];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }

        public static ushort[] LoadDemultiplexFile(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                return ReadUShorts(reader, (int)reader.ReadUInt32(), path);
            }
        }

        public static void SaveDemultiplexFile(ushort[] samples, string path)
        {
            SaveDemultiplexFile(samples, path, 0, samples.Length);
        }

        /// <summary>Saves samples[start, start + count), one tile of a lane's clusters.</summary>
        public static void SaveDemultiplexFile(ushort[] samples, string path, int start, int count)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write((uint)count);
                var bytes = new byte[2 * count];
                Buffer.BlockCopy(samples, 2 * start, bytes, 0, bytes.Length);
                writer.Write(bytes);
            }
        }

        public static byte[] GetMD5Checksum(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return md5.ComputeHash(stream);
            }
        }
    }
}
