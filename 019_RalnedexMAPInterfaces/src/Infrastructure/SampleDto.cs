/*
 * Identifies one sample by id, name and description for the sample sheet, serialized as a
 * DataContract and marshalled by reference.
 */
namespace Ralnedex.MAP.Interfaces.Infrastructure
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class SampleDto : MarshalByRefObject
    {
        [DataMember]
        public string SampleId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
