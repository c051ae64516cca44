/*
 * Internal type carrying the current password and the new password as strings for a password
 * change.
 */
namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    using System.Runtime.Serialization;

    class ChangePasswordRequest
    {
        [DataMember]
        public string OldPassword { get; set; }
        [DataMember]
        public string NewPassword { get; set; }
    }
}
