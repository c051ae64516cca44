// Stand-in for ServiceStack v3 (not served): the sign-in request, its answer and the credentials provider name.
using System.Runtime.Serialization;

namespace ServiceStack.Common.ServiceClient.Web
{
    /// <summary>
    /// Sign-in request; provider "logout" ends the session instead.
    /// </summary>
    [DataContract]
    public class Auth
    {
        [DataMember]
        public string provider { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool? RememberMe { get; set; }
    }

    /// <summary>
    /// Answer to a sign-in: the session the server opened and whose it is.
    /// </summary>
    [DataContract]
    public class AuthResponse
    {
        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public string UserName { get; set; }
    }
}

namespace ServiceStack.ServiceInterface.Auth
{
    /// <summary>
    /// Sign-in with user name and password.
    /// </summary>
    public class CredentialsAuthProvider
    {
        public const string Name = "credentials";
    }
}
