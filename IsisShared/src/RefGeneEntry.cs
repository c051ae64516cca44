namespace Isis.Shared
{
    /// <summary>
    /// One transcript of a UCSC refGene table. Starts are 1-based; ends, as in the table, are the
    /// last base. ExonFrame is -1 for an exon with no coding bases.
    /// </summary>
    public class RefGeneEntry
    {
        public int Bin;
        public string TranscriptID;
        public string Chromosome;
        public char Strand;
        public int TranscriptionStart;
        public int TranscriptionEnd;
        public int CodingStart;
        public int CodingEnd;
        public int NumberOfExons;
        public int[] ExonStart;
        public int[] ExonEnd;
        public int Score;
        public string GeneID;
        public string CodingStartStat;
        public string CodingEndStat;
        public int[] ExonFrame;
    }

    /// <summary>
    /// The dbSNP record an annotation came from.
    /// </summary>
    public class dbSNPEntry
    {
    }
}
