using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Only the run id and the new folder are sent. An empty folder still counts as a value, so
    /// callers should leave it unset only when nothing changed.
    /// </summary>
    public class SetOutputFolder
    {
        /// <example>1</example>
        [DataMember]
        public long Id { get; set; }

        /// <remarks>RTA output folder if it has changed, i.e. if output folder is locked before go.exe runs</remarks>
        [DataMember]
        public string OutputFolder { get; set; }
    }
}
