using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Request to update the state of a Run
    /// </summary>
    [DataContract]
    public class UpdateRunStateRequest
    {
        /// <summary>
        /// The unique identifier of the Run
        /// </summary>
        /// <example>1</example>
        [DataMember]
        public long Id { get; set; }

        /// <summary>
        /// The state enum of the run - New, Running, Stopped, Errored, SequencingCompleted, PrimaryAnalysisCompleted, PrimaryAnalysisErrored
        /// </summary>
        [DataMember]
        public string State { get; set; }

        /// <summary>
        /// Description of the State, especially pertaining to error messages
        /// </summary>
        [DataMember]
        public string StateDescription { get; set; }
    }
}
