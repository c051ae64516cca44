/*
 * Data contract for one analysis result value with its format and type.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.Api
{
    [DataContract]
    public class CreateAnalysisResultRequest
    {
        /// <summary>
        /// Nullable, so the result can be sent without a library; it is null when unset.
        /// </summary>
        [DataMember]
        public long? LibraryId { get;set; }
        
        [DataMember]
        public string Format { get; set; }
        
        [DataMember]
        public string Type { get; set; }
        
        [DataMember]
        public string Value { get; set; }
    }
}
