/*
 * Carries one analysis parameter as string Type, Value and Format plus a Name, optionally tied to
 * a Library whose full contract nests inside it when serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class AnalysisParameter : BaseModel
    {
        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string Format { get; set; }

        [DataMember]
        public Library Library { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
