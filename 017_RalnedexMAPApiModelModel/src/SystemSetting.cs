/*
 * Defines a generic name and value setting record plus three typed settings groups: security
 * limits, global directories with a maximum read length, and global admin output location. The
 * three groups expose public fields rather than properties, which data contracts serialize the
 * same way, and none of them derives from BaseModel.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class SystemSetting : BaseModel
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    [DataContract]
    public class SecuritySettings
    {
        /// <summary>
        /// Plain ints that default to zero when absent from the payload; nothing here checks their
        /// range.
        /// </summary>
        [DataMember]
        public int LockOutCount;

        [DataMember]
        public int IdleTimeOutInMinutes;

        [DataMember]
        public int PasswordExpiryPeriod;

        [DataMember]
        public int PasswordExpiryWarningPeriod;

        [DataMember]
        public bool DisablePasswordExpiration;

        [DataMember]
        public bool EnableUserManagement;
    }

    [DataContract]
    public class GlobalSettings
    {
        [DataMember]
        public int MaxReadLength;

        [DataMember]
        public string LocalInstallDirectory;

        [DataMember]
        public string GenomeInstallDirectory;
    }

    [DataContract]
    public class GlobalAdminSettings
    {
        [DataMember]
        public string OutputLocation;

        [DataMember]
        public bool DirectoryInaccessible;

        [DataMember]
        public string GenomeInstallDirectory;
    }
}
