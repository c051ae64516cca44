/*
 * Generic envelope pairing a response payload of any type with a ServiceStack ResponseStatus; both
 * members are data-contract members marked required.
 */
using System.Runtime.Serialization;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ralnedex.MAP.Api.Client.Api
{
    [DataContract]
    public class ApiResponse<TResponse>:IRestResponse<TResponse>, IHasResponseStatus
    {
        /// <summary>
        /// Starts as a new instance, so ResponseStatus is non-null until a setter replaces it.
        /// </summary>
        private ResponseStatus status = new ResponseStatus();

        public ApiResponse() { }

        public ApiResponse(TResponse responseContent)
        {
            Response = responseContent;
        }

        [DataMember(IsRequired = true)]
        public virtual TResponse Response { get; set; }

        [DataMember(IsRequired = true)]
        public ResponseStatus ResponseStatus {get { return status; } set { status = value; } }
    }
}
