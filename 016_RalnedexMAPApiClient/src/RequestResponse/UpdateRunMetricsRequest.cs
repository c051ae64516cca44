using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Request to update the metrics of a Run
    /// </summary>
    [DataContract]
    public class UpdateRunMetricsRequest
    {
        /// <summary>
        /// The unique identifier of the Run
        /// </summary>
        /// <example>1</example>
        [DataMember]
        public long Id { get; set; }

        /// <summary>
        /// RTA last Q scored cycle
        /// </summary>
        [DataMember]
        public int? LastQscoredCycle { get; set; }

        ///<summary>Number of clusters demultiplexed during the run</summary>
        [DataMember]
        public long? ClusterCount { get; set; }

        ///<summary>Number of clusters demultiplexed and passing filter during the run</summary>
        [DataMember]
        public long? ClusterCountPF { get; set; }

        ///<summary>Percentage of bases with a Q-score greater than or equal to 30 for the first read.</summary>
        [DataMember]
        public float? PercentQ30Read1 { get; set; }

        ///<summary>Percentage of bases with a Q-score greater than or equal to 30 for the second read.</summary>
        [DataMember]
        public float? PercentQ30Read2 { get; set; }
    }
}
