/*
 * Builds an error-only API response: it passes a null payload to the base response, then records
 * the given message and error code in its response status.
 */
using System.Runtime.Serialization;
using Ralnedex.MAP.Api.Model.Constants;

namespace Ralnedex.MAP.Api.Client.Api
{
    [DataContract]
    // ReSharper disable once UnusedMember.Global
    public class ErrorResponse : ApiResponse<object>
    {
        public ErrorResponse(string message, string errorCode) : base(null)
        {
            ResponseStatus.Message = message;
            ResponseStatus.ErrorCode = errorCode;
        }
    }
}
