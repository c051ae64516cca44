using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// State is a free string rather than an enum, so the caller must spell the state the service
    /// expects. Name/Value and State/StateDescription serve separate updates of the same job.
    /// </summary>
    [DataContract]
    public class UpdateJobRequest
    {
        ///<summary>Name of the Job setting.</summary>
        [DataMember]
        public string Name { get; set; }

        ///<summary>Value the the Setting.</summary>
        [DataMember]
        public string Value { get; set; }

        ///<summary>State of the job. For the polling service, valid states are Running and Stopped</summary>
        [DataMember]
        public string State { get; set; }

        ///<summary>Description of the state of the job</summary>
        [DataMember]
        public string StateDescription { get; set; }
    }
}
