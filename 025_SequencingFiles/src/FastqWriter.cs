namespace SequencingFiles
{
    /// <summary>
    /// Writes FASTQ entries to a BGZF (gzip-readable) file.
    /// </summary>
    public class FastqWriter
    {
        private readonly BgzipWriter _writer;

        public FastqWriter(string path)
        {
            _writer = new BgzipWriter(path);
        }

        /// <summary>
        /// Writes "@name ReadNum:Y|N:0:Index", the bases, "+" and the qualities. The name is built
        /// from the name fields when InstrumentName is set, else UnparsedName is used.
        /// </summary>
        public void WriteFastqEntry(BoltRead read)
        {
            string name = read.InstrumentName == null
                ? read.UnparsedName
                : string.Join(":", read.InstrumentName, read.RunID, read.FlowcellID, read.Lane, read.Tile, read.X, read.Y);
            _writer.WriteLine(string.Format("@{0} {1}:{2}:0:{3}\n{4}\n+\n{5}", name, read.ReadNum,
                read.IsFiltered ? "Y" : "N", read.Index, read.Bases, read.Qualities));
        }

        public void Close()
        {
            _writer.Dispose();
        }
    }
}
