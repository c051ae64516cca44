/*
 * Describes a named feature that can be switched on or off, with its creation time and the
 * inherited Id and ModifiedOn.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class Feature : BaseModel
    {
        [DataMember]
        public string FeatureName { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public DateTime CreatedOn { get; set; }
    }
}
