/*
 * Carries an analysis id and its new folder path as a serializable data contract.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.Api
{
    [DataContract]
    public class UpdateAnalysisFolderRequest
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string AnalysisFolder { get; set; }
    }
}
