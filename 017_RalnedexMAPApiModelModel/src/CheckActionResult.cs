/*
 * Reports whether a checked action passed, with a message; it does not derive from BaseModel, so
 * it carries no Id.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class CheckActionResult
    {
        [DataMember]
        public bool IsSuccessful { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
