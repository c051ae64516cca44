using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EldeNo.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EldeNo.ServiceClient
{
    /// <summary>
    /// What the service says of itself.
    /// </summary>
    public class IasStatus
    {
        public string ServiceVersion { get; set; }

        public int MaxVariantsPerRequest { get; set; }
    }

    /// <summary>
    /// Client of the annotation web service, JSON over HTTP under the settings' base uri:
    /// GET status, GET annotationcollections, POST jobs (a collection and request settings; gives
    /// the job id), PUT jobs/{job}/chunks/{chunk}?novel= (the variants of a chunk) and
    /// GET jobs/{job}/chunks/{chunk} (the chunk's results, in protobuf when the client type asks
    /// for it). The client numbers the chunks of its job.
    /// </summary>
    public class AnnotationClient : IDisposable
    {
        private const string ProtoBufMediaType = "application/x-protobuf";
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };

        private readonly AnnotationClientSettings _settings;
        private readonly HttpClient _http;
        private IasStatus _status;
        private string _jobId;
        private int _lastChunkId;
        private volatile bool _disposed;

        public AnnotationClient(AnnotationClientSettings settings)
        {
            _settings = settings;
            _http = new HttpClient { BaseAddress = new Uri(settings.BaseUri.TrimEnd('/') + "/"), Timeout = Timeout.InfiniteTimeSpan };
            _http.DefaultRequestHeaders.Add("X-Client-Id", settings.ClientId);
            if (!string.IsNullOrEmpty(settings.ApiVersion))
                _http.DefaultRequestHeaders.Add("X-Api-Version", settings.ApiVersion);
            if (!string.IsNullOrEmpty(settings.BaseSpaceAuthToken))
                _http.DefaultRequestHeaders.Add("X-Access-Token", settings.BaseSpaceAuthToken);
        }

        public IasStatus IasStatus
        {
            get { return _status ?? (_status = Get<IasStatus>("status")); }
        }

        public int MaxVariantsPerRequest
        {
            get { return IasStatus.MaxVariantsPerRequest; }
        }

        public IEnumerable<AnnotationCollection> AnnotationCollections
        {
            get { return Get<List<AnnotationCollection>>("annotationcollections"); }
        }

        /// <summary>
        /// Starts a job on the collection; the chunks uploaded after it belong to it.
        /// </summary>
        public string InitiateAnnotationJob(AnnotationCollection collection, AnnotationRequestSettings settings)
        {
            var job = new Dictionary<string, object> { { "CollectionId", collection.Id }, { "Settings", settings } };
            var answer = Send(HttpMethod.Post, "jobs", job, Timeout.InfiniteTimeSpan, null);
            _jobId = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(answer))["JobId"];
            return _jobId;
        }

        /// <summary>
        /// Gives the chunk its id and returns it at once; on another thread the variants are
        /// uploaded, with timeoutSeconds for the service to take them, and the results fetched:
        /// then callback(id, results, null), or callback(id, null, the error). Without
        /// annotateNovel the service only looks the variants up among those it knows; with it, it
        /// predicts the others as well.
        /// </summary>
        public int UploadJobChunk(List<Variant> variants, Action<int, IEnumerable<AnnotationResult>, Exception> callback, bool annotateNovel, int timeoutSeconds)
        {
            var id = Interlocked.Increment(ref _lastChunkId);
            var path = string.Format("jobs/{0}/chunks/{1}", _jobId, id);
            Task.Run(() =>
            {
                IEnumerable<AnnotationResult> results = null;
                Exception error = null;
                try
                {
                    Send(HttpMethod.Put, path + "?novel=" + annotateNovel.ToString().ToLowerInvariant(), variants, TimeSpan.FromSeconds(timeoutSeconds), null);
                    bool protoBuf = _settings.ClientType == "protobuf";
                    var body = Send(HttpMethod.Get, path, null, Timeout.InfiniteTimeSpan, protoBuf ? ProtoBufMediaType : "application/json");
                    results = protoBuf ? body.DeserializeFromProtoBuf() : body.DeserializeFromJson();
                }
                catch (Exception e)
                {
                    error = e;
                }
                if (!_disposed)
                    callback(id, results, error);
            });
            return id;
        }

        private T Get<T>(string path)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Send(HttpMethod.Get, path, null, Timeout.InfiniteTimeSpan, null)), Json);
        }

        private byte[] Send(HttpMethod method, string path, object content, TimeSpan timeout, string accept)
        {
            var request = new HttpRequestMessage(method, path);
            if (content != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(content, Json), Encoding.UTF8, "application/json");
            if (accept != null)
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
            using (var cancel = new CancellationTokenSource(timeout))
            using (var response = _http.SendAsync(request, cancel.Token).Result)
            {
                var body = response.Content.ReadAsByteArrayAsync().Result;
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(string.Format("{0} {1} answered {2}: {3}", method, path, (int)response.StatusCode, Encoding.UTF8.GetString(body)));
                return body;
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _http.CancelPendingRequests();
            _http.Dispose();
        }
    }
}
