using System;
using System.IO;

namespace SequencingFiles
{
    /// <summary>
    /// Reads four-line FASTQ entries from a plain or gzip-compressed file.
    /// </summary>
    public class FastqReader
    {
        private readonly string _path;
        private readonly GzipReader _reader;

        /// <summary>
        /// When set, the colon-separated fields before the space (instrument, run, flowcell, lane,
        /// tile, X, Y) are not split out; the name and the part after the space are still read.
        /// </summary>
        public bool SkipReadNameParsing;

        public FastqReader(string path)
        {
            _path = path;
            _reader = new GzipReader(path);
        }

        /// <summary>
        /// Fills read with the next entry; false at the end of the file.
        /// </summary>
        public bool GetNextFastqEntry(ref BoltRead read)
        {
            string header = _reader.ReadLine();
            while (header != null && header.Length == 0)
                header = _reader.ReadLine();
            if (header == null)
                return false;
            string bases = _reader.ReadLine();
            string separator = _reader.ReadLine();
            string qualities = _reader.ReadLine();
            if (header[0] != '@' || qualities == null || separator.Length == 0 || separator[0] != '+')
                throw new InvalidDataException(String.Format("Malformed FASTQ entry '{0}' in {1}", header, _path));

            if (read == null)
                read = new BoltRead();
            int space = header.IndexOf(' ');
            read.UnparsedName = space < 0 ? header.Substring(1) : header.Substring(1, space - 1);
            read.Bases = bases;
            read.Qualities = qualities;

            string[] fields = SkipReadNameParsing ? null : read.UnparsedName.Split(':');
            bool hasFields = fields != null && fields.Length == 7;
            read.InstrumentName = hasFields ? fields[0] : null;
            read.RunID = hasFields ? fields[1] : null;
            read.FlowcellID = hasFields ? fields[2] : null;
            read.Lane = hasFields ? fields[3] : null;
            read.Tile = hasFields ? fields[4] : null;
            read.X = hasFields ? fields[5] : null;
            read.Y = hasFields ? fields[6] : null;

            string[] comment = space < 0 ? new string[0] : header.Substring(space + 1).Split(':');
            int readNum;
            read.ReadNum = comment.Length > 0 && int.TryParse(comment[0], out readNum) ? readNum : 0;
            read.IsFiltered = comment.Length > 1 && comment[1] == "Y";
            read.Index = comment.Length > 3 ? comment[3] : null;
            return true;
        }

        public void Close()
        {
            _reader.Dispose();
        }
    }
}
