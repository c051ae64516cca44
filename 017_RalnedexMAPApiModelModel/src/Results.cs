/*
 * Describes an analysis result in two tiers: ResultsCompact links it to an analysis by URI and to
 * a Library, with a Type and Format, and Results adds the Value and a Comment.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class ResultsCompact : BaseModel
    {
        [DataMember]
        public Uri HrefAnalysis { get; set; }

        [DataMember]
        public Library Library { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Format { get; set; }
    }

    [DataContract]
    public class Results : ResultsCompact
    {
        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string Comment { get; set; }
    }
}
