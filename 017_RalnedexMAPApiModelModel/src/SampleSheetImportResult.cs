/*
 * Reports a sample sheet import: an error flag with the list of error messages, the Id of the run
 * involved, and file data as a JSON string.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class SampleSheetImportResult
    {
        [DataMember]
        public bool HasError { get; set; }

        [DataMember]
        public long RunId { get; set; }

        [DataMember]
        public string[] ErrorList { get; set; }

        [DataMember]
        public string FilesDataJson { get; set; }
    }
}
