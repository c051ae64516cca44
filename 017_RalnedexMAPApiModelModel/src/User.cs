/*
 * Describes a user in two tiers: UserCompact, nested by many other models as a creator or owner,
 * holds the username, name parts and locked and disabled flags, and User adds admin, password and
 * expiry state, permissions, and tutorial and browser flags.
 */
using System;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Model.Model
{
    [DataContract]
    public class UserCompact : BaseModel
    {
        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public bool IsLocked { get; set; }

        [DataMember]
        public bool IsDisabled { get; set; }
    }

    [DataContract]
    public class User : UserCompact
    {
        [DataMember]
        public bool IsAdmin { get; set; }

        [DataMember]
        public bool PasswordConfirmed { get; set; }

        [DataMember]
        public bool IsExpired { get; set; }

        /// <summary>
        /// Permissions travel as one string rather than a collection.
        /// </summary>
        [DataMember]
        public string UserPermissions { get; set; }

        [DataMember]
        public bool UsingSupportedBrowser { get; set; }

        [DataMember]
        public DateTime PasswordExpirationDate { get; set; }

        [DataMember]
        public bool TutorialSeen { get; set; }
    }
}
