namespace SequencingFiles
{
    /// <summary>
    /// One sequencing read as FASTQ holds it. The name fields follow the Illumina read name
    /// "@Instrument:RunID:FlowcellID:Lane:Tile:X:Y ReadNum:IsFiltered:0:Index"; Qualities is the
    /// FASTQ text (Phred+33).
    /// </summary>
    public class BoltRead
    {
        public string UnparsedName;
        public string InstrumentName;
        public string RunID;
        public string FlowcellID;
        public string Lane;
        public string Tile;
        public string X;
        public string Y;
        public int ReadNum;
        public bool IsFiltered;
        public string Index;
        public string Bases;
        public string Qualities;
    }
}
