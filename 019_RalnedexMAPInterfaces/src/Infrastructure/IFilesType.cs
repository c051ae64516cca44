/*
 * Pairs a type label with a list of file names, serialized through public DataMember fields.
 */
namespace Ralnedex.MAP.Interfaces.Infrastructure
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class IFilesType
    {
        [DataMember]
        public string Type;

        [DataMember]
        public List<string> FilesList;
    }
}
