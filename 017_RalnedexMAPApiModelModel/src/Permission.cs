/*
 * Describes a named permission with its description and creation time, on top of the inherited Id
 * and ModifiedOn.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class Permission : BaseModel
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public DateTime CreatedOn { get; set; }
    }
}
