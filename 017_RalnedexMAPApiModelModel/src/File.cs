/*
 * Describes files in three shapes that share FileCompact's name, path, module link, uploader and
 * type: File adds text content, while BinaryFile adds a byte array together with FullFileSize,
 * Start and Size counts.
 */
using Ralnedex.MAP.Api.Model;
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class FileCompact : BaseModel
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FullPath { get; set; }

        [DataMember]
        public Uri HrefModule { get; set; }

        [DataMember]
        public UserCompact UploadedByUser { get; set; }

        [DataMember]
        public string Type { get; set; }
    }

    [DataContract]
    public class File : FileCompact
    {
        [DataMember]
        public string Content { get; set; }
    }

    [DataContract]
    public class BinaryFile : FileCompact
    {
        /// <summary>
        /// Both subclasses name their payload Content but with different types, so code holding a
        /// FileCompact must cast to the concrete class to read it.
        /// </summary>
        [DataMember]
        public Byte[] Content { get; set; }

        [DataMember]
        public long FullFileSize { get; set; }

        [DataMember]
        public long Start { get; set; }

        [DataMember]
        public long Size { get; set; }
    }
}
