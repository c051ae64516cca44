/*
 * Pairs a Type string with a list of file entries, both held as public fields, which data
 * contracts serialize like properties.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class Files
    {
        [DataMember]
        public string Type;

        [DataMember]
        public List<string> FilesList;
    }
}
