/*
 * Data contract carrying a salt string together with an integer challenge number.
 */
namespace Ralnedex.MAP.Api.Client.Api
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ChallengeResponse
    {
        [DataMember]
        public string Salt { get; set; }
        [DataMember]
        public int ChallengeNumber { get; set; }
    }
}
