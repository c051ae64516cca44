using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Request to validate a Consumable
    /// </summary>
    [DataContract]
    public class ValidateConsumableRequest
    {
        /// <summary>
        /// Part Number of the Consumable
        /// </summary>
        /// <example>300000010044</example>
        [DataMember]
        public string PartNumber { get; set; }

        /// <summary>
        /// Type of the Consumable
        /// </summary>
        [DataMember]
        public string ConsumableType { get; set; }
    }
}
