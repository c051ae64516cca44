/*
 * Bundles system details, the instrument type and the regulatory mode into one serialized object
 * that has no Id of its own.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class GeneralInfo
    {
        [DataMember]
        public SystemInfo SystemInfo { get; set; }

        [DataMember]
        public InstrumentType Instrument { get; set; }

        [DataMember]
        public string RegulatoryMode { get; set; }
    }
}
