/*
 * Exception raised by ResponseBase.CheckAndThrow that carries the server-side exception type name
 * and stack trace alongside the message.
 */
using System;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    public class UcsApiException : Exception
    {
        public UcsApiException(string message) : base(message) { }
        public UcsApiException(string message, Exception innerException) : base(message, innerException) { }

        public string ServerExceptionType { get; set; }
        public string ServerStackTrace { get; set; }
    }
}
