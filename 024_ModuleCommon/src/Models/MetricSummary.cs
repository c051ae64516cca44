using System.Runtime.Serialization;

namespace ModuleCommon.Models
{
    /// <summary>
    /// Base Run QC Metric POCO
    /// </summary>
    public class MetricSummary
    {
        /// <summary>
        /// Per-lane run QC metrics. All values are floats except Lane.
        /// </summary>
        public MetricSummary()
        {

        }

        /// <summary>
        /// Cluster Density
        /// </summary>
        [DataMember]
        public float ClusterDensity { get; set; }

        /// <summary>
        /// Percent Reads that pass filter
        /// </summary>
        [DataMember]
        public float PercentReadsPassFilter { get; set; }

        /// <summary>
        /// Read 1 Phasing
        /// </summary>
        [DataMember]
        public float Read1Phasing { get; set; }

        /// <summary>
        /// Read 1 Pre Phasing
        /// </summary>
        [DataMember]
        public float Read1PrePhasing { get; set; }

        /// <summary>
        /// Read 2 Phasing
        /// </summary>
        [DataMember]
        public float Read2Phasing { get; set; }

        /// <summary>
        /// Read 2 Pre Phasing
        /// </summary>
        [DataMember]
        public float Read2PrePhasing { get; set; }

        /// <summary>
        /// Read 1 Quality Score
        /// </summary>
        [DataMember]
        public float Read1Q30 { get; set; }

        /// <summary>
        /// Read 2 Quality Score
        /// </summary>
        [DataMember]
        public float Read2Q30 { get; set; }

        /// <summary>
        /// Read 1 Error Rate
        /// </summary>
        [DataMember]
        public float Read1ErrorRate { get; set; }

        /// <summary>
        /// Read 2 Error Rate
        /// </summary>
        [DataMember]
        public float Read2ErrorRate { get; set; }

        /// <summary>
        /// Read 1 Intensity
        /// </summary>
        [DataMember]
        public float Read1Intensity { get; set; }

        /// <summary>
        /// Read 2 Intensity
        /// </summary>
        [DataMember]
        public float Read2Intensity { get; set; }

        /// <summary>
        /// Extrapolated Mean Reads Passing Filter
        /// </summary>
        [DataMember]
        public float MeanReadsPassFilter { get; set; }

        /// <summary>
        /// Percent Resynthesis
        /// </summary>
        [DataMember]
        public float PercentReSynthesis { get; set; }

        /// <summary>
        /// Percent Aligned Read 1
        /// </summary>
        [DataMember]
        public float PercentAlignedRead1 { get; set; }

        /// <summary>
        /// Percent Aligned Read 2
        /// </summary>
        [DataMember]
        public float PercentAlignedRead2 { get; set; }

        /// <summary>
        /// Percent Q30
        /// </summary>
        [DataMember]
        public float CumulativeQ30 { get; set; }

        /// <summary>
        /// Lane
        /// </summary>
        [DataMember]
        public int Lane { get; set; }
    }
}
