/*
 * Holds one named kit resource as string Value, Type and Format with the inherited Id and
 * ModifiedOn; Kit.Resources lists these.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class KitResources : BaseModel
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Format { get; set; }
    }
}
