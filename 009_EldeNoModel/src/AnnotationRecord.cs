using System.Collections.Generic;

namespace EldeNo.Model
{
    /// <summary>
    /// The annotation of one variant as name/value pairs: site-level (positional) and per-allele
    /// values, and one list of pairs per COSMIC, HGMD, ClinVar and regulatory entry.
    /// </summary>
    public class AnnotationRecord
    {
        /// <summary>
        /// The variant and the two pair lists start empty, so a parser can fill them in place.
        /// </summary>
        public AnnotationRecord()
        {
            Variant = new Variant();
            PositionalAnnotation = new List<KeyValuePair<string, string>>();
            AllelicAnnotation = new List<KeyValuePair<string, string>>();
        }

        public virtual Variant Variant { get; set; }

        public virtual List<KeyValuePair<string, string>> PositionalAnnotation { get; set; }

        public virtual List<KeyValuePair<string, string>> AllelicAnnotation { get; set; }

        public virtual List<List<KeyValuePair<string, string>>> CosmicAnnotation { get; set; }

        public virtual List<List<KeyValuePair<string, string>>> HgmdVariantAnnotation { get; set; }

        public virtual List<List<KeyValuePair<string, string>>> ClinVarAnnotation { get; set; }

        public virtual List<List<KeyValuePair<string, string>>> RegulatoryAnnotation { get; set; }
    }
}
