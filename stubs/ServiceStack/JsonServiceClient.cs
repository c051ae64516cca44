// Stand-in for ServiceStack v3 (not served): a JSON-over-HTTP client doing real requests with Newtonsoft.Json.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ServiceStack.ServiceClient.Web
{
    /// <summary>
    /// Sends DTOs as JSON and reads the JSON answer into T. Relative URLs are joined to the base
    /// URI, absolute ones are used as given. Cookies the server sets (the session after sign-in)
    /// are kept and sent back on later calls.
    /// </summary>
    public class JsonServiceClient : IDisposable
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly string _baseUri;
        private readonly CookieContainer _cookies = new CookieContainer();

        public JsonServiceClient(string baseUri)
        {
            _baseUri = baseUri;
        }

        /// <summary>
        /// Time allowed for each request; null keeps the framework's default.
        /// </summary>
        public TimeSpan? Timeout { get; set; }

        public T Get<T>(string relativeOrAbsoluteUrl)
        {
            return Request<T>("GET", relativeOrAbsoluteUrl, null, false);
        }

        public T Post<T>(string relativeOrAbsoluteUrl, object request)
        {
            return Request<T>("POST", relativeOrAbsoluteUrl, request, true);
        }

        /// <summary>
        /// Posts the DTO to the route named after its type, e.g. an Auth DTO goes to "auth".
        /// </summary>
        public T Post<T>(object requestDto)
        {
            return Post<T>(requestDto.GetType().Name.ToLowerInvariant(), requestDto);
        }

        public T Put<T>(string relativeOrAbsoluteUrl, object request)
        {
            return Request<T>("PUT", relativeOrAbsoluteUrl, request, true);
        }

        public T Send<T>(object requestDto)
        {
            return Post<T>(requestDto);
        }

        public void Dispose()
        {
        }

        private string ResolveUrl(string url)
        {
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;
            return _baseUri.TrimEnd('/') + "/" + url.TrimStart('/');
        }

        private T Request<T>(string method, string url, object body, bool hasBody)
        {
            var request = (HttpWebRequest)WebRequest.Create(ResolveUrl(url));
            request.Method = method;
            request.Accept = "application/json";
            request.CookieContainer = _cookies;
            if (Timeout.HasValue)
                request.Timeout = request.ReadWriteTimeout = (int)Timeout.Value.TotalMilliseconds;
            if (hasBody)
            {
                var bytes = body == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, JsonSettings));
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return JsonConvert.DeserializeObject<T>(ReadBody(response), JsonSettings);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                using (var response = (HttpWebResponse)ex.Response)
                    throw WebServiceException.From(response, ReadBody(response));
            }
        }

        private static string ReadBody(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// A non-2xx answer: the HTTP status and the message the server put in the body's
    /// ResponseStatus.
    /// </summary>
    [Serializable]
    public class WebServiceException : Exception
    {
        public WebServiceException(string message) : base(message)
        {
        }

        public int StatusCode { get; set; }

        public string ErrorMessage { get; set; }

        internal static WebServiceException From(HttpWebResponse response, string body)
        {
            string message = null;
            try
            {
                message = (string)JObject.Parse(body).SelectToken("ResponseStatus.Message");
            }
            catch (JsonException)
            {
            }
            return new WebServiceException(response.StatusDescription)
            {
                StatusCode = (int)response.StatusCode,
                ErrorMessage = message
            };
        }
    }
}
