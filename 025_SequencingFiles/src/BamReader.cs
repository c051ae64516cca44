using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SequencingFiles
{
    /// <summary>
    /// Reads BAM records in file order. Jump and JumpToUnaligned move within a coordinate-sorted
    /// file, using its .bai index when there is one and reading from the first record otherwise.
    /// </summary>
    public class BamReader : IDisposable
    {
        private readonly string _path;
        private readonly BgzipReader _reader;
        private readonly Dictionary<string, int> _referenceIndexes = new Dictionary<string, int>();
        private readonly long _firstRecordOffset;
        private byte[] _record = new byte[1024];
        private int _recordLength;
        private readonly byte[] _lengthBytes = new byte[4];
        private List<BaiReference> _index;

        /// <summary>
        /// One reference's part of a .bai file: the chunks of every bin and the linear index.
        /// </summary>
        private class BaiReference
        {
            public readonly List<KeyValuePair<long, long>> Chunks = new List<KeyValuePair<long, long>>();
            public long[] LinearIndex;
        }

        public BamReader(string path)
        {
            _path = path;
            _reader = new BgzipReader(path);
            ReadExactly(4);
            if (Encoding.ASCII.GetString(_record, 0, 4) != "BAM\u0001")
                throw new InvalidDataException(String.Format("{0} is not a BAM file", path));
            ReadExactly(ReadInt32());
            int referenceCount = ReadInt32();
            for (int i = 0; i < referenceCount; i++)
            {
                int nameLength = ReadInt32();
                ReadExactly(nameLength);
                _referenceIndexes[Encoding.ASCII.GetString(_record, 0, nameLength - 1)] = i;
                ReadInt32();
            }
            _firstRecordOffset = _reader.Tell();
        }

        /// <summary>
        /// Index of the named reference in the header, or -1.
        /// </summary>
        public int GetReferenceIndex(string referenceName)
        {
            int index;
            return _referenceIndexes.TryGetValue(referenceName, out index) ? index : -1;
        }

        /// <summary>
        /// Fills the next record into alignment; false at the end of the file. With
        /// skipAdditionalFields the bases, qualities and tags are left out (set to null).
        /// </summary>
        public bool GetNextAlignment(ref BamAlignment alignment, bool skipAdditionalFields = false)
        {
            int n = _reader.Read(_lengthBytes, 0, 4);
            if (n == 0)
                return false;
            if (n < 4)
                throw new InvalidDataException(String.Format("{0} ends inside a record", _path));
            int length = BitConverter.ToInt32(_lengthBytes, 0);
            ReadExactly(length);
            if (alignment == null)
                alignment = new BamAlignment();
            Decode(alignment, skipAdditionalFields);
            return true;
        }

        private void Decode(BamAlignment alignment, bool skipAdditionalFields)
        {
            byte[] r = _record;
            alignment.RefID = BitConverter.ToInt32(r, 0);
            alignment.Position = BitConverter.ToInt32(r, 4);
            int nameLength = r[8];
            alignment.MapQuality = r[9];
            int cigarCount = BitConverter.ToUInt16(r, 12);
            alignment.AlignmentFlag = BitConverter.ToUInt16(r, 14);
            int sequenceLength = BitConverter.ToInt32(r, 16);
            alignment.MateRefID = BitConverter.ToInt32(r, 20);
            alignment.MatePosition = BitConverter.ToInt32(r, 24);
            alignment.FragmentLength = BitConverter.ToInt32(r, 28);
            alignment.Name = Encoding.ASCII.GetString(r, 32, nameLength - 1);

            int offset = 32 + nameLength;
            alignment.CigarData = new CigarAlignment();
            for (int i = 0; i < cigarCount; i++, offset += 4)
            {
                uint op = BitConverter.ToUInt32(r, offset);
                alignment.CigarData.Add(new CigarOp(BamWriter.CigarOps[(int)(op & 0xF)], op >> 4));
            }

            if (skipAdditionalFields)
            {
                alignment.Bases = null;
                alignment.Qualities = null;
                alignment.TagData = null;
                return;
            }
            var bases = new char[sequenceLength];
            for (int i = 0; i < sequenceLength; i++)
            {
                byte pair = r[offset + i / 2];
                bases[i] = BamWriter.BaseCodes[i % 2 == 0 ? pair >> 4 : pair & 0xF];
            }
            alignment.Bases = new string(bases);
            offset += (sequenceLength + 1) / 2;
            alignment.Qualities = new byte[sequenceLength];
            Buffer.BlockCopy(r, offset, alignment.Qualities, 0, sequenceLength);
            offset += sequenceLength;
            alignment.TagData = new byte[_recordLength - offset];
            Buffer.BlockCopy(r, offset, alignment.TagData, 0, alignment.TagData.Length);
        }

        /// <summary>
        /// Moves to the first record on the reference that ends after position (0-based). Returns
        /// false, leaving the reader at the end, when the reference has no such record.
        /// </summary>
        public bool Jump(int refID, int position)
        {
            long start = _firstRecordOffset;
            if (LoadIndex())
            {
                start = -1;
                if (refID >= 0 && refID < _index.Count)
                {
                    BaiReference reference = _index[refID];
                    long[] linear = reference.LinearIndex;
                    long minimum = linear.Length == 0 ? 0 : linear[Math.Min(position >> 14, linear.Length - 1)];
                    foreach (KeyValuePair<long, long> chunk in reference.Chunks)
                    {
                        if (chunk.Value > minimum && (start < 0 || Math.Max(chunk.Key, minimum) < start))
                            start = Math.Max(chunk.Key, minimum);
                    }
                }
            }
            if (start < 0)
            {
                _reader.SeekToEnd();
                return false;
            }
            return ScanFrom(start, a => a.RefID == refID && a.GetEndPosition() > position, a => a.RefID > refID || a.RefID < 0);
        }

        /// <summary>
        /// Moves to the first record without a reference (the unplaced reads at the end of a sorted
        /// file). Returns false, leaving the reader at the end, when there is none.
        /// </summary>
        public bool JumpToUnaligned()
        {
            long start = _firstRecordOffset;
            if (LoadIndex())
            {
                foreach (BaiReference reference in _index)
                {
                    foreach (KeyValuePair<long, long> chunk in reference.Chunks)
                        start = Math.Max(start, chunk.Key);
                }
            }
            return ScanFrom(start, a => a.RefID < 0, a => false);
        }

        /// <summary>
        /// Reads from the virtual offset until a record is found (the reader is left on it) or
        /// stop holds or the file ends (the reader is left at the end).
        /// </summary>
        private bool ScanFrom(long virtualOffset, Func<BamAlignment, bool> found, Func<BamAlignment, bool> stop)
        {
            _reader.Seek(virtualOffset);
            var alignment = new BamAlignment();
            while (true)
            {
                long recordOffset = _reader.Tell();
                if (!GetNextAlignment(ref alignment, true))
                    return false;
                if (found(alignment))
                {
                    _reader.Seek(recordOffset);
                    return true;
                }
                if (stop(alignment))
                {
                    _reader.SeekToEnd();
                    return false;
                }
            }
        }

        /// <summary>
        /// Loads "x.bam.bai" or "x.bai" once; false when neither exists.
        /// </summary>
        private bool LoadIndex()
        {
            if (_index != null)
                return true;
            string indexPath = _path + ".bai";
            if (!File.Exists(indexPath))
                indexPath = Path.ChangeExtension(_path, ".bai");
            if (!File.Exists(indexPath))
                return false;

            var index = new List<BaiReference>();
            using (var reader = new BinaryReader(File.OpenRead(indexPath)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BAI\u0001")
                    throw new InvalidDataException(String.Format("{0} is not a BAM index", indexPath));
                int referenceCount = reader.ReadInt32();
                for (int i = 0; i < referenceCount; i++)
                {
                    var reference = new BaiReference();
                    int binCount = reader.ReadInt32();
                    for (int b = 0; b < binCount; b++)
                    {
                        uint bin = reader.ReadUInt32();
                        int chunkCount = reader.ReadInt32();
                        for (int c = 0; c < chunkCount; c++)
                        {
                            long begin = reader.ReadInt64();
                            long end = reader.ReadInt64();
                            // Bin 37450 holds read counts, not chunks.
                            if (bin != 37450)
                                reference.Chunks.Add(new KeyValuePair<long, long>(begin, end));
                        }
                    }
                    reference.LinearIndex = new long[reader.ReadInt32()];
                    for (int l = 0; l < reference.LinearIndex.Length; l++)
                        reference.LinearIndex[l] = reader.ReadInt64();
                    index.Add(reference);
                }
            }
            _index = index;
            return true;
        }

        private int ReadInt32()
        {
            ReadExactly(4);
            return BitConverter.ToInt32(_record, 0);
        }

        private void ReadExactly(int count)
        {
            if (count > _record.Length)
                _record = new byte[Math.Max(count, _record.Length * 2)];
            if (_reader.Read(_record, 0, count) < count)
                throw new InvalidDataException(String.Format("{0} ends inside a record", _path));
            _recordLength = count;
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
