/*
 * Holds the base module data contract of names, versions, locations and status flags that Module
 * extends; each property is a DataMember.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class ModuleCompact : BaseModel
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string RtaVersion { get; set; }

        /// <summary>
        /// This is null unless assigned, because no empty array is created by default.
        /// </summary>
        [DataMember]
        public string[] SupportedChemistryTypes { get; set; }

        [DataMember]
        public string OutputFolderLocation { get; set; }

        [DataMember]
        public string DirectoryName { get; set; }

        [DataMember]
        public string VersionName { get; set; }

        /// <summary>
        /// IsActive and IsDeleted are separate flags, and nothing here keeps them consistent.
        /// </summary>
        [DataMember]
        public bool IsActive { get; set; }

        [DataMember]
        public bool IsDeleted { get; set; }

        [DataMember]
        public string ModuleDirectoryName { get; set; }

        [DataMember]
        public bool AllowImport { get; set; }

    }
}
