/*
 * Describes an analysis for serialization in two tiers: AnalysisCompact holds the summary members,
 * and Analysis inherits all of them and adds parameters, libraries and a state description. Id and
 * ModifiedOn come from BaseModel through inheritance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class AnalysisCompact : BaseModel
    {
        [DataMember]
        public int AnalysisVersion { get; set; }
        
        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string AnalysisFolder { get; set; }

        [DataMember]
        public Uri HrefRun { get; set; }

        [DataMember]
        public ModuleCompact Module { get; set; }

        [DataMember]
        public UserCompact CreatedByUser { get; set; }

        [DataMember]
        public string ErrorMessages { get; set; }

        [DataMember]
        public string FullOutputAnalysisFolder { get; set; }
    }

    [DataContract]
    public class Analysis : AnalysisCompact
    {
        /// <summary>
        /// Declared as IEnumerable, so the deserializer supplies a concrete collection; it stays
        /// null when the member is absent from the payload.
        /// </summary>
        [DataMember]
        public IEnumerable<AnalysisParameter> Parameters { get; set; }

        [DataMember]
        public IEnumerable<Library> Libraries { get; set; }

        [DataMember]
        public string StateDescription { get; set; }
    }
}
