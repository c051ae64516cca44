using System.Runtime.Serialization;

namespace ModuleCommon.Models
{
    /// <summary>
    /// Run Metric POCO for consumption in client
    /// </summary>
    public class RunMetric
    {
        /// <summary>
        /// Name of metric
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Value of Metric
        /// </summary>
        [DataMember]
        public string Value { get; set; }

        /// <summary>
        /// Threshold
        /// </summary>
        [DataMember]
        public string Threshold { get; set; }

        /// <summary>
        /// Status of metric
        /// </summary>
        [DataMember]
        public string Status { get; set; }
    }
}
