/*
 * Data contract giving the name and description of a new sample.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    [DataContract]
    public class CreateSampleRequest
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
