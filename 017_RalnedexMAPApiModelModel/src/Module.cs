/*
 * Extends the compact module contract with default lengths, descriptive text, file names, versions
 * and a secure flag, all marked for DataContract serialization alongside the inherited members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class Module : ModuleCompact
    {
        [DataMember]
        public int DefaultRead1Length { get; set; }

        [DataMember]
        public int DefaultRead2Length { get; set; }

        [DataMember]
        public int DefaultIndex1Length { get; set; }

        [DataMember]
        public int DefaultIndex2Length { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string DllFileName { get; set; }

        /// <summary>
        /// These collections have no initializers, so they stay null unless they are assigned or
        /// present in the payload.
        /// </summary>
        [DataMember]
        public string[] UIFileNames { get; set; }

        [DataMember]
        public List<string> VersionsList { get; set; }

        [DataMember]
        public bool IsSecure { get; set; }
    }
}
