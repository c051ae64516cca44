/*
 * Holds the mean, population standard deviation and sum of squares of a set of values, written as
 * mean, stdev and sumsq elements in the lane summaries.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ralnedex.SecondaryAnalysis
{
    public class LaneSummaryStat
    {
        [XmlElement("mean", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public float Mean;
        [XmlElement("stdev", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public float StandardDeviation;
        [XmlElement("sumsq", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public float SumOfSquaredValues;

        /// <summary>
        /// A first pass sums the values and their squares, and a second pass sums squared distances
        /// from the mean and divides by the count, not count - 1. For example, [1, 2, 3] gives mean
        /// 2, sumsq 14 and stdev sqrt(2/3) ≈ 0.816. Null or empty input returns all zeros.
        /// </summary>
        public static LaneSummaryStat Summarize(IList<float> values)
        {
            LaneSummaryStat result = new LaneSummaryStat();
            if( values == null || values.Count == 0 )
               return result;
            
            float value;
            foreach (float outerValue in values)
            {
                value = outerValue;
                result.Mean += value;
                result.SumOfSquaredValues += (value * value);
            }

            result.Mean /= values.Count;

            float delta;
            foreach (float outerValue in values)
            {
                value = outerValue;
                delta = value - result.Mean;
                result.StandardDeviation += (delta * delta);
            }

            result.StandardDeviation = (float)Math.Sqrt(result.StandardDeviation / (float)values.Count);

            return result;
        }
    }
}
