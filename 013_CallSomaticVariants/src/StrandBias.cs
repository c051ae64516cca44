using System;

namespace CallSomaticVariants
{
    /// <summary>
    /// Whether a variant's support sits on one read direction only. Each strand's variant calls
    /// are weighed, in the Poisson model of base-call errors, between "noise alone" and "the
    /// variant at its expected frequency"; the bias score is the larger noise share of the two
    /// strands (0 when the variant shows as expected on both, near 1 when a covered strand misses
    /// it).
    /// </summary>
    public static class StrandBias
    {
        public class Results
        {
            public double ForwardFrequency;
            public double ReverseFrequency;
            public double BiasScore;
            public bool BiasAcceptable = true;
            public bool CovPresentOnBothStrands;
            public bool VarPresentOnBothStrands;
        }

        public static Results CalculateStrandBiasResults(int forwardSupport, int forwardCoverage, int reverseSupport, int reverseCoverage,
            int noiseQ, float acceptanceCriteria, ApplicationOptions.StrandBiasModelEnum model)
        {
            var results = new Results
            {
                ForwardFrequency = forwardCoverage > 0 ? (double)forwardSupport / forwardCoverage : 0,
                ReverseFrequency = reverseCoverage > 0 ? (double)reverseSupport / reverseCoverage : 0,
                CovPresentOnBothStrands = forwardCoverage > 0 && reverseCoverage > 0,
                VarPresentOnBothStrands = forwardSupport > 0 && reverseSupport > 0
            };
            int coverage = forwardCoverage + reverseCoverage;
            if (forwardSupport + reverseSupport == 0 || coverage == 0)
                return results;

            double overall = (double)(forwardSupport + reverseSupport) / coverage;
            bool extended = model == ApplicationOptions.StrandBiasModelEnum.Extended && results.CovPresentOnBothStrands;
            double error = Stats.QtoP(noiseQ);
            results.BiasScore = Math.Max(
                NoiseShare(forwardSupport, forwardCoverage, extended ? results.ReverseFrequency : overall, error),
                NoiseShare(reverseSupport, reverseCoverage, extended ? results.ForwardFrequency : overall, error));
            results.BiasAcceptable = results.BiasScore <= acceptanceCriteria;
            return results;
        }

        private static double NoiseShare(int support, int coverage, double expectedFrequency, double error)
        {
            if (coverage == 0)
                return 0;
            double noise = 1 - Stats.PoissonCDF(support - 1, coverage * error);
            double missed = Stats.PoissonCDF(support, coverage * expectedFrequency);
            return noise + missed > 0 ? noise / (noise + missed) : 0;
        }
    }
}
