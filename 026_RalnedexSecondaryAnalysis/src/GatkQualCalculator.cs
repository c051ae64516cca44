using System;
using System.Linq;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Recomputes a variant's QUAL from its samples' genotype likelihoods (PL), as the Phred-scaled
    /// probability that no sample carries a non-reference allele, under a prior of 0.001
    /// heterozygosity (a genotype with k non-reference alleles has prior 0.001 / k).
    /// </summary>
    public class GatkQualCalculator
    {
        private const double Heterozygosity = 0.001;
        private readonly int _sampleCount;
        private readonly int _ploidy;

        public GatkQualCalculator(int sampleCount, int ploidy)
        {
            _sampleCount = sampleCount;
            _ploidy = ploidy;
        }

        /// <summary>
        /// Sets Quality from the PL of the first samples; a variant without PL keeps its QUAL.
        /// </summary>
        public void RecalculateQual(VcfVariant variant)
        {
            var logProbabilityNoVariant = 0.0;
            foreach (var genotype in variant.Genotypes.Take(_sampleCount))
            {
                string pl;
                if (!genotype.TryGetValue("PL", out pl) || pl == ".") return;
                var likelihoods = pl.Split(',').Select(p => Math.Pow(10, -int.Parse(p) / 10.0)).ToArray();
                double total = 0, reference = 0;
                for (var g = 0; g < likelihoods.Length; g++)
                {
                    var nonReference = NonReferenceAlleles(g);
                    var prior = nonReference == 0 ? 1 - Heterozygosity * HarmonicSum(_ploidy) : Heterozygosity / nonReference;
                    total += likelihoods[g] * prior;
                    if (nonReference == 0) reference += likelihoods[g] * prior;
                }
                logProbabilityNoVariant += Math.Log10(reference / total);
            }
            variant.Quality = Math.Max(0, -10 * logProbabilityNoVariant);
        }

        /// <summary>
        /// Non-reference alleles of the g-th genotype in VCF order: for a diploid, genotype j/k
        /// (j &lt;= k) is number k(k+1)/2 + j; for other ploidies, of one alternate allele, g itself.
        /// </summary>
        private int NonReferenceAlleles(int g)
        {
            if (_ploidy != 2) return g;
            var k = 0;
            while ((k + 1) * (k + 2) / 2 <= g) k++;
            var j = g - k * (k + 1) / 2;
            return (j > 0 ? 1 : 0) + (k > 0 ? 1 : 0);
        }

        private static double HarmonicSum(int n)
        {
            return Enumerable.Range(1, n).Sum(i => 1.0 / i);
        }
    }
}
