/*
 * Supplies Id and ModifiedOn, which each deriving class serializes as part of its own contract.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model
{
    [DataContract]
    public class BaseModel
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public DateTime ModifiedOn { get; set; }
    }
}
