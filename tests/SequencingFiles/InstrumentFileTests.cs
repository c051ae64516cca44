/*
 * Writes small instrument files into a throwaway lane folder and reads them back through
 * FileHelper. These include plain, gzip and BGZF base-call files, filter and control files, a tile
 * index file and demultiplex files. Each base-call byte is built by Call and prefixed with a
 * cluster count by CountThen. The test also checks that an indexing scheme allows one mismatch
 * only while its index sequences stay far enough apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.SequencingFiles
{
    public class InstrumentFileTests : IDisposable
    {
        /// <summary>
        /// A field initializer, so each test instance gets a new folder, and Dispose removes it.
        /// </summary>
        private readonly string _lane = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "L001" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_lane, true);
        }

        /// <summary>
        /// The quality sits above the two low base bits. For example, Call(1, 20) = 80 | 1 = 81,
        /// and a zero byte reads as base 0 with quality 0.
        /// </summary>
        private static byte Call(int baseIndex, int quality)
        {
            return (byte)(quality << 2 | baseIndex);
        }

        /// <summary>
        /// Prefixes the calls with their count as a 4-byte uint in the machine's byte order.
        /// </summary>
        private static byte[] CountThen(byte[] perCluster)
        {
            return BitConverter.GetBytes((uint)perCluster.Length).Concat(perCluster).ToArray();
        }

        private static byte[] Gzip(byte[] data)
        {
            var output = new MemoryStream();
            // leaveOpen is true so the MemoryStream is still usable after the GZipStream is
            // disposed. Disposing it writes the gzip trailer before ToArray copies the bytes.
            using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
                gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }

        private static readonly byte[] BgzfEnd =
        {
            0x1f, 0x8b, 8, 4, 0, 0, 0, 0, 0, 0xff, 6, 0, 0x42, 0x43, 2, 0, 0x1b, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0
        };

        // One BGZF block: the gzip member with the "BC" field that gives the block's size.
        private static byte[] BgzfBlock(byte[] data)
        {
            byte[] member = Gzip(data);
            // The block is 8 bytes longer than the plain member: 2 for the extra-field length and
            // 6 for the BC subfield.
            var block = new byte[member.Length + 8];
            Array.Copy(member, block, 10);
            // Byte 3 is the gzip flag byte, and 4 marks an extra field. Byte 10 gives that field's
            // length, 6.
            block[3] = 4;
            block[10] = 6;
            block[12] = (byte)'B';
            block[13] = (byte)'C';
            block[14] = 2;
            // The BC value is the whole block size minus one, stored low byte first in two bytes,
            // so the block must stay under 65536 bytes.
            block[16] = (byte)(block.Length - 1);
            block[17] = (byte)((block.Length - 1) >> 8);
            // The deflate data and the CRC/size trailer follow the 18-byte header unchanged.
            Array.Copy(member, 10, block, 18, member.Length - 10);
            return block;
        }

        [Fact]
        public void OneTileOfBaseCallsAndFilterReadBack()
        {
            // A q30, C q20, G q2, a no-call, T q41
            byte[] calls = { Call(0, 30), Call(1, 20), Call(2, 2), 0, Call(3, 41) };
            string bcl = Path.Combine(_lane, "s_1_1101.bcl");
            File.WriteAllBytes(bcl, CountThen(calls));
            File.WriteAllBytes(bcl + ".gz", Gzip(CountThen(calls)));
            // The filter path is built from lane 1 and tile 1101 inside the lane folder.
            string filter = FileHelper.GetFilterFilePath(1, 1101, _lane);
            Assert.Equal(Path.Combine(_lane, "s_1_1101.filter"), filter);
            File.WriteAllBytes(filter, new byte[] { 0, 0, 0, 0, 3, 0, 0, 0, 5, 0, 0, 0, 1, 0, 1, 1, 0 });

            // The plain and gzip copies must decode to the same arrays: element 0 holds the raw
            // call bytes and element 1 the qualities.
            foreach (byte[][] read in new[] { FileHelper.LoadCallsAndScores(bcl), FileHelper.LoadCompressedCallsAndScores(bcl + ".gz") })
            {
                Assert.Equal(calls, read[0]);
                Assert.Equal(new byte[] { 0, 1, 2, 0, 3 }, read[0].Select(c => (byte)(c & 3)));
                Assert.Equal(new byte[] { 30, 20, 2, 0, 41 }, read[1]);
            }
            // The second argument limits how many clusters are read.
            Assert.Equal(3, FileHelper.LoadCallsAndScores(bcl, 3)[0].Length);
            Assert.Equal(3, FileHelper.LoadCompressedCallsAndScores(bcl + ".gz", 3)[1].Length);

            bool[] passed;
            FileHelper.LoadFilterFile(filter, out passed);
            Assert.Equal(new[] { true, false, true, true, false }, passed);

            string control = Path.Combine(_lane, "s_1_1101.control");
            File.WriteAllBytes(control, new byte[] { 0, 0, 0, 0, 2, 0, 0, 0, 2, 0, 0, 0, 1, 0, 2, 1 });
            Assert.Equal(new ushort[] { 1, 258 }, FileHelper.LoadControlFile(control));

            // Only the 4-byte count and 3 calls are kept while the count still says 5, so the read
            // must fail.
            File.WriteAllBytes(bcl, CountThen(calls).Take(7).ToArray());
            Assert.Throws<ApplicationException>(() => FileHelper.LoadCallsAndScores(bcl));
        }

        [Fact]
        public void LaneFilesAreReadTileByTile()
        {
            // Tile 1101 has 3 clusters and tile 1102 has 2, one after the other in each cycle file.
            File.WriteAllBytes(Path.Combine(_lane, "s_1.bci"), new byte[] { 0x4d, 4, 0, 0, 3, 0, 0, 0, 0x4e, 4, 0, 0, 2, 0, 0, 0 });
            int[] tiles, clusters;
            FileHelper.LoadBCIFile(Path.Combine(_lane, "s_1.bci"), out tiles, out clusters);
            Assert.Equal(new[] { 1101, 1102 }, tiles);
            Assert.Equal(new[] { 3, 2 }, clusters);

            byte[] calls = { Call(0, 30), 0, Call(2, 12), Call(3, 35), Call(1, 5) };
            string cycle = Path.Combine(_lane, "0001.bcl.bgzf");
            File.WriteAllBytes(cycle, BgzfBlock(CountThen(calls)).Concat(BgzfEnd).ToArray());
            ulong bookmark;
            // The first 3 clusters are tile 1101. The bookmark returned lets the second call
            // resume at tile 1102's 2 clusters.
            byte[][] first = FileHelper.LoadBGZippedCallsAndScores(cycle, 0, 3, out bookmark);
            byte[][] second = FileHelper.LoadBGZippedCallsAndScores(cycle, bookmark, 2, out bookmark);
            Assert.Equal(calls.Take(3), first[0]);
            Assert.Equal(new byte[] { 35, 5 }, second[1]);
            // A BGZF file is ordinary multi-member gzip, so the gzip loader reads all 5 calls too.
            Assert.Equal(calls, FileHelper.LoadCompressedCallsAndScores(cycle, 5)[0]);

            // Demultiplexing saves each tile's slice of the lane's sample numbers.
            var samples = new ushort[] { 1, 0, 2, 2, 300 };
            string demux = Path.Combine(_lane, "s_1_1102.demux");
            // Writes samples from index 3, two values, which gives {2, 300}. 300 needs more than a
            // byte.
            FileHelper.SaveDemultiplexFile(samples, demux, 3, 2);
            Assert.Equal(new ushort[] { 2, 300 }, FileHelper.LoadDemultiplexFile(demux));
            FileHelper.SaveDemultiplexFile(samples, demux);
            Assert.Equal(samples, FileHelper.LoadDemultiplexFile(demux));

            using (MD5 md5 = MD5.Create())
                Assert.Equal(md5.ComputeHash(File.ReadAllBytes(demux)), FileHelper.GetMD5Checksum(demux));
        }

        [Fact]
        public void IndexSequencesThreeApartAllowOneMismatch()
        {
            var scheme = new IndexingScheme { AllIndexSequences = new List<string> { "ACGTACGT", "ACGTAGCA", "TTTTACGT" } };
            // The closest pairs differ at 3 of 8 positions, for example ACGTACGT against ACGTAGCA.
            Assert.Equal(1, scheme.GetAllowedMismatchCount());
            // ACGTACCA is one position away from ACGTAGCA, so no mismatch can be allowed.
            scheme.AllIndexSequences.Add("ACGTACCA");
            Assert.Equal(0, scheme.GetAllowedMismatchCount());
        }
    }
}
