using System;

namespace CallSomaticVariants
{
    /// <summary>
    /// Phred scores and the Poisson model of base-call errors that scores the calls.
    /// </summary>
    public static class Stats
    {
        private static readonly double[] QualityErrors = new double[256];

        static Stats()
        {
            for (int q = 0; q < QualityErrors.Length; q++)
                QualityErrors[q] = Math.Pow(10, -q / 10.0);
        }

        /// <summary>Phred score of an error probability, -10 log10(p); infinite for 0.</summary>
        public static double PtoQ(double p)
        {
            return -10 * Math.Log10(p);
        }

        public static double QtoP(int q)
        {
            return QualityErrors[Math.Max(0, Math.Min(q, 255))];
        }

        /// <summary>P(X &lt;= k) for X Poisson with mean lambda; the terms are summed out from the
        /// largest one, so a large lambda does not underflow.</summary>
        public static double PoissonCDF(int k, double lambda)
        {
            if (k < 0)
                return 0;
            if (lambda <= 0)
                return 1;
            int top = (int)Math.Min(k, Math.Floor(lambda));
            double sum = 0;
            double term = 1;
            for (int i = top; i >= 0 && term > 1e-17; i--)
            {
                sum += term;
                term *= i / lambda;
            }
            term = 1;
            for (int i = top + 1; i <= k; i++)
            {
                term *= lambda / i;
                if (term < 1e-17)
                    break;
                sum += term;
            }
            return Math.Min(1, sum * Math.Exp(-lambda + top * Math.Log(lambda) - LogFactorial(top)));
        }

        /// <summary>
        /// Score of a variant seen in support of coverage base calls: the chance that base-call
        /// errors at noiseQ alone give that many calls, as a Phred score up to maxQ.
        /// </summary>
        public static int VariantQScore(int support, int coverage, int noiseQ, int maxQ, ApplicationOptions.QualityModelEnum model)
        {
            double lambda = coverage * QtoP(noiseQ);
            double p = model == ApplicationOptions.QualityModelEnum.Sigmoid
                ? 1 / (1 + Math.Exp(1.702 * (support - 0.5 - lambda) / Math.Sqrt(lambda)))
                : 1 - PoissonCDF(support - 1, lambda);
            return (int)Math.Min(maxQ, PtoQ(p));
        }

        /// <summary>
        /// Score of a reference call: the chance that a variant at the minimum frequency gives no
        /// more than the non-reference calls seen, as a Phred score up to maxQ.
        /// </summary>
        public static int ReferenceQScore(int nonReference, int coverage, double minimumFrequency, int maxQ)
        {
            return (int)Math.Min(maxQ, PtoQ(PoissonCDF(nonReference, coverage * minimumFrequency)));
        }

        private static double LogFactorial(int n)
        {
            if (n > 256)
                return n * Math.Log(n) - n + 0.5 * Math.Log(2 * Math.PI * n) + 1.0 / (12.0 * n) - 1.0 / (360.0 * n * n * n);
            double sum = 0;
            for (int i = 2; i <= n; i++)
                sum += Math.Log(i);
            return sum;
        }
    }
}
