/*
 * Carries one analysis parameter as plain strings, tagged with the library it belongs to.
 * DataContract marks it for serialization, and deriving from MarshalByRefObject lets it be passed
 * by reference across AppDomain boundaries.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Interfaces.Infrastructure
{
    using System;

    [DataContract]
    public class AnalysisParameterDto : MarshalByRefObject
    {
        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Value { get; set; }
      
        [DataMember]
        public string Format { get; set; }

        // Library ID
        [DataMember]
        public string LibraryId { get; set; }

        [DataMember]
        public string LibraryName { get; set; }

        // Parameter Name
        [DataMember]
        public string Name { get; set; }
    }
}
