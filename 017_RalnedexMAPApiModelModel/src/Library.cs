/*
 * Defines IndexSequence, a named sequence string with an index read number, and Library, which
 * links to an analysis and a sample by URI and carries up to two index sequences, a plate well and
 * a description.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class IndexSequence : BaseModel
    { 
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Sequence { get; set; }
        [DataMember]
        public int IndexReadNumber { get; set; }
    }

    [DataContract]
    public class Library : BaseModel
    {
        [DataMember]
        public Uri HrefAnalysis { get; set; }

        [DataMember]
        public Uri HrefSample { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Each index nests the full IndexSequence contract and is null when absent.
        /// </summary>
        [DataMember]
        public IndexSequence Index1 { get; set; }

        [DataMember]
        public IndexSequence Index2 { get; set; }

        [DataMember]
        public string PlateWell { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
