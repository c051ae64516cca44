/*
 * Serializable request that moves an analysis, found by its id, to a new AnalysisState with a
 * free-text description of that state.
 */
using System.Runtime.Serialization;
using Ralnedex.MAP.Api.Client.Interfaces;

namespace Ralnedex.MAP.Api.Client.Api
{
    [DataContract]
    public class UpdateAnalysisStateRequest
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public AnalysisState State { get; set; }

        [DataMember]
        public string StateDescription { get; set; }
    }
}
