/*
 * Data contract naming a run by its numeric id together with a version name, for creating an
 * analysis.
 */
namespace Ralnedex.MAP.Api.Client.Api
{
    using System.Runtime.Serialization;

    [DataContract]
    public class CreateAnalysisRequest
    {
        [DataMember]
        public long RunId { get; set; }

        [DataMember]
        public string VersionName { get; set; }
    }
}
