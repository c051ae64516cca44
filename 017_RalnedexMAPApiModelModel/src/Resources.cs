/*
 * Describes a module resource in two tiers: ResourceCompact holds its metadata, whether it is
 * version specific, its creator and the versions it is default for, and Resource adds the Value
 * string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class ResourceCompact : BaseModel
    {
        [DataMember]
        public Uri HrefModule { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Format { get; set; }

        [DataMember]
        public bool IsVersionSpecific { get; set; }

        [DataMember]
        public UserCompact CreatedByUser { get; set; }

        /// <summary>
        /// Null when absent from the payload rather than an empty sequence.
        /// </summary>
        [DataMember]
        public IEnumerable<string> DefaultForVersions { get; set; }
    }

    [DataContract]
    public class Resource : ResourceCompact
    {
        [DataMember]
        public string Value { get; set; }
    }
}
