using System;
using System.IO;
using System.IO.Compression;

namespace SequencingFiles
{
    /// <summary>
    /// BGZF is gzip cut into members of at most 64 KiB, each carrying its own compressed size in a
    /// "BC" extra field, so a reader can seek to any member and samtools, tabix and gzip read it.
    /// </summary>
    internal static class BgzfBlock
    {
        public const int MaxBlockSize = 65536;
        // Uncompressed bytes per block, small enough that even stored (incompressible) data fits.
        public const int MaxDataSize = 0xff00;
        public const int HeaderSize = 18;
        public const int FooterSize = 8;

        // The empty block that ends every BGZF file.
        public static readonly byte[] EndOfFile =
        {
            0x1f, 0x8b, 0x08, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0xff, 0x06, 0x00, 0x42, 0x43, 0x02, 0x00,
            0x1b, 0x00, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static readonly uint[] CrcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>
        /// The gzip CRC-32 (reflected polynomial 0xEDB88320) of data[offset, offset+count).
        /// </summary>
        public static uint Crc32(byte[] data, int offset, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + count; i++)
                crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// Compresses data[0, count) into one complete BGZF block and writes it to output.
        /// </summary>
        public static void WriteBlock(Stream output, byte[] data, int count, CompressionLevel level)
        {
            var deflated = new MemoryStream(count + 1024);
            using (var deflate = new DeflateStream(deflated, level, true))
                deflate.Write(data, 0, count);

            int blockSize = HeaderSize + (int)deflated.Length + FooterSize;
            var block = new byte[blockSize];
            Array.Copy(EndOfFile, block, HeaderSize - 2);
            PutUInt16(block, HeaderSize - 2, blockSize - 1);
            Array.Copy(deflated.GetBuffer(), 0, block, HeaderSize, (int)deflated.Length);
            PutUInt32(block, blockSize - FooterSize, Crc32(data, 0, count));
            PutUInt32(block, blockSize - 4, (uint)count);
            output.Write(block, 0, blockSize);
        }

        /// <summary>
        /// Inflates a raw deflate payload that is known to expand to exactly size bytes.
        /// </summary>
        public static void Inflate(byte[] payload, int count, byte[] output, int size)
        {
            using (var inflate = new DeflateStream(new MemoryStream(payload, 0, count), CompressionMode.Decompress))
            {
                int done = 0;
                while (done < size)
                {
                    int n = inflate.Read(output, done, size - done);
                    if (n == 0)
                        throw new InvalidDataException("BGZF block ends before its stated size");
                    done += n;
                }
            }
        }

        public static void PutUInt16(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        public static void PutUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }
    }
}
