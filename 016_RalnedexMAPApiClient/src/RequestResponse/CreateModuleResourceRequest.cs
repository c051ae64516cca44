using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Request to create a resource of a module
    /// </summary>
    [DataContract]
    public class CreateModuleResourceRequest
    {
        /// <summary>
        /// Name of the resource, i.e. DALNERO_Adapters
        /// </summary>
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// The format of the content body as reported by Curl, i.e. application/string
        /// </summary>
        [DataMember]
        public string Format { get; set; }
        /// <summary>
        /// Type of the Resource, i.e. Adapters, SampleSheetTemplate or SampleSheetValidationDefinition
        /// </summary>
        [DataMember]
        public string Type { get; set; }
        /// <summary>
        /// The Base64 encoded content of the resource
        /// </summary>
        [DataMember]
        public string Value { get; set; }

        /// <summary>
        /// Default resource for the version, i.e. TruSeqAdapters is the default for the TruSeqSmallRNA version 1. Only one default can exist per version.
        /// </summary>
        [DataMember]
        public bool IsDefaultForType { get; set; }

        /// <summary>
        /// Resource is specific to a version, i.e. TruSeqSmallRNA version 1 has a new Adapter set that only applies to that version.
        /// </summary>
        [DataMember]
        public bool IsVersionSpecific { get; set; }
    }
}
