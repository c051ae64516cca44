/*
 * Holds the string fields of one CSQ consequence entry, one property per field. Clear sets every
 * property back to null, so a single instance can be refilled for the next entry without carrying
 * over values from the previous one.
 */
using EldeNo.Model;
using Ralnedex.Annotator;
using Ralnedex.Annotator.Model;
using SequencingFiles;

namespace Annotate
{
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
        /// Resets all 29 properties listed above to null. A property added to the class must also
        /// be added here, or a reused instance keeps its old value for that field.
        /// </summary>
        public void Clear()
        {
            Allele = null;
            Gene = null;
            Feature = null;
            FeatureType = null;
            Consequence = null;
            cDNAPosition = null;
            CDSPosition = null;
            ProteinPosition = null;
            AminoAcids = null;
            Codons = null;
            ExistingVariation = null;
            Exon = null;
            Intron = null;
            HGNC = null;
            MotifName = null;
            MotifPos = null;
            HighInfPos = null;
            MotifScoreChange = null;
            Distance = null;
            Canonical = null;
            Sift = null;
            PolyPhen = null;
            GMAF = null;
            ENSP = null;
            Domains = null;
            CCDS = null;
            HGVSc = null;
            HGVSp = null;
            CellType = null;
        }
    }
}
