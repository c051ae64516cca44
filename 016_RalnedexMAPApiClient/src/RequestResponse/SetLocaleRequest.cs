/*
 * Data contract that chooses a locale by name for a given application name and user name.
 */
namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SetLocaleRequest
    {
        [DataMember]
        public string ApplicationName { get; set; }
        [DataMember]
        public string LocaleName { get; set; }
        [DataMember]
        public string UserName { get; set; }
    }
}
