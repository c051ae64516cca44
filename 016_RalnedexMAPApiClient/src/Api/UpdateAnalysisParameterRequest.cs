/*
 * Data contract wrapping a list of AnalysisParameterDto entries, the parameter shape that also
 * carries a numeric Id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Ralnedex.MAP.Api.Client.RequestResponse;

namespace Ralnedex.MAP.Api.Client.Api
{
    [DataContract]
    public class UpdateAnalysisParameterRequest
    {
        [DataMember]
        public List<AnalysisParameterDto> Parameters { get; set; }
    }
}
