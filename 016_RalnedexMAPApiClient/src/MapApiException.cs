/*
 * Wraps any exception from a client call. When that exception is a ServiceStack
 * WebServiceException, it also copies the status code and error message.
 */
namespace Ralnedex.MAP.Api.Client
{
    using System;
    using ServiceStack.ServiceClient.Web;

    [Serializable]
    public class MapApiException : Exception
    {
        public int StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// The message text comes from ErrorMessage for a WebServiceException and from Message
        /// otherwise. If that text is null or empty, only the fixed prefix is kept; otherwise " - "
        /// and the text are appended.
        /// </summary>
        public MapApiException(Exception ex)
            : base(string.Format("Local Run Manager Error{0}", (string.IsNullOrEmpty(ex is WebServiceException ? (ex as WebServiceException).ErrorMessage : ex.Message)) ? "" : " - " + (ex is WebServiceException ? (ex as WebServiceException).ErrorMessage : ex.Message)), ex)
        {
            // For any other exception type, StatusCode stays 0 and ErrorMessage stays null.
            if (ex is WebServiceException)
            {
                var webEx = ex as WebServiceException;
                StatusCode = webEx.StatusCode;
                ErrorMessage = webEx.ErrorMessage;
            }
        }
    }
}
