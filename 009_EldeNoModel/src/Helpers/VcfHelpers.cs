using System;
using System.Collections.Generic;
using System.IO;

namespace EldeNo.Model.Helpers
{
    public static class VcfHelpers
    {
        /// <summary>
        /// One variant per record of a VCF (CHROM, POS, REF and the ALT column as it stands), Ids
        /// counting from 0 in file order. The vendor is IonTorrent when a header line names a
        /// Torrent caller, else Ralnedex.
        /// </summary>
        public static List<Variant> Parse(Stream stream, out string vendor)
        {
            var variants = new List<Variant>();
            var source = VcfSourceType.Ralnedex;
            var reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith("#"))
                {
                    if (line.IndexOf("Torrent", StringComparison.OrdinalIgnoreCase) >= 0)
                        source = VcfSourceType.IonTorrent;
                    continue;
                }
                var columns = line.Split('\t');
                if (columns.Length < 5)
                    continue;
                variants.Add(new Variant
                {
                    Id = variants.Count,
                    Chromosome = columns[0],
                    Position = long.Parse(columns[1]),
                    ReferenceAllele = columns[3],
                    VariantAlleles = columns[4]
                });
            }
            vendor = source.ToString();
            return variants;
        }
    }
}
