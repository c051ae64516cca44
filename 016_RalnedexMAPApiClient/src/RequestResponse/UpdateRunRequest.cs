using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Request to update details of a Run
    /// </summary>
    [DataContract]
    public class UpdateRunRequest
    {
        /// <summary>
        /// The unique identifier of the Run
        /// </summary>
        /// <example>1</example>
        [DataMember]
        public long Id { get; set; }

        /// <summary>
        /// Number of Read 1 cycles
        /// </summary>
        /// <example>26</example>
        [DataMember]
        public int Read1Cycles { get; set; }

        /// <summary>
        /// Number of Read 2 cycles
        /// </summary>
        /// <example>26</example>
        [DataMember]
        public int Read2Cycles { get; set; }

        /// <summary>
        /// Number of Index 1 cycles
        /// </summary>
        /// <example>4</example>
        [DataMember]
        public int Index1Cycles { get; set; }

        /// <summary>
        /// Number of Index 2 cycles
        /// </summary>
        /// <example>4</example>
        [DataMember]
        public int Index2Cycles { get; set; }

        /// <summary>
        /// User defined name of the experiment assigned to the run
        /// </summary>
        /// <example>My Experiment</example>
        [DataMember]
        public string ExperimentName { get; set; }

        /// <summary>
        /// User defined description of the experiment
        /// </summary>
        /// <example>My Experiment</example>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Custom primer used to sequence Read 1
        /// </summary>
        [DataMember]
        public bool HasRead1CustomPrimer { get; set; }

        /// <summary>
        /// Custom primer used to sequence Read 2
        /// </summary>
        [DataMember]
        public bool HasRead2CustomPrimer { get; set; }

        /// <summary>
        /// Custom primer used to sequence Index 1
        /// </summary>
        [DataMember]
        public bool HasIndex1CustomPrimer { get; set; }

        /// <summary>
        /// Custom primer used to sequence Index 2
        /// </summary>
        [DataMember]
        public bool HasIndex2CustomPrimer { get; set; }
    }
}
