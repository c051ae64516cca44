using System;
using System.Linq;

namespace Ralnedex.NumericalAnalysis
{
    /// <summary>
    /// Summary statistics of the CNV caller's coverage values.
    /// </summary>
    public static class DescriptiveStatistics
    {
        public static double Mean(double[] values)
        {
            return values.Average();
        }

        /// <summary>
        /// Population standard deviation about the given mean (divided by the count).
        /// </summary>
        public static double StandardDeviation(double[] values, double mean)
        {
            return Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / values.Length);
        }

        /// <summary>
        /// The middle value; the mean of the two middle values of an even count.
        /// </summary>
        public static double Median(double[] values)
        {
            var sorted = values.OrderBy(v => v).ToArray();
            var middle = sorted.Length / 2;
            return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
        }

        /// <summary>
        /// The median of the distances from the median, times the scale factor (1.4826 makes it
        /// comparable to a standard deviation).
        /// </summary>
        public static double MedianAbsoluteDeviation(double[] values, double median, double scale)
        {
            return scale * Median(values.Select(v => Math.Abs(v - median)).ToArray());
        }
    }

    public static class MathSupportFunctions
    {
        /// <summary>
        /// The value below which the given fraction of the values lie, interpolated linearly
        /// between the two nearest sorted values.
        /// </summary>
        public static float GetPercentile(float[] values, float fraction)
        {
            var sorted = values.OrderBy(v => v).ToArray();
            var position = fraction * (sorted.Length - 1);
            var below = (int)Math.Floor(position);
            var above = Math.Min(below + 1, sorted.Length - 1);
            return sorted[below] + (position - below) * (sorted[above] - sorted[below]);
        }
    }
}
