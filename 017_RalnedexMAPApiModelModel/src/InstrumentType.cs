/*
 * Names an instrument type with two supported read lengths held as plain ints, which default to
 * zero when absent from the payload.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class InstrumentType
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int SupportedReadLength1 { get; set; }

        [DataMember]
        public int SupportedReadLength2 { get; set; }
    }
}
