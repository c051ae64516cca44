// Stand-in for the annotation web service (not part of the product): an HttpListener on 127.0.0.1
// answering the routes that EldeNo.ServiceClient's AnnotationClient calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EldeNo.Model;
using EldeNo.ServiceClient;
using AnnotationCollection = EldeNo.ServiceClient.AnnotationCollection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace AnnotationService
{
    /// <summary>
    /// GET status, GET annotationcollections, POST jobs ({CollectionId, Settings}: gives
    /// {JobId}), PUT jobs/{job}/chunks/{chunk}?novel= (a JSON list of variants, annotated from the
    /// table there and then) and GET jobs/{job}/chunks/{chunk} (the chunk's results, once: JSON, or
    /// protobuf when the request accepts application/x-protobuf). Other routes answer 404.
    /// </summary>
    public class Server : IDisposable
    {
        public const int MaxVariantsPerRequest = 10000;
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };

        private readonly HttpListener _listener = new HttpListener();
        private readonly AnnotationTable _table;
        private readonly List<AnnotationCollection> _collections;
        private readonly ConcurrentDictionary<string, Job> _jobs = new ConcurrentDictionary<string, Job>();
        private readonly ConcurrentDictionary<string, List<AnnotationResult>> _chunks = new ConcurrentDictionary<string, List<AnnotationResult>>();

        private class Job
        {
            public AnnotationCollection Collection;
            public AnnotationRequestSettings Settings;
        }

        public Server(AnnotationTable table, List<AnnotationCollection> collections)
        {
            _table = table;
            _collections = collections;
        }

        public string BaseUrl { get; private set; }

        public void Start(int port)
        {
            BaseUrl = string.Format("http://127.0.0.1:{0}/", port);
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Task.Run(() => Answer(context));
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Trim('/');
            var chunk = Regex.Match(path, @"^jobs/([^/]+)/chunks/(\d+)$");
            int status = 200;
            byte[] body;
            string type = "application/json";
            try
            {
                object answer = null;
                if (request.HttpMethod == "GET" && path == "status")
                    answer = new IasStatus { ServiceVersion = typeof(Server).Assembly.GetName().Version.ToString(), MaxVariantsPerRequest = MaxVariantsPerRequest };
                else if (request.HttpMethod == "GET" && path == "annotationcollections")
                    answer = _collections;
                else if (request.HttpMethod == "POST" && path == "jobs")
                    answer = StartJob(JObject.Parse(Read(request)));
                else if (request.HttpMethod == "PUT" && chunk.Success)
                    answer = AnnotateChunk(chunk.Groups[1].Value, chunk.Value, request.QueryString["novel"] == "true", JsonConvert.DeserializeObject<List<Variant>>(Read(request)));
                List<AnnotationResult> results;
                if (answer != null)
                    body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer, Json));
                else if (request.HttpMethod == "GET" && chunk.Success && _chunks.TryRemove(chunk.Value, out results))
                {
                    bool protoBuf = (request.AcceptTypes ?? new string[0]).Contains("application/x-protobuf");
                    body = protoBuf ? results.SerializeToProtoBuf() : results.SerializeToJson();
                    type = protoBuf ? "application/x-protobuf" : type;
                }
                else
                    throw new KeyNotFoundException(string.Format("No {0} {1}", request.HttpMethod, path));
            }
            catch (KeyNotFoundException e)
            {
                status = 404;
                body = Encoding.UTF8.GetBytes(e.Message);
            }
            catch (Exception e)
            {
                status = 400;
                body = Encoding.UTF8.GetBytes(e.Message);
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static string Read(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private object StartJob(JObject job)
        {
            var id = (int)job["CollectionId"];
            var collection = _collections.FirstOrDefault(c => c.Id == id);
            if (collection == null)
                throw new KeyNotFoundException("No annotation collection " + id);
            var jobId = Guid.NewGuid().ToString();
            _jobs[jobId] = new Job { Collection = collection, Settings = job["Settings"].ToObject<AnnotationRequestSettings>() };
            return new Dictionary<string, string> { { "JobId", jobId } };
        }

        private object AnnotateChunk(string jobId, string chunk, bool novel, List<Variant> variants)
        {
            Job job;
            if (!_jobs.TryGetValue(jobId, out job))
                throw new KeyNotFoundException("No job " + jobId);
            if (variants.Count > MaxVariantsPerRequest)
                throw new ArgumentException(string.Format("A chunk holds at most {0} variants", MaxVariantsPerRequest));
            _chunks[chunk] = variants.Select(v => _table.Annotate(v, job.Collection, job.Settings, novel)).ToList();
            return new Dictionary<string, int> { { "Variants", variants.Count } };
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
