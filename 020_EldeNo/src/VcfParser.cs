using EldeNo.ServiceClient;
using System;
using System.Collections.Generic;
using Variant = EldeNo.Model.Variant;

namespace EldeNo
{
    /// <summary>
    /// bits keeps every column as split. filter stays null when the line has no FILTER column.
    /// </summary>
    public class VcfRecord
    {
        public string[] bits;
        public Variant variant;
        public HashSet<string> filter;
    }
    public static class VcfParser
    {
        /// <summary>
        /// Parses one tab-separated VCF data line and returns null below five columns, e.g. for a
        /// blank line. A non-numeric POS makes Convert.ToInt64 throw FormatException.
        /// </summary>
        public static VcfRecord GetVariant(string line)
        {
            VcfRecord vcf = new VcfRecord();
            string[] bits = line.Split('\t');
            if (bits.Length < 5)
            {
                // we at end of the file, error
                return null;
            }
            vcf.bits = bits;
            // here we'll just use the first alternate allele and ignore the rest
            string allele1 = bits[4];
            // just use the first alternate allele for now 
            int commaIndex1 = allele1.IndexOf(",");
            // Keeps only the first ALT allele: "A,T" becomes "A".
            if (commaIndex1 != -1)
            {
                allele1 = allele1.Substring(0, commaIndex1);
            }
            vcf.variant = new Variant()
            {
                Chromosome = bits[0],
                Position = Convert.ToInt64(bits[1]),
                ReferenceAllele = bits[3],
                VariantAlleles = allele1
            };
            // The FILTER column is lowercased and split on ';': "PASS;q10" gives {"pass","q10"}.
            // Split never returns null or an empty array, so the set is always built when the
            // column exists.
            if (bits.Length > 6)
            {
                // lower case everything at parse time
                string[] FilterList = bits[6].Split(';');
                if (FilterList != null && FilterList.Length > 0)
                {
                    vcf.filter = new HashSet<string>();
                    for (int i = 0; i < FilterList.Length; i++)
                    {
                        vcf.filter.Add(FilterList[i].ToLower());
                    }
                }
            }
            return vcf;
        }
    }
}
