using System;

namespace CallSomaticVariants
{
    /// <summary>
    /// Mutual information between the read direction and the base called at a position.
    /// </summary>
    public static class MutualInformation
    {
        /// <summary>
        /// calls holds the forward A, C, G, T counts, then the reverse ones. Returns each base's
        /// term of the mutual information in millionths of a bit; they sum to the whole (0 when the
        /// base calls do not depend on the strand).
        /// </summary>
        public static long[] CalculateMutualInformation(int[] calls)
        {
            var terms = new long[4];
            double total = 0;
            var strandTotals = new double[2];
            for (int i = 0; i < 8; i++)
            {
                total += calls[i];
                strandTotals[i / 4] += calls[i];
            }
            for (int b = 0; b < 4; b++)
            {
                double baseTotal = calls[b] + calls[b + 4];
                double sum = 0;
                for (int strand = 0; strand < 2; strand++)
                {
                    double joint = calls[strand * 4 + b];
                    if (joint > 0)
                        sum += joint / total * Math.Log(joint * total / (baseTotal * strandTotals[strand]), 2);
                }
                terms[b] = (long)Math.Round(sum * 1e6);
            }
            return terms;
        }
    }
}
