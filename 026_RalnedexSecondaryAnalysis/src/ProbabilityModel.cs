using System;
using System.Linq;

namespace Ralnedex.SecondaryAnalysis.ProbabilityModel
{
    /// <summary>
    /// Discrete distributions over genotypes, held as arrays of probabilities.
    /// </summary>
    public static class DistributionExtensions
    {
        /// <summary>
        /// Turns natural-log likelihoods into probabilities that sum to one, in place, and returns
        /// the index of the most likely entry (the first of equals).
        /// </summary>
        public static int NormalizeLnDistro(this double[] distro)
        {
            var maxIndex = 0;
            for (var i = 1; i < distro.Length; i++)
                if (distro[i] > distro[maxIndex]) maxIndex = i;
            var max = distro[maxIndex];
            for (var i = 0; i < distro.Length; i++)
                distro[i] = Math.Exp(distro[i] - max);
            var sum = distro.Sum();
            for (var i = 0; i < distro.Length; i++)
                distro[i] /= sum;
            return maxIndex;
        }

        /// <summary>
        /// The probability of every entry but the one given: the chance that it is wrong.
        /// </summary>
        public static double GetComplement(this double[] distro, int index)
        {
            return distro.Where((p, i) => i != index).Sum();
        }

        /// <summary>
        /// Phred quality of an error probability, -10 log10(p), rounded.
        /// </summary>
        public static int ErrorProbToQphred(this double errorProbability)
        {
            return (int)Math.Round(-10.0 * Math.Log10(Math.Max(errorProbability, double.Epsilon)));
        }
    }
}
