using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SequencingFiles
{
    /// <summary>
    /// Kinds of variant. For one allele against the reference (VcfVariant.GetVariantType, VarType1,
    /// VarType2): NORef (the reference itself or no allele), SNP, MNV, Insertion, Deletion and
    /// Complex (symbolic alleles such as &lt;DEL&gt;). For a whole record (VcfVariant.VarType):
    /// none (no allele called), NORef (reference call), SNV, MNV or Indel. Of the lower-case names,
    /// VcfVariant assigns only none.
    /// </summary>
    public enum VariantType
    {
        none,
        NORef,
        SNV,
        SNP,
        MNV,
        Insertion,
        Deletion,
        Indel,
        Complex,
        insertion,
        deletion,
        deletion_block
    }

    /// <summary>
    /// One VCF data line. ReferencePosition is 1-based as in the file. Genotypes holds one
    /// FORMAT-key-to-value map per parsed sample column.
    /// </summary>
    public class VcfVariant
    {
        private double _quality;
        private bool _hasQuality;

        public string ReferenceName;
        public int ReferencePosition;
        public string Identifier = ".";
        public string ReferenceAllele;
        public string[] VariantAlleles = { "." };
        public string Filters = ".";
        public Dictionary<string, string> InfoFields = new Dictionary<string, string>();
        public string[] InfoTagOrder = new string[0];
        public string[] GenotypeTagOrder = new string[0];
        public List<Dictionary<string, string>> Genotypes = new List<Dictionary<string, string>>();

        // Sample columns the reader did not parse, written back unchanged.
        internal List<string> UnparsedSamples = new List<string>();

        /// <summary>
        /// QUAL; 0 when the file has ".".
        /// </summary>
        public double Quality
        {
            get { return _quality; }
            set { _quality = value; }
        }

        /// <summary>
        /// Parses a tab-separated data line; only the first sample column unless allSamples.
        /// </summary>
        internal void Parse(string line, bool allSamples)
        {
            string[] bits = line.Split('\t');
            ReferenceName = bits[0];
            ReferencePosition = int.Parse(bits[1], CultureInfo.InvariantCulture);
            Identifier = bits[2];
            ReferenceAllele = bits[3];
            VariantAlleles = bits[4].Split(',');
            _hasQuality = bits[5] != ".";
            _quality = _hasQuality ? double.Parse(bits[5], CultureInfo.InvariantCulture) : 0;
            Filters = bits[6];

            InfoFields = new Dictionary<string, string>();
            var infoTags = new List<string>();
            if (bits[7] != ".")
            {
                foreach (string field in bits[7].Split(';'))
                {
                    int equals = field.IndexOf('=');
                    string key = equals < 0 ? field : field.Substring(0, equals);
                    InfoFields[key] = equals < 0 ? null : field.Substring(equals + 1);
                    infoTags.Add(key);
                }
            }
            InfoTagOrder = infoTags.ToArray();

            GenotypeTagOrder = bits.Length > 8 ? bits[8].Split(':') : new string[0];
            Genotypes = new List<Dictionary<string, string>>();
            UnparsedSamples = new List<string>();
            for (int column = 9; column < bits.Length; column++)
            {
                if (column > 9 && !allSamples)
                {
                    UnparsedSamples.Add(bits[column]);
                    continue;
                }
                string[] values = bits[column].Split(':');
                var genotype = new Dictionary<string, string>();
                for (int i = 0; i < values.Length && i < GenotypeTagOrder.Length; i++)
                    genotype[GenotypeTagOrder[i]] = values[i];
                Genotypes.Add(genotype);
            }
        }

        /// <summary>
        /// The record as a VCF data line (without a line end).
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(ReferenceName).Append('\t').Append(ReferencePosition).Append('\t')
                .Append(Identifier).Append('\t').Append(ReferenceAllele).Append('\t')
                .Append(string.Join(",", VariantAlleles)).Append('\t')
                .Append(_hasQuality ? _quality.ToString(CultureInfo.InvariantCulture) : ".").Append('\t')
                .Append(Filters).Append('\t');
            if (InfoTagOrder.Length == 0)
                sb.Append('.');
            for (int i = 0; i < InfoTagOrder.Length; i++)
            {
                string value;
                InfoFields.TryGetValue(InfoTagOrder[i], out value);
                sb.Append(i > 0 ? ";" : "").Append(InfoTagOrder[i]);
                if (value != null)
                    sb.Append('=').Append(value);
            }
            if (GenotypeTagOrder.Length > 0)
            {
                sb.Append('\t').Append(string.Join(":", GenotypeTagOrder));
                foreach (Dictionary<string, string> genotype in Genotypes)
                {
                    sb.Append('\t');
                    for (int i = 0; i < GenotypeTagOrder.Length; i++)
                    {
                        string value;
                        sb.Append(i > 0 ? ":" : "").Append(genotype.TryGetValue(GenotypeTagOrder[i], out value) ? value : ".");
                    }
                }
                foreach (string sample in UnparsedSamples)
                    sb.Append('\t').Append(sample);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds a filter; "PASS" and "." are replaced, a filter already present is not repeated.
        /// </summary>
        public void AddFilter(string filter)
        {
            if (string.IsNullOrEmpty(Filters) || Filters == "." || Filters == "PASS")
                Filters = filter;
            else if (!Filters.Split(';').Contains(filter))
                Filters += ";" + filter;
        }

        /// <summary>
        /// Sets an INFO field, appending new keys to InfoTagOrder; a null value makes a flag.
        /// </summary>
        public void AddInfoTag(string key, string value)
        {
            if (!InfoFields.ContainsKey(key))
                InfoTagOrder = InfoTagOrder.Concat(new[] { key }).ToArray();
            InfoFields[key] = value;
        }

        /// <summary>
        /// Type of one alternate allele against the reference allele (see VariantType).
        /// </summary>
        public static VariantType GetVariantType(string referenceAllele, string variantAllele)
        {
            if (variantAllele == "." || variantAllele == referenceAllele)
                return VariantType.NORef;
            if (variantAllele.StartsWith("<") || variantAllele.IndexOfAny(new[] { '[', ']', '*' }) >= 0)
                return VariantType.Complex;
            if (variantAllele.Length > referenceAllele.Length)
                return VariantType.Insertion;
            if (variantAllele.Length < referenceAllele.Length)
                return VariantType.Deletion;
            return variantAllele.Length == 1 ? VariantType.SNP : VariantType.MNV;
        }

        /// <summary>
        /// Allele text for a GT allele number: 0 is the reference, n is VariantAlleles[n-1].
        /// </summary>
        private string GetAllele(int allele)
        {
            return allele == 0 ? ReferenceAllele : VariantAlleles[allele - 1];
        }

        private VariantType GetAlleleType(int allele)
        {
            return allele <= 0 ? VariantType.NORef : GetVariantType(ReferenceAllele, GetAllele(allele));
        }

        /// <summary>
        /// Allele numbers of the first sample's GT ("." left out); null when there is no GT.
        /// </summary>
        private List<int> GetCalledAlleles()
        {
            string gt;
            if (Genotypes.Count == 0 || !Genotypes[0].TryGetValue("GT", out gt))
                return null;
            return gt.Split('/', '|').Where(a => a != ".").Select(int.Parse).ToList();
        }

        /// <summary>
        /// Type of the record from the alleles the first sample carries (every ALT allele when
        /// there is no genotype): none when GT calls nothing, NORef when it calls only the
        /// reference, SNV when all called alleles are SNPs, MNV when they are SNPs or MNVs, else
        /// Indel.
        /// </summary>
        public VariantType VarType
        {
            get
            {
                List<int> alleles = GetCalledAlleles() ?? Enumerable.Range(1, VariantAlleles.Length).ToList();
                if (alleles.Count == 0)
                    return VariantType.none;
                var types = alleles.Select(GetAlleleType).Where(t => t != VariantType.NORef).ToList();
                if (types.Count == 0)
                    return VariantType.NORef;
                if (types.All(t => t == VariantType.SNP))
                    return VariantType.SNV;
                if (types.All(t => t == VariantType.SNP || t == VariantType.MNV))
                    return VariantType.MNV;
                return VariantType.Indel;
            }
        }

        /// <summary>
        /// Type of the first allele of the first sample's GT; none when it has no called allele.
        /// </summary>
        public VariantType VarType1
        {
            get { return GetCalledType(0); }
        }

        /// <summary>
        /// Type of the second allele of the first sample's GT (the first one when haploid).
        /// </summary>
        public VariantType VarType2
        {
            get { return GetCalledType(1); }
        }

        private VariantType GetCalledType(int index)
        {
            List<int> alleles = GetCalledAlleles();
            if (alleles == null || alleles.Count == 0)
                return VariantType.none;
            return GetAlleleType(alleles[Math.Min(index, alleles.Count - 1)]);
        }

        public bool IsReferenceCall()
        {
            return VarType == VariantType.NORef;
        }

        public bool IsSNV(int allele0, int allele1)
        {
            return GetAlleleType(allele0) == VariantType.SNP || GetAlleleType(allele1) == VariantType.SNP;
        }

        public bool IsInsertion(int allele0, int allele1)
        {
            return GetAlleleType(allele0) == VariantType.Insertion || GetAlleleType(allele1) == VariantType.Insertion;
        }

        public bool IsDeletion(int allele0, int allele1)
        {
            return GetAlleleType(allele0) == VariantType.Deletion || GetAlleleType(allele1) == VariantType.Deletion;
        }

        /// <summary>
        /// The genotype as allele texts, e.g. "A/G" for 0/1 at a reference A with ALT G.
        /// </summary>
        public string GetCall(int allele0, int allele1)
        {
            return GetAllele(allele0) + "/" + GetAllele(allele1);
        }

        /// <summary>
        /// Difference in length between the reference and the given ALT allele (0-based index).
        /// </summary>
        public int LengthVariant(int alleleIndex)
        {
            return Math.Abs(ReferenceAllele.Length - VariantAlleles[alleleIndex].Length);
        }
    }
}
