/*
 * Two parallel data contracts for writing a file. CreateFileRequest carries its content as a
 * string and CreateBinaryFileRequest carries it as a byte array. Both share the same name, path,
 * version, type and flag members.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    [DataContract]
    public class CreateFileRequest
    {
        [DataMember]
        public string Name { get;set; }
        [DataMember]
        public string RelativePath { get;set; }
        [DataMember]
        public string Content { get;set; }
        [DataMember]
        public string VersionName { get; set; }
        /// <summary>
        /// ForceOverwrite, VersionSpecific and AppendToExistingFile are independent booleans, and
        /// each is false when not set.
        /// </summary>
        [DataMember]
        public bool ForceOverwrite { get; set; }
        [DataMember]
        public bool VersionSpecific { get; set; }
        [DataMember]
        public bool AppendToExistingFile { get; set; }
        [DataMember]
        public string Type { get; set; }
    }

    [DataContract]
    public class CreateBinaryFileRequest
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string RelativePath { get; set; }

        /// <summary>
        /// Raw bytes rather than text; otherwise this contract matches CreateFileRequest member for
        /// member.
        /// </summary>
        [DataMember]
        public byte[] Content { get; set; }

        [DataMember]
        public string VersionName { get; set; }

        [DataMember]
        public bool ForceOverwrite { get; set; }

        [DataMember]
        public bool VersionSpecific { get; set; }

        [DataMember]
        public bool AppendToExistingFile { get; set; }

        [DataMember]
        public string Type { get; set; }

    }

}
