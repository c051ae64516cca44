/*
 * Holds one record's consequence fields as plain strings, with a Clear method that sets all
 * twenty-nine properties back to null so a single instance can be reused.
 */
namespace EldeNo
{
    /// <summary>
    /// Every field, including positions, scores and Distance, is kept as an unparsed string, and an
    /// unset field is null; nothing here validates or converts values.
    /// </summary>
    public class CSQ
    {    
        public string Allele { get; set; }
        public string Gene { get; set; }
        public string Feature { get; set; }
        public string FeatureType { get; set; }
        public string Consequence { get; set; }
        public string cDNAPosition { get; set; }
        public string CDSPosition { get; set; }
        public string ProteinPosition { get; set; }
        public string AminoAcids { get; set; }
        public string Codons { get; set; }
        public string ExistingVariation { get; set; }
        public string Exon { get; set; }
        public string Intron { get; set; }
        public string HGNC { get; set; }
        public string MotifName { get; set; }
        public string MotifPos { get; set; }
        public string HighInfPos { get; set; }
        public string MotifScoreChange { get; set; }
        public string Distance { get; set; }
        public string Canonical { get; set; }
        public string Sift { get; set; }
        public string PolyPhen { get; set; }
        public string GMAF { get; set; }
        public string ENSP { get; set; }
        public string Domains { get; set; }
        public string CCDS { get; set; }
        public string HGVSc { get; set; }
        public string HGVSp { get; set; }
        public string CellType { get; set; }

        /// <summary>
        /// Sets each property to null rather than to an empty string, so readers after a Clear see
        /// null. A property added to the class needs its own line here, or its old value survives a
        /// Clear.
        /// </summary>
        public void Clear()
        {
            this.Allele = null;
            this.Gene = null;
            this.Feature = null;
            this.FeatureType = null;
            this.Consequence = null;
            this.cDNAPosition = null;
            this.CDSPosition = null;
            this.ProteinPosition = null;
            this.AminoAcids = null;
            this.Codons = null;
            this.ExistingVariation = null;
            this.Exon = null;
            this.Intron = null;
            this.HGNC = null;
            this.MotifName = null;
            this.MotifPos = null;
            this.HighInfPos = null;
            this.MotifScoreChange = null;
            this.Distance = null;
            this.Canonical = null;
            this.Sift = null;
            this.PolyPhen = null;
            this.GMAF = null;
            this.ENSP = null;
            this.Domains = null;
            this.CCDS = null;
            this.HGVSc = null;
            this.HGVSp = null;
            this.CellType = null;
        }
    }
}
