/*
 * Data contract for queuing an analysis again. It names the run by RunId and gives a version name
 * and kit id, plus the lists of samples, libraries and analysis parameters to use.
 */
namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class RequeueAnalysisRequest
    {
        [DataMember]
        public long RunId { get; set; }
        [DataMember]
        public string VersionName { get; set; }
        [DataMember]
        public long KitId { get; set; }
        /// <summary>
        /// False when omitted.
        /// </summary>
        [DataMember]
        public bool DontAppendAnalysisId { get; set; }
        [DataMember]
        public List<SampleDto> Samples { get; set; }
        [DataMember]
        public List<LibraryDto> Libraries { get; set; }
        [DataMember]
        public List<AnalysisParameterDto> Parameters { get; set; }
    }
}
