using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Request to update the QC state of a Run
    /// </summary>
    [DataContract]
    public class UpdateRunQcStateRequest
    {
        /// <summary>
        /// The unique identifier of the Run
        /// </summary>
        /// <example>1</example>
        [DataMember]
        public long Id { get; set; }

        /// <summary>
        /// Run quality state, i.e. the result of calling RTA copycomplete.dat with -q flag - Pass or Fail
        /// </summary>
        /// <example>Pass</example>
        [DataMember]
        public string QcState { get; set; }

        /// <summary>
        /// Description of the run quality state
        /// </summary>
        /// <example>Quality threshold was not met</example>
        [DataMember]
        public string QcStateDescription { get; set; }
    }
}
