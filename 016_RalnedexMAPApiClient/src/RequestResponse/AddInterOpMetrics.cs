/*
 * Internal type pairing a numeric id with a list of InterOpMetric entries so they are sent
 * together.
 */
using Ralnedex.MAP.Api.Model.Model;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    class AddInterOpMetrics
    {
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public List<InterOpMetric> InterOpMetrics { get; set; }
    }
}
