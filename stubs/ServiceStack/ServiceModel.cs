// Stand-in for ServiceStack v3 (not served): the error status carried in every response body.
using System.Runtime.Serialization;

namespace ServiceStack.ServiceInterface.ServiceModel
{
    /// <summary>
    /// Error message and code a server puts into a response; empty on success.
    /// </summary>
    [DataContract]
    public class ResponseStatus
    {
        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
