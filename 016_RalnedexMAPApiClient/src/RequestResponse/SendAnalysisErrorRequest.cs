/*
 * Carries one string of analysis error messages as a serializable contract.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    [DataContract]
    public class SendAnalysisErrorRequest
    {
        [DataMember] public string ErrorMessages { get; set; }
    }
}
