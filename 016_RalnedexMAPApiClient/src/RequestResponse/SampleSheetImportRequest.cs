using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// The sample sheet is sent as plain text, not bytes, so binary content has no field here.
    /// </summary>
    [DataContract]
    public class SampleSheetImportRequest
    {
        ///<summary>File name of the sample sheet to import.</summary>
        [DataMember]
        public string FileName { get; set; }

        ///<summary>Content of the sample sheet file.</summary>
        [DataMember]
        public string FileContent { get; set; }
    }
}
