/*
 * A settable holder for four strings that describe an error: incident type, message, context and
 * exception type.
 */
namespace Ralnedex.MAP.Common.Utility
{
    public class ErrorMessageStruct
    {
        public string IncidentType { get; set;}
        public string ErrorMessageValue { get; set; }
        public string ContextDescription { get; set; }
        public string ExceptionType { get; set;}
    }
}
