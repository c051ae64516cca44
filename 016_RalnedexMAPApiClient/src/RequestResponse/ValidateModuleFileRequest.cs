using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// /// Request to Agaomst particular Run. This is only Samplesheet validation in MiSeq
    /// </summary>
    public class ValidateModuleFileRequest
    {
        /// <summary>
        /// Type of the File to Validate. For Samplesheet, this needs to be set as SampleSheet
        /// </summary>
        /// <example>SampleSheet</example>
        [DataMember]
        public string FileType { get; set; }

        /// <summary>
        /// Unique identifier of the Created File/Samplesheet
        /// </summary>        
        /// <example>1</example>
        [DataMember]
        public long RunId { get; set; }
    }
}
