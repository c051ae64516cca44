using System.Collections.Generic;
using System.IO;
using System.Text;
using SequencingFiles;

namespace Isis.Shared
{
    /// <summary>
    /// The sequence each sample of a manifest carries along the manifest's pseudogenome: the
    /// reference, with the sample's called SNVs substituted and the bases of its called deletions
    /// marked '-'. Variants are placed through the manifest's position mapping; those outside the
    /// amplicons are ignored.
    /// </summary>
    public class ConsensusSequence
    {
        private readonly string _reference;
        private readonly char[][] _sampleBases;

        public ConsensusSequence(string referenceSequence, int sampleCount)
        {
            _reference = referenceSequence;
            _sampleBases = new char[sampleCount][];
            for (int i = 0; i < sampleCount; i++) _sampleBases[i] = referenceSequence.ToCharArray();
        }

        /// <param name="sampleNumber">1-based, among the samples of this consensus</param>
        public void AddSampleData(AmpliconManifest manifest, List<VcfVariant> variants, int sampleNumber)
        {
            char[] bases = _sampleBases[sampleNumber - 1];
            foreach (VcfVariant variant in variants)
            {
                if (variant.Filters != "PASS" && variant.Filters != ".") continue;
                int allele = GetCalledAllele(variant);
                if (allele <= 0 || allele > variant.VariantAlleles.Length) continue;
                string alt = variant.VariantAlleles[allele - 1];
                string reference = variant.ReferenceAllele;

                if (reference.Length == 1 && alt.Length == 1)
                {
                    SetBase(manifest, bases, variant.ReferenceName, variant.ReferencePosition, alt[0]);
                }
                else if (alt.Length < reference.Length && reference.StartsWith(alt))
                {
                    for (int i = alt.Length; i < reference.Length; i++)
                        SetBase(manifest, bases, variant.ReferenceName, variant.ReferencePosition + i, '-');
                }
            }
        }

        /// <summary>
        /// The first non-reference allele of the first sample's genotype; 0 for a reference call
        /// or no genotype.
        /// </summary>
        private static int GetCalledAllele(VcfVariant variant)
        {
            if (variant.Genotypes.Count == 0 || !variant.Genotypes[0].ContainsKey("GT")) return 0;
            foreach (string allele in variant.Genotypes[0]["GT"].Split('/', '|'))
            {
                int index;
                if (int.TryParse(allele, out index) && index > 0) return index;
            }
            return 0;
        }

        private void SetBase(AmpliconManifest manifest, char[] bases, string chromosome, int position, char value)
        {
            int offset;
            if (manifest.PositionMapping == null ||
                !manifest.PositionMapping.TryGetValue(string.Format("{0}:{1}", chromosome, position), out offset)) return;
            if (offset >= 0 && offset < bases.Length) bases[offset] = value;
        }

        /// <summary>
        /// Tab-separated: pseudogenome position (1-based), reference base, and one column per
        /// sample; only positions where some sample differs from the reference are listed.
        /// </summary>
        public void SaveDataAccessFile(string outputPath)
        {
            using (var writer = new StreamWriter(outputPath))
            {
                var line = new StringBuilder("Position\tReference");
                for (int i = 0; i < _sampleBases.Length; i++) line.AppendFormat("\tSample{0}", i + 1);
                writer.WriteLine(line);
                for (int position = 0; position < _reference.Length; position++)
                {
                    bool differs = false;
                    foreach (char[] bases in _sampleBases) differs |= bases[position] != _reference[position];
                    if (!differs) continue;
                    line.Clear();
                    line.AppendFormat("{0}\t{1}", position + 1, _reference[position]);
                    foreach (char[] bases in _sampleBases) line.Append('\t').Append(bases[position]);
                    writer.WriteLine(line);
                }
            }
        }
    }
}
