/*
 * Identifies a genome by species, source and version and locates it by a full and a relative path;
 * it has no Id because it does not derive from BaseModel.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class GenomeCompact
    {     
        [DataMember]
        public string Species { get; set; }

        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string FullPath { get; set; }

        [DataMember]
        public string RelativePath { get; set; }
    }
}
