// Stand-in for the copy service, a Windows service with a JSON REST API that is not part of this
// product. An HttpListener program on http://localhost:29644/ answering the calls that
// Ralnedex.MAP.Common's UniversalCopyService and UCSConnectionManager make: check output channels,
// create a run from an UploadContract, signals, get run(s), delete run, status and info. Each run's
// folders are copied for real to its output channels once its completion signals have arrived
// (CopyRun.cs). Start it with `mono out/UniversalCopyService.exe`; it runs until it is stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Dalnero.Instr.UniversalCopyService.Contracts;
using Dalnero.Instr.UniversalCopyService.Contracts.Types;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using Newtonsoft.Json;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;

namespace UniversalCopyService
{
    public static class Program
    {
        private const string Prefix = "http://localhost:29644/";

        private static readonly Dictionary<string, CopyRun> Runs = new Dictionary<string, CopyRun>();

        private static readonly OperatingSystem HostOs =
            Path.DirectorySeparatorChar == '/' ? OperatingSystem.Linux : OperatingSystem.Windows;

        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            new Thread(CopyLoop) { IsBackground = true }.Start();
            Console.WriteLine("Copy service stand-in listening on " + Prefix);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Handle(context);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Request not answered: " + e.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Gives every run that is not yet Completed a copy pass, twice a second.
        /// </summary>
        private static void CopyLoop()
        {
            while (true)
            {
                CopyRun[] runs;
                lock (Runs) runs = Runs.Values.ToArray();
                foreach (var run in runs) run.Step();
                Thread.Sleep(500);
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var parts = request.Url.AbsolutePath.Trim('/').Split('/');
            var route = request.HttpMethod + " " + string.Join("/", parts.Take(2));
            object response;
            var status = HttpStatusCode.OK;
            try
            {
                switch (route)
                {
                    case "POST v1/system" when parts.Length == 4 && parts[2] == "checks" && parts[3] == "output_channels":
                        var check = Read<CheckOutputChannels>(request);
                        check.Validate(HostOs);
                        response = new CheckOutputChannelsResponse
                        {
                            CheckOutputChannelStatuses = check.OutputChannelContracts.Select(CopyRun.CheckChannel).ToArray()
                        };
                        break;
                    case "GET v1/system" when parts.Length == 3 && parts[2] == "status":
                        lock (Runs) response = new GetStatusResponse { RunStats = Runs.Values.Select(r => r.Snapshot().RunStats).ToArray() };
                        break;
                    case "GET v1/system" when parts.Length == 3 && parts[2] == "info":
                        response = new GetInfoResponse { Info = Info() };
                        break;
                    case "POST v1/runs" when parts.Length == 2:
                        var create = Read<CreateRun>(request);
                        create.Validate(HostOs);
                        var run = new CopyRun(Guid.NewGuid().ToString("N"), create.UploadContract);
                        lock (Runs) Runs.Add(run.Id, run);
                        response = new CreateRunResponse { UcsRunId = run.Id };
                        break;
                    case "GET v1/runs" when parts.Length == 2:
                        lock (Runs) response = new GetRunsResponse { Runs = Runs.Values.Select(r => r.Snapshot()).ToArray() };
                        break;
                    case "GET v1/runs" when parts.Length == 3:
                        response = new GetRunResponse { Run = Find(parts[2]).Snapshot() };
                        break;
                    case "DELETE v1/runs" when parts.Length == 3:
                        Find(parts[2]);
                        lock (Runs) Runs.Remove(parts[2]);
                        response = new DeleteRunResponse();
                        break;
                    case "PUT v1/runs" when parts.Length == 5 && parts[3] == "signals":
                        Find(parts[2]).Signal(Uri.UnescapeDataString(parts[4]));
                        response = new SendSignalResponse();
                        break;
                    default:
                        throw new KeyNotFoundException("No such call: " + request.HttpMethod + " " + request.Url.AbsolutePath);
                }
            }
            catch (Exception e)
            {
                status = e is KeyNotFoundException ? HttpStatusCode.NotFound
                    : e is InvalidOperationException || e is JsonException ? HttpStatusCode.BadRequest
                    : HttpStatusCode.InternalServerError;
                response = new { ExceptionInfo = new ExceptionInfo(e) };
            }
            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.AbsolutePath, (int)status);
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static T Read<T>(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                var value = JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                if (value == null) throw new InvalidOperationException("The request has no body.");
                return value;
            }
        }

        private static CopyRun Find(string id)
        {
            lock (Runs)
            {
                CopyRun run;
                if (!Runs.TryGetValue(id, out run)) throw new KeyNotFoundException("No run with id " + id);
                return run;
            }
        }

        private static UcsInfo Info()
        {
            var assembly = Assembly.GetExecutingAssembly();
            return new UcsInfo
            {
                Version = assembly.GetName().Version.ToString(),
                ExecutablePath = assembly.Location,
                CommandLine = Environment.CommandLine,
                MachineName = Environment.MachineName,
                HostPlatform = HostOs,
                ExecutionMode = ExecutionMode.CommandLine,
                UserName = Environment.UserName
            };
        }
    }
}
