/*
 * Open writes the header (magic, SAM text with its length, then each reference's NUL-terminated
 * name and length) through a BgzipWriter. Each WriteAlignment then builds one record in a reused
 * MemoryStream, patches its leading size and passes it on. Open must come before any
 * WriteAlignment, because only Open creates the writer. BamReader decodes with the same CigarOps
 * and BaseCodes tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SequencingFiles
{
    /// <summary>
    /// Writes BAM: the SAM header text and reference list, then one record per WriteAlignment, in
    /// BGZF blocks.
    /// </summary>
    public class BamWriter : IDisposable
    {
        /// <summary>
        /// A letter's index here is the 4-bit operation code stored in the low bits of each CIGAR
        /// word.
        /// </summary>
        internal const string CigarOps = "MIDNSHP=X";
        /// <summary>
        /// A base's index here is its 4-bit code, and two codes share each sequence byte.
        /// </summary>
        internal const string BaseCodes = "=ACMGRSVTWYHKDBN";

        private BgzipWriter _writer;
        private readonly MemoryStream _record = new MemoryStream();
        private readonly BinaryWriter _recordWriter;

        public BamWriter()
        {
            _recordWriter = new BinaryWriter(_record);
        }

        public void Open(string path, string samHeader, List<GenomeMetadata.SequenceMetadata> references)
        {
            _writer = new BgzipWriter(path);
            var header = new MemoryStream();
            using (var writer = new BinaryWriter(header))
            {
                byte[] text = Encoding.ASCII.GetBytes(samHeader ?? string.Empty);
                writer.Write(Encoding.ASCII.GetBytes("BAM\u0001"));
                writer.Write(text.Length);
                writer.Write(text);
                writer.Write(references.Count);
                foreach (GenomeMetadata.SequenceMetadata reference in references)
                {
                    byte[] name = Encoding.ASCII.GetBytes(reference.Name);
                    // The stored length counts the NUL written after the name, which BamReader
                    // drops by reading nameLength - 1 bytes.
                    writer.Write(name.Length + 1);
                    writer.Write(name);
                    writer.Write((byte)0);
                    writer.Write((int)reference.Length);
                }
            }
            byte[] bytes = header.ToArray();
            _writer.Write(bytes, 0, bytes.Length);
        }

        public void WriteAlignment(ref BamAlignment alignment)
        {
            byte[] name = Encoding.ASCII.GetBytes(alignment.Name ?? "*");
            string bases = alignment.Bases ?? string.Empty;
            CigarAlignment cigar = alignment.CigarData;

            // Clearing the reused stream drops the previous record, so the buffer is not
            // reallocated for each alignment.
            _record.SetLength(0);
            _recordWriter.Write(0); // block size, filled in below
            _recordWriter.Write(alignment.RefID);
            _recordWriter.Write(alignment.Position);
            _recordWriter.Write((byte)(name.Length + 1));
            _recordWriter.Write((byte)alignment.MapQuality);
            // The bin is computed over [Position, end position), the same span the index bins use.
            _recordWriter.Write((ushort)GetBin(alignment.Position, alignment.GetEndPosition()));
            _recordWriter.Write((ushort)cigar.Count);
            _recordWriter.Write((ushort)alignment.AlignmentFlag);
            _recordWriter.Write(bases.Length);
            _recordWriter.Write(alignment.MateRefID);
            _recordWriter.Write(alignment.MatePosition);
            _recordWriter.Write(alignment.FragmentLength);
            _recordWriter.Write(name);
            _recordWriter.Write((byte)0);
            // Length goes above the 4-bit code, so 5M becomes 5 << 4 | 0 = 80.
            foreach (CigarOp op in cigar)
                _recordWriter.Write(op.Length << 4 | (uint)CigarOps.IndexOf(op.Type));
            for (int i = 0; i < bases.Length; i += 2)
            {
                int high = BaseCode(bases[i]);
                // For an odd length the last byte's low nibble is 0: "ACG" packs to 0x12, 0x40.
                int low = i + 1 < bases.Length ? BaseCode(bases[i + 1]) : 0;
                _recordWriter.Write((byte)(high << 4 | low));
            }
            byte[] qualities = alignment.Qualities;
            for (int i = 0; i < bases.Length; i++)
                _recordWriter.Write(qualities != null && qualities.Length == bases.Length ? qualities[i] : (byte)0xFF);
            if (alignment.TagData != null)
                _recordWriter.Write(alignment.TagData);
            _recordWriter.Flush();

            // GetBuffer can be longer than the data, so the length comes from the stream.
            byte[] record = _record.GetBuffer();
            int length = (int)_record.Length;
            // The block size leaves out its own 4 bytes.
            BitConverter.GetBytes(length - 4).CopyTo(record, 0);
            _writer.Write(record, 0, length);
        }

        private static int BaseCode(char b)
        {
            int code = BaseCodes.IndexOf(char.ToUpperInvariant(b));
            // Lowercase bases are uppercased first, and any letter not in the table becomes 15,
            // the code for N.
            return code < 0 ? 15 : code;
        }

        /// <summary>
        /// The smallest bin of the BAM binning scheme that holds [begin, end), as the SAM
        /// specification computes it.
        /// </summary>
        internal static int GetBin(int begin, int end)
        {
            // end is exclusive, so it steps back to the last covered base: begin 100, end 200
            // gives 199, both >> 14 are 0, and the bin is 4681.
            --end;
            if (begin >> 14 == end >> 14) return ((1 << 15) - 1) / 7 + (begin >> 14);
            if (begin >> 17 == end >> 17) return ((1 << 12) - 1) / 7 + (begin >> 17);
            if (begin >> 20 == end >> 20) return ((1 << 9) - 1) / 7 + (begin >> 20);
            if (begin >> 23 == end >> 23) return ((1 << 6) - 1) / 7 + (begin >> 23);
            if (begin >> 26 == end >> 26) return ((1 << 3) - 1) / 7 + (begin >> 26);
            return 0;
        }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose do nothing.
            _writer?.Dispose();
            _writer = null;
        }
    }
}
