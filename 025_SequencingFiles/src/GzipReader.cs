using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SequencingFiles
{
    /// <summary>
    /// Reads a gzip file as lines or bytes. BGZF files (and any gzip whose members carry the BGZF
    /// size field) are read member by member; any other gzip is read as one member. A file that
    /// does not start with the gzip magic is read as it stands.
    /// </summary>
    public class GzipReader : IDisposable
    {
        private readonly Stream _stream;
        private readonly bool _isCompressed;
        private DeflateStream _plainMember;
        private byte[] _block = new byte[BgzfBlock.MaxBlockSize];
        private byte[] _payload = new byte[BgzfBlock.MaxBlockSize];
        private int _blockLength;
        private int _blockPos;
        private long _blockAddress;
        private byte[] _line = new byte[256];

        public GzipReader(string path)
        {
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            _isCompressed = _stream.ReadByte() == 0x1f && _stream.ReadByte() == 0x8b;
            _stream.Position = 0;
        }

        /// <summary>
        /// Reads up to count uncompressed bytes; returns fewer only at the end of the file.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int done = 0;
            while (done < count)
            {
                if (_blockPos == _blockLength && !LoadBlock())
                    break;
                int n = Math.Min(count - done, _blockLength - _blockPos);
                Buffer.BlockCopy(_block, _blockPos, buffer, offset + done, n);
                _blockPos += n;
                done += n;
            }
            return done;
        }

        /// <summary>
        /// Returns the next line without its "\n" or "\r\n", or null at the end of the file.
        /// </summary>
        public string ReadLine()
        {
            int length = 0;
            while (true)
            {
                if (_blockPos == _blockLength && !LoadBlock())
                    return length == 0 ? null : Decode(_line, length);
                int newline = Array.IndexOf(_block, (byte)'\n', _blockPos, _blockLength - _blockPos);
                int end = newline < 0 ? _blockLength : newline;
                int n = end - _blockPos;
                if (length + n > _line.Length)
                    Array.Resize(ref _line, Math.Max(_line.Length * 2, length + n));
                Buffer.BlockCopy(_block, _blockPos, _line, length, n);
                length += n;
                _blockPos = end;
                if (newline >= 0)
                {
                    _blockPos++;
                    return Decode(_line, length);
                }
            }
        }

        private static string Decode(byte[] bytes, int length)
        {
            if (length > 0 && bytes[length - 1] == '\r')
                length--;
            return Encoding.UTF8.GetString(bytes, 0, length);
        }

        /// <summary>
        /// BGZF virtual offset of the next byte: block file offset in the upper 48 bits, offset
        /// within the uncompressed block in the lower 16.
        /// </summary>
        internal long Tell()
        {
            return (_blockAddress << 16) | (long)_blockPos;
        }

        /// <summary>
        /// Moves to a BGZF virtual offset given by Tell or by a BAM index.
        /// </summary>
        internal void Seek(long virtualOffset)
        {
            _plainMember = null;
            _stream.Position = virtualOffset >> 16;
            _blockLength = _blockPos = 0;
            if (LoadBlock())
                _blockPos = (int)(virtualOffset & 0xFFFF);
        }

        internal void SeekToEnd()
        {
            _plainMember = null;
            _stream.Position = _stream.Length;
            _blockLength = _blockPos = 0;
        }

        private bool LoadBlock()
        {
            _blockPos = _blockLength = 0;
            if (!_isCompressed)
            {
                _blockAddress = _stream.Position;
                _blockLength = _stream.Read(_block, 0, _block.Length);
                return _blockLength > 0;
            }
            while (true)
            {
                if (_plainMember != null)
                {
                    _blockLength = _plainMember.Read(_block, 0, _block.Length);
                    return _blockLength > 0;
                }
                _blockAddress = _stream.Position;
                int headerLength = ReadFully(_payload, 0, 10);
                if (headerLength == 0)
                    return false;
                if (headerLength < 10 || _payload[0] != 0x1f || _payload[1] != 0x8b || _payload[2] != 8)
                    throw new InvalidDataException("Not a gzip member at offset " + _blockAddress);
                int flags = _payload[3];
                int blockSize = -1;
                if ((flags & 4) != 0)
                {
                    ReadFully(_payload, 10, 2);
                    int extraLength = BitConverter.ToUInt16(_payload, 10);
                    ReadFully(_payload, 12, extraLength);
                    // Subfields: two id bytes, a 2-byte length, then the data; BGZF's is "BC".
                    for (int i = 12; i + 4 <= 12 + extraLength; i += 4 + BitConverter.ToUInt16(_payload, i + 2))
                    {
                        if (_payload[i] == 'B' && _payload[i + 1] == 'C' && BitConverter.ToUInt16(_payload, i + 2) == 2)
                            blockSize = BitConverter.ToUInt16(_payload, i + 4) + 1;
                    }
                }
                if ((flags & 8) != 0)
                    SkipZeroTerminated();
                if ((flags & 16) != 0)
                    SkipZeroTerminated();
                if ((flags & 2) != 0)
                    _stream.Seek(2, SeekOrigin.Current);

                if (blockSize < 0)
                {
                    // No size field: inflate the rest of the file as one member.
                    _plainMember = new DeflateStream(_stream, CompressionMode.Decompress, true);
                    continue;
                }

                int payloadLength = blockSize - (int)(_stream.Position - _blockAddress) - BgzfBlock.FooterSize;
                ReadFully(_payload, 0, payloadLength + BgzfBlock.FooterSize);
                int size = (int)BitConverter.ToUInt32(_payload, payloadLength + 4);
                if (size > _block.Length)
                    _block = new byte[size];
                BgzfBlock.Inflate(_payload, payloadLength, _block, size);
                _blockLength = size;
                if (size > 0)
                    return true;
            }
        }

        private void SkipZeroTerminated()
        {
            int b;
            while ((b = _stream.ReadByte()) > 0)
            {
            }
        }

        private int ReadFully(byte[] buffer, int offset, int count)
        {
            int done = 0;
            while (done < count)
            {
                int n = _stream.Read(buffer, offset + done, count - done);
                if (n == 0)
                    break;
                done += n;
            }
            return done;
        }

        public void Dispose()
        {
            _plainMember?.Dispose();
            _stream.Dispose();
        }
    }

    /// <summary>
    /// Reads a BGZF file (bgzip, BAM) as lines or bytes.
    /// </summary>
    public class BgzipReader : GzipReader
    {
        public BgzipReader(string path) : base(path)
        {
        }
    }
}
