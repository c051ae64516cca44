/*
 * Describes one library in the sample sheet: the sample it belongs to, its name, its two index ids
 * and its plate well. It serializes as a DataContract and marshals by reference.
 */
namespace Ralnedex.MAP.Interfaces.Infrastructure
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class LibraryDto : MarshalByRefObject
    {
        [DataMember]
        public string SampleId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string SampleName { get; set; }

        [DataMember]
        public string Index1Id { get; set; }

        [DataMember]
        public string Index2Id { get; set; }

        [DataMember]
        public string PlateWell { get; set; }
    }
}
