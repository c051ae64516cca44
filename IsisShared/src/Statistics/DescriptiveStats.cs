using System;

namespace Isis.Shared
{
    /// <summary>
    /// Summary of a list of values. A value may be the sum over a bin of several positions, as
    /// coverage is kept; it is then divided by the bin size first, giving a per-position value.
    /// </summary>
    [Serializable]
    public class DescriptiveStats
    {
        public float Mean;

        public DescriptiveStats()
        {
        }

        public DescriptiveStats(float[] values) : this(values, 1)
        {
        }

        public DescriptiveStats(float[] values, int binSize)
        {
            if (values == null || values.Length == 0) return;
            double sum = 0;
            foreach (float value in values) sum += value;
            Mean = (float)(sum / binSize / values.Length);
        }
    }
}
