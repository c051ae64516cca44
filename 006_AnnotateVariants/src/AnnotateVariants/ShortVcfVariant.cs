/*
 * Keeps a compact copy of a VCF variant's chromosome, position, reference allele and alternate
 * alleles, and rebuilds a VcfVariant from them.
 */
using SequencingFiles;

namespace AnnotateVariants
{
    public class ShortVcfVariant
    {
        public string[] VariantBases;
        public string ReferenceBases;
        public string Chr;
        public int PositionInChr;

        public ShortVcfVariant(VcfVariant vcfVariant)
        {
            Chr = vcfVariant.ReferenceName;
            // The array is shared, not copied, so changes to it show in both objects.
            VariantBases = vcfVariant.VariantAlleles;
            ReferenceBases = vcfVariant.ReferenceAllele;
            PositionInChr = vcfVariant.ReferencePosition;
        }

        public VcfVariant ToVcfVariant()
        {
            // Sets only these four fields, so nothing else the source variant carried is restored.
            VcfVariant vcfVariant = new VcfVariant
            {
                ReferenceName = Chr,
                VariantAlleles = VariantBases,
                ReferenceAllele = ReferenceBases,
                ReferencePosition = PositionInChr
            };
            return vcfVariant;
        }
    }
}
