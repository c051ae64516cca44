using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SequencingFiles
{
    /// <summary>
    /// Deflate effort for BGZF output. The framework's DeflateStream offers two settings only, so
    /// Fastest maps to its fastest setting and the numbered levels to its optimal one.
    /// </summary>
    public enum GzipCompressionLevel
    {
        Fastest,
        Level5,
        Level9
    }

    /// <summary>
    /// Writes a BGZF file: gzip members of at most 64 KiB ending with the empty EOF member, as
    /// bgzip writes them, so samtools, tabix and gzip can read the output.
    /// </summary>
    public class BgzipWriter : IDisposable
    {
        private readonly Stream _stream;
        private readonly CompressionLevel _level;
        private readonly byte[] _data = new byte[BgzfBlock.MaxDataSize];
        private int _dataLength;
        private bool _closed;

        public BgzipWriter(string path, GzipCompressionLevel level = GzipCompressionLevel.Level5)
        {
            _level = level == GzipCompressionLevel.Fastest ? CompressionLevel.Fastest : CompressionLevel.Optimal;
            _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 65536);
        }

        /// <summary>
        /// Writes the text and a "\n".
        /// </summary>
        public void WriteLine(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            Write(bytes, 0, bytes.Length);
        }

        internal void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = Math.Min(count, _data.Length - _dataLength);
                Buffer.BlockCopy(buffer, offset, _data, _dataLength, n);
                _dataLength += n;
                offset += n;
                count -= n;
                if (_dataLength == _data.Length)
                    FlushBlock();
            }
        }

        private void FlushBlock()
        {
            if (_dataLength == 0)
                return;
            BgzfBlock.WriteBlock(_stream, _data, _dataLength, _level);
            _dataLength = 0;
        }

        /// <summary>
        /// Writes the uncompressed content of the input files, in order, into one BGZF file. The
        /// inputs may be BGZF, gzip or plain.
        /// </summary>
        public static void BgzfCat(IEnumerable<string> inputPaths, string outputPath,
            GzipCompressionLevel level = GzipCompressionLevel.Level5)
        {
            var buffer = new byte[BgzfBlock.MaxDataSize];
            using (var writer = new BgzipWriter(outputPath, level))
            {
                foreach (string inputPath in inputPaths)
                {
                    using (var reader = new GzipReader(inputPath))
                    {
                        int n;
                        while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
                            writer.Write(buffer, 0, n);
                    }
                }
            }
        }

        public void Dispose()
        {
            if (_closed)
                return;
            _closed = true;
            FlushBlock();
            _stream.Write(BgzfBlock.EndOfFile, 0, BgzfBlock.EndOfFile.Length);
            _stream.Dispose();
        }
    }
}
