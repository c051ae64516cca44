/*
 * Internal data contract describing one audit trail entry: an event name, an affected entity type,
 * a free-text description and an AuditTrailIcon.
 */
using System.Runtime.Serialization;
using Ralnedex.MAP.Api.Client.Types;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    [DataContract]
    class CreateAuditTrailRequest
    {
        [DataMember]
        public string EventName { get;set; }
        
        [DataMember]
        public string AffectedEntityType { get; set; }
       
        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public AuditTrailIcon Icon { get; set; }

    }
}
