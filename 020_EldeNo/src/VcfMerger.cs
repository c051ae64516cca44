using System.Collections.Generic;
using System.IO;

namespace EldeNo
{
    /// <summary>
    /// Merges the annotated VCFs of the two passes (known and novel variants), each in the input's
    /// order, back into that order.
    /// </summary>
    public static class VcfMerger
    {
        /// <summary>
        /// Writes the header lines of the first file, then the records of both by chromosome
        /// (numbered in input order by chromosomeNumbers), position and alleles, as VariantCompare
        /// orders them.
        /// </summary>
        public static void MergeVCFFiles(string vcfPathA, string vcfPathB, string outputPath, Dictionary<string, int> chromosomeNumbers)
        {
            using (var readerA = new StreamReader(vcfPathA))
            using (var readerB = new StreamReader(vcfPathB))
            using (var writer = new StreamWriter(outputPath))
            {
                writer.NewLine = "\n";
                string lineA = SkipHeader(readerA, writer);
                string lineB = SkipHeader(readerB, null);
                while (lineA != null || lineB != null)
                {
                    if (lineB == null || lineA != null && Precedes(lineA, lineB, chromosomeNumbers))
                    {
                        writer.WriteLine(lineA);
                        lineA = readerA.ReadLine();
                    }
                    else
                    {
                        writer.WriteLine(lineB);
                        lineB = readerB.ReadLine();
                    }
                }
            }
        }

        /// <summary>
        /// True when variant A goes before variant B: by chromosome number, then position, then
        /// reference and variant alleles (ordinal); equal variants keep A first.
        /// </summary>
        public static bool VariantCompare(int chromosomeA, int chromosomeB, long positionA, long positionB, string referenceA, string referenceB, string allelesA, string allelesB)
        {
            if (chromosomeA != chromosomeB)
                return chromosomeA < chromosomeB;
            if (positionA != positionB)
                return positionA < positionB;
            int reference = string.CompareOrdinal(referenceA, referenceB);
            if (reference != 0)
                return reference < 0;
            return string.CompareOrdinal(allelesA, allelesB) <= 0;
        }

        /// <summary>
        /// Reads past the header lines, copying them to the writer when there is one, and returns
        /// the first record (null when there is none).
        /// </summary>
        private static string SkipHeader(StreamReader reader, StreamWriter writer)
        {
            string line;
            while ((line = reader.ReadLine()) != null && line.StartsWith("#"))
            {
                if (writer != null)
                    writer.WriteLine(line);
            }
            return line;
        }

        private static bool Precedes(string lineA, string lineB, Dictionary<string, int> chromosomeNumbers)
        {
            var a = VcfParser.GetVariant(lineA).variant;
            var b = VcfParser.GetVariant(lineB).variant;
            int chromosomeA, chromosomeB;
            if (!chromosomeNumbers.TryGetValue(a.Chromosome, out chromosomeA))
                chromosomeA = -1;
            if (!chromosomeNumbers.TryGetValue(b.Chromosome, out chromosomeB))
                chromosomeB = -1;
            return VariantCompare(chromosomeA, chromosomeB, a.Position, b.Position, a.ReferenceAllele, b.ReferenceAllele, a.VariantAlleles, b.VariantAlleles);
        }
    }
}
