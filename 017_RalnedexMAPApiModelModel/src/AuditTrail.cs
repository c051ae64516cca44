/*
 * Records one audited event: what happened, which entity it touched and by whom, with a timestamp
 * and a description.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class AuditTrail : BaseModel
    {
        [DataMember]
        public string Event { get; set; }

        [DataMember]
        public string AffectedEntityType { get; set; }

        /// <summary>
        /// Nullable so an event can name no affected entity; an unset value serializes as null
        /// rather than zero.
        /// </summary>
        [DataMember]
        public long? AffectedEntityId { get; set; }

        [DataMember]
        public string AffectedEntityName { get; set; }
        
        [DataMember]
        public UserCompact User { get; set; }
        
        [DataMember]
        public DateTime Time { get; set; }
        
        [DataMember]
        public string Description { get; set; }
    }
}
