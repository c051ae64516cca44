/*
 * Reports whether a module file is valid, with accompanying data as a string.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class ModuleFileResult : BaseModel
    {
        [DataMember]
        public bool Valid { get; set; }

        [DataMember]
        public string Data { get; set; }
    }
}
