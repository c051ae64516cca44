namespace EldeNo.ServiceClient
{
    /// <summary>
    /// Where the service is and who calls it.
    /// </summary>
    public class AnnotationClientSettings
    {
        public AnnotationClientSettings(string clientId, string baseUri, string apiVersion)
        {
            ClientId = clientId;
            BaseUri = baseUri;
            ApiVersion = apiVersion;
        }

        /// <summary>Names the calling program and user to the service.</summary>
        public string ClientId { get; private set; }

        public string BaseUri { get; private set; }

        /// <summary>The service API version asked for; null for the service's own.</summary>
        public string ApiVersion { get; private set; }

        /// <summary>Access token sent with every request when set.</summary>
        public string BaseSpaceAuthToken { get; set; }

        /// <summary>
        /// How chunk results come back: "protobuf", else JSON.
        /// </summary>
        public string ClientType { get; set; }
    }
}
