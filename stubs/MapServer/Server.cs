// Stand-in for the run-manager server (not part of the product): an HttpListener on 127.0.0.1 that
// answers the routes MapConnection calls from an in-memory store of what was created through it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Ralnedex.MAP.Api.Client.Api;
using Ralnedex.MAP.Api.Client.Infrastructure;
using Ralnedex.MAP.Api.Client.RequestResponse;
using Ralnedex.MAP.Api.Model;
using Ralnedex.MAP.Api.Model.Model;
using ServiceStack.Common.ServiceClient.Web;
using IndexSequence = Ralnedex.MAP.Api.Model.Model.IndexSequence;

namespace MapServer
{
    /// <summary>
    /// Runs, analyses, samples, libraries, modules with their resources and files, kits with their
    /// resources and index sequences, users and system settings; the instrument it names and the
    /// genomes under the GlobalAdmin setting's genome folder.
    /// Sign-in is by challenge: the client hashes the password with the user's salt and a fresh
    /// challenge number (Hasher), and gets a session cookie back. Other routes need that session
    /// or ?authsecret= with the key the server was started with. Unknown routes answer 404.
    /// </summary>
    public class Server : IDisposable
    {
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };
        private const string SessionCookie = "ss-id";

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Route> _routes = new List<Route>();
        private readonly Random _random = new Random();
        private readonly Dictionary<string, Account> _users = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> _sessions = new Dictionary<string, Account>();
        private readonly Dictionary<string, SystemSetting> _settings = new Dictionary<string, SystemSetting>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<long, Run> _runs = new Dictionary<long, Run>();
        private readonly Dictionary<long, Analysis> _analyses = new Dictionary<long, Analysis>();
        private readonly Dictionary<long, Sample> _samples = new Dictionary<long, Sample>();
        private readonly Dictionary<long, Library> _libraries = new Dictionary<long, Library>();
        private readonly Dictionary<long, Module> _modules = new Dictionary<long, Module>();
        private readonly Dictionary<long, Resource> _resources = new Dictionary<long, Resource>();
        private readonly Dictionary<long, FileCompact> _files = new Dictionary<long, FileCompact>();
        private readonly Dictionary<long, Kit> _kits = new Dictionary<long, Kit>();
        private readonly Dictionary<long, IndexSequence> _indexes = new Dictionary<long, IndexSequence>();

        public Server()
        {
            On("GET", "usersecuritylogoninfo", (m, c) => Ok(true), true);
            On("GET", "users/challenge", Challenge, true);
            On("POST", "auth", SignIn, true);
            On("GET", "users/self", (m, c) => Ok(c.User?.Model ?? throw new HttpError(404, "No user is signed in")));
            On("GET", "systemsettings/([^/]+)", (m, c) => Ok(Find(_settings, Arg(m, 1), "System setting")));
            On("GET", "systeminfo", (m, c) => Ok(new SystemInfo { Version = typeof(Server).Assembly.GetName().Version.ToString(), InstrumentName = Instrument }), true);
            On("GET", "instrument", (m, c) => Ok(new InstrumentType { Name = Instrument }));
            On("GET", "genomes", Genomes);
            On("POST", "kits", CreateKit);
            On("GET", "kits", (m, c) => Page(_kits.Values.Where(k => (c.Query["KitName"] == null || k.Name == c.Query["KitName"]) &&
                (c.Query["ModuleName"] == null || k.SupportedModules.Split(',').Contains(c.Query["ModuleName"]))), c));
            On("POST", @"kits/(\d+)/resources", CreateKitResource);
            On("GET", @"kits/(\d+)/resources", (m, c) => Ok(Find(_kits, Id(m), "Kit").Resources));
            On("GET", @"kits/(\d+)/indexsequences", (m, c) => Ok(Find(_kits, Id(m), "Kit").IndexSequence));

            On("POST", "runs", CreateRun);
            On("GET", @"runs/(\d+)", (m, c) => Ok(Find(_runs, Id(m), "Run")));
            On("PUT", @"runs/(\d+)/state", UpdateRunState);
            On("POST", "runs/fullsetup", RunSetup);
            On("PUT", @"runs/(\d+)/start", StartRun);

            On("POST", "samples", CreateSample);
            On("GET", @"samples/(\d+)", (m, c) => Ok(Find(_samples, Id(m), "Sample")));
            On("GET", "samples/([^/]+)/byname", SampleByName);
            On("GET", @"samples/(\d+)/libraries", (m, c) => Page(Find(_samples, Id(m), "Sample").Libraries, c));

            On("POST", "analyses", CreateAnalysis);
            On("GET", @"analyses/(\d+)", (m, c) => Ok(Find(_analyses, Id(m), "Analysis")));
            On("PUT", @"analyses/(\d+)/state", UpdateAnalysisState);
            On("PUT", @"analyses/(\d+)/analysisfolder", UpdateAnalysisFolder);
            On("POST", @"analyses/(\d+)/libraries", CreateLibraries);
            On("GET", @"analyses/(\d+)/libraries", (m, c) => Page(Find(_analyses, Id(m), "Analysis").Libraries, c));
            On("PUT", @"analyses/(\d+)/parameters", UpdateParameters);

            On("POST", "modules", CreateModule);
            On("GET", "modules/([^/]+)/([^/]+)", (m, c) => Ok(FindModule(Arg(m, 1), Arg(m, 2))));
            On("POST", "modules/([^/]+)/([^/]+)/resources", CreateResource);
            On("GET", "modules/([^/]+)/([^/]+)/resources", (m, c) => Page(_resources.Values.Where(r => r.HrefModule == Href(FindModule(Arg(m, 1), Arg(m, 2)))), c));
            On("GET", @"resources/(\d+)", (m, c) => Ok(Find(_resources, Id(m), "Resource")));
            On("POST", "modules/([^/]+)/([^/]+)/files", CreateFile);
            On("GET", @"files/(\d+)", ReadFile);
        }

        /// <summary>
        /// Key that module calls pass as ?authsecret=; null accepts none.
        /// </summary>
        public string AuthSecret { get; set; }

        public string BaseUrl { get; private set; }

        /// <summary>
        /// The instrument's model name, as the instrument route and the system information give it.
        /// </summary>
        public string Instrument { get; set; } = "MiSeq";

        /// <summary>
        /// Where module files are kept; Start makes a folder under the temporary folder unless one is set.
        /// </summary>
        public string FilesFolder { get; set; }

        /// <summary>
        /// A module version installed on the server, active, shown under its own name.
        /// </summary>
        public Module AddModule(string name, string version)
        {
            return Add(_modules, new Module { Name = name, DisplayName = name, VersionName = version, IsActive = true, VersionsList = new List<string> { version } });
        }

        public void AddUser(string userName, string password)
        {
            var salt = new byte[16];
            new Random().NextBytes(salt);
            _users[userName] = new Account
            {
                Model = new User { Id = _users.Count + 1, Username = userName, ModifiedOn = DateTime.UtcNow },
                Password = password,
                Salt = Convert.ToBase64String(salt)
            };
        }

        public void SetSetting(string name, string value)
        {
            _settings[name] = new SystemSetting { Id = _settings.Count + 1, Name = name, Value = value, ModifiedOn = DateTime.UtcNow };
        }

        public void Start(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            FilesFolder = FilesFolder ?? Path.Combine(Path.GetTempPath(), "MapServer-" + port, "files");
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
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
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            object body;
            try
            {
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    var call = new Call { Body = reader.ReadToEnd(), Query = context.Request.QueryString, Request = context.Request, Response = response };
                    lock (_routes)
                        body = Dispatch(context.Request.HttpMethod, context.Request.Url.AbsolutePath.Trim('/'), call);
                }
                response.StatusCode = 200;
            }
            catch (Exception ex)
            {
                var error = ex as HttpError;
                response.StatusCode = error?.Status ?? 500;
                body = new { ResponseStatus = new { ErrorCode = error?.Status.ToString() ?? ex.GetType().Name, Message = ex.Message } };
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, Json));
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private object Dispatch(string method, string path, Call call)
        {
            foreach (var route in _routes.Where(r => r.Method == method))
            {
                var match = route.Pattern.Match(path);
                if (!match.Success)
                    continue;
                if (!route.Open)
                    Authorize(call);
                return route.Handler(match, call);
            }
            throw new HttpError(404, "No route for " + method + " /" + path);
        }

        private void Authorize(Call call)
        {
            var secret = call.Query["authsecret"];
            if (secret != null && secret == AuthSecret)
                return;
            var cookie = call.Request.Cookies[SessionCookie];
            Account account;
            if (cookie != null && _sessions.TryGetValue(cookie.Value, out account))
            {
                call.User = account;
                return;
            }
            throw new HttpError(401, "Not signed in");
        }

        private object Challenge(Match m, Call c)
        {
            Account account;
            var number = _random.Next(2, 1000);
            if (!_users.TryGetValue(c.Query["UserName"] ?? "", out account))
                return Ok(new ChallengeResponse { Salt = Convert.ToBase64String(Guid.NewGuid().ToByteArray()), ChallengeNumber = number });
            account.Challenge = number;
            return Ok(new ChallengeResponse { Salt = account.Salt, ChallengeNumber = number });
        }

        private object SignIn(Match m, Call c)
        {
            var auth = Read<Auth>(c);
            if (auth.provider == "logout")
            {
                var cookie = c.Request.Cookies[SessionCookie];
                if (cookie != null)
                    _sessions.Remove(cookie.Value);
                return new AuthResponse();
            }

            // A challenge is good for one attempt only.
            Account account;
            var challenge = _users.TryGetValue(auth.UserName ?? "", out account) ? account.Challenge : 0;
            if (account != null)
                account.Challenge = 0;
            if (challenge == 0 || auth.Password != Hasher.GetHashPassword(account.Password, account.Salt, challenge))
                throw new HttpError(401, "Invalid UserName or Password");

            var session = Guid.NewGuid().ToString("N");
            _sessions[session] = account;
            c.Response.AppendHeader("Set-Cookie", SessionCookie + "=" + session + "; path=/");
            return new AuthResponse { SessionId = session, UserName = account.Model.Username };
        }

        private object CreateRun(Match m, Call c)
        {
            return Ok(AddRun(c));
        }

        /// <summary>
        /// A new run of the fields that the body shares with CreateRunRequest.
        /// </summary>
        private Run AddRun(Call c)
        {
            var r = Read<CreateRunRequest>(c);
            return Add(_runs, new Run
            {
                ExperimentName = r.ExperimentName,
                Module = ModuleFor(r.Module, r.ModuleVersion),
                State = "New",
                Read1Cycles = r.Read1Cycles,
                Read2Cycles = r.Read2Cycles,
                Index1Cycles = r.Index1Cycles,
                Index2Cycles = r.Index2Cycles,
                ChemistryType = r.ChemistryType,
                HasRead1CustomPrimer = r.HasRead1CustomPrimer,
                HasRead2CustomPrimer = r.HasRead2CustomPrimer,
                HasIndex1CustomPrimer = r.HasIndex1CustomPrimer,
                HasIndex2CustomPrimer = r.HasIndex2CustomPrimer,
                CreatedByUser = c.User?.Model,
                Analyses = new List<AnalysisCompact>()
            });
        }

        private object UpdateRunState(Match m, Call c)
        {
            var run = Find(_runs, Id(m), "Run");
            var r = Read<UpdateRunStateRequest>(c);
            run.State = r.State;
            run.StateDescription = r.StateDescription;
            run.ModifiedOn = DateTime.UtcNow;
            return Ok(null);
        }

        private object CreateSample(Match m, Call c)
        {
            var r = Read<CreateSampleRequest>(c);
            return Ok(Add(_samples, new Sample { Name = r.Name, Description = r.Description, CreatedByUser = c.User?.Model, Libraries = new List<Library>() }));
        }

        private object SampleByName(Match m, Call c)
        {
            var sample = _samples.Values.FirstOrDefault(s => s.Name == Arg(m, 1));
            if (sample == null && string.Equals(c.Query["ThrowNotFoundExc"], "true", StringComparison.OrdinalIgnoreCase))
                throw new HttpError(404, "Sample " + Arg(m, 1) + " not found");
            return Ok(sample);
        }

        private object CreateAnalysis(Match m, Call c)
        {
            var r = Read<CreateAnalysisRequest>(c);
            return Ok(AddAnalysis(Find(_runs, r.RunId, "Run"), r.VersionName, c));
        }

        private Analysis AddAnalysis(Run run, string version, Call c)
        {
            var analyses = (List<AnalysisCompact>)run.Analyses;
            var analysis = Add(_analyses, new Analysis
            {
                AnalysisVersion = analyses.Count + 1,
                State = "New",
                HrefRun = Href(run),
                Module = ModuleFor(run.Module?.Name, version),
                CreatedByUser = c.User?.Model,
                Libraries = new List<Library>(),
                Parameters = new List<AnalysisParameter>()
            });
            analyses.Add(analysis);
            run.LastAnalysis = analysis;
            return analysis;
        }

        private object UpdateAnalysisState(Match m, Call c)
        {
            var analysis = Find(_analyses, Id(m), "Analysis");
            var r = Read<UpdateAnalysisStateRequest>(c);
            analysis.State = r.State.ToString();
            analysis.StateDescription = r.StateDescription;
            analysis.ModifiedOn = DateTime.UtcNow;
            return Ok(null);
        }

        private object UpdateAnalysisFolder(Match m, Call c)
        {
            var analysis = Find(_analyses, Id(m), "Analysis");
            analysis.AnalysisFolder = Read<UpdateAnalysisFolderRequest>(c).AnalysisFolder;
            analysis.ModifiedOn = DateTime.UtcNow;
            return Ok(null);
        }

        private object CreateLibraries(Match m, Call c)
        {
            return Ok(AddLibraries(Find(_analyses, Id(m), "Analysis"), Read<CreateLibrariesRequest>(c).Libraries));
        }

        private List<Library> AddLibraries(Analysis analysis, IEnumerable<LibraryDto> libraries)
        {
            var created = new List<Library>();
            foreach (var dto in libraries ?? new List<LibraryDto>())
            {
                long sampleId;
                var sample = long.TryParse(dto.SampleId, out sampleId) && _samples.ContainsKey(sampleId)
                    ? _samples[sampleId]
                    : _samples.Values.FirstOrDefault(s => s.Name == dto.SampleName);
                var library = Add(_libraries, new Library { Name = dto.Name, PlateWell = dto.PlateWell, HrefAnalysis = Href(analysis), HrefSample = sample == null ? null : Href(sample), Index1 = KitIndex(dto.Index1Id), Index2 = KitIndex(dto.Index2Id) });
                ((List<Library>)analysis.Libraries).Add(library);
                if (sample != null)
                {
                    ((List<Library>)sample.Libraries).Add(library);
                    sample.LibraryCount++;
                }
                created.Add(library);
            }
            return created;
        }

        /// <summary>
        /// A library's index: the kit index whose Id the sheet's validation wrote in its place, or none
        /// for a custom sequence.
        /// </summary>
        private IndexSequence KitIndex(string id)
        {
            long indexId;
            return long.TryParse(id, out indexId) && _indexes.ContainsKey(indexId) ? _indexes[indexId] : null;
        }

        /// <summary>
        /// A kit with its index sequences, each given an Id of its own; the modules it supports are
        /// kept comma-separated.
        /// </summary>
        private object CreateKit(Match m, Call c)
        {
            var r = Read<CreateKitRequest>(c);
            return Ok(Add(_kits, new Kit
            {
                Name = r.Name,
                Description = r.Description,
                IndexStrategy = r.IndexStrategy,
                ReadType = r.ReadType,
                DefaultReadLength1 = r.DefaultReadLength1,
                DefaultReadLength2 = r.DefaultReadLength2,
                SupportedModules = string.Join(",", r.SupportedModules ?? new List<string>()),
                UserAdded = true,
                Resources = new List<KitResources>(),
                IndexSequence = (r.SupportedIndices ?? new List<Ralnedex.MAP.Api.Client.RequestResponse.IndexSequence>())
                    .Select(i => Add(_indexes, new IndexSequence { Name = i.Name, Sequence = i.Sequence, IndexReadNumber = i.IndexReadNumber })).ToList()
            }));
        }

        private object CreateKitResource(Match m, Call c)
        {
            var kit = Find(_kits, Id(m), "Kit");
            var r = Read<CreateKitResourceRequest>(c);
            var resource = new KitResources { Id = kit.Resources.Count + 1, Name = r.Name, Type = r.Type, Format = r.Format, Value = r.Value, ModifiedOn = DateTime.UtcNow };
            kit.Resources.Add(resource);
            return Ok(resource);
        }

        /// <summary>
        /// A run with its analysis, samples, libraries and parameters, as a validated sample sheet
        /// describes them: a sample whose SampleId names a known sample is that sample, any other is
        /// new; a parameter belongs to the library of its LibraryName.
        /// </summary>
        private object RunSetup(Match m, Call c)
        {
            var r = Read<RunSetupRequest>(c);
            var run = AddRun(c);
            var analysis = AddAnalysis(run, r.ModuleVersion, c);
            foreach (var dto in r.Samples ?? new List<SampleDto>())
            {
                long sampleId;
                if (!long.TryParse(dto.SampleId, out sampleId) || !_samples.ContainsKey(sampleId))
                    Add(_samples, new Sample { Name = dto.Name, Description = dto.Description, CreatedByUser = c.User?.Model, Libraries = new List<Library>() });
            }
            var libraries = AddLibraries(analysis, r.Libraries);
            var parameters = (List<AnalysisParameter>)analysis.Parameters;
            foreach (var dto in r.Parameters ?? new List<AnalysisParameterDto>())
            {
                parameters.Add(new AnalysisParameter
                {
                    Id = parameters.Count + 1,
                    Name = dto.Name,
                    Type = dto.Type,
                    Format = dto.Format,
                    Value = dto.Value,
                    Library = dto.LibraryName == null ? null : libraries.FirstOrDefault(l => l.Name == dto.LibraryName),
                    ModifiedOn = DateTime.UtcNow
                });
            }
            return Ok(run);
        }

        /// <summary>
        /// The instrument's start of the run: its folder, name and output folder.
        /// </summary>
        private object StartRun(Match m, Call c)
        {
            var run = Find(_runs, Id(m), "Run");
            var r = Read<StartRunRequest>(c);
            run.Name = r.Name;
            run.RunFolder = r.RunFolder;
            run.OutputLocation = r.OutputFolder;
            run.InstrumentName = r.InstrumentName;
            run.MaxClustersPerTile = r.MaxClustersPerTile;
            run.NumberOfTiles = r.NumberOfTiles;
            run.State = "Running";
            run.SequencingStartedOn = run.ModifiedOn = DateTime.UtcNow;
            return Ok(null);
        }

        /// <summary>
        /// The genomes installed under the GlobalAdmin setting's GenomeInstallDirectory: each folder
        /// there that holds a genome.fa, its path relative to that directory written with
        /// backslashes (Species\Source\Version\...).
        /// </summary>
        private object Genomes(Match m, Call c)
        {
            SystemSetting admin;
            var root = _settings.TryGetValue("GlobalAdmin", out admin)
                ? JsonConvert.DeserializeObject<GlobalAdminSettings>(admin.Value).GenomeInstallDirectory
                : null;
            var genomes = new List<GenomeCompact>();
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return Ok(genomes);
            root = Path.GetFullPath(root).TrimEnd('/');
            foreach (var fasta in Directory.GetFiles(root, "genome.fa", SearchOption.AllDirectories).OrderBy(f => f))
            {
                var folder = Path.GetDirectoryName(fasta);
                var parts = folder.Substring(root.Length).Trim('/').Split('/');
                genomes.Add(new GenomeCompact
                {
                    Species = parts[0],
                    Source = parts.Length > 1 ? parts[1] : null,
                    Version = parts.Length > 2 ? parts[2] : null,
                    FullPath = folder,
                    RelativePath = string.Join("\\", parts)
                });
            }
            return Ok(genomes);
        }

        /// <summary>
        /// A module file, kept under FilesFolder/relativePath/name: a new file, a replacement when
        /// ForceOverwrite is set, or more content for it when AppendToExistingFile is set.
        /// </summary>
        private object CreateFile(Match m, Call c)
        {
            var module = FindModule(Arg(m, 1), Arg(m, 2));
            var r = Read<CreateFileRequest>(c);
            var path = Path.Combine(FilesFolder, (r.RelativePath ?? "").Replace('\\', '/'), r.Name);
            var file = _files.Values.FirstOrDefault(f => f.FullPath == path);
            if (file != null && !r.AppendToExistingFile && !r.ForceOverwrite)
                throw new HttpError(409, "File " + r.Name + " already exists");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (file != null && r.AppendToExistingFile)
                System.IO.File.AppendAllText(path, r.Content ?? "");
            else
                System.IO.File.WriteAllText(path, r.Content ?? "");
            file = file ?? Add(_files, new FileCompact { Name = r.Name, FullPath = path });
            file.HrefModule = Href(module);
            file.Type = r.Type;
            file.ModifiedOn = DateTime.UtcNow;
            return Ok(file);
        }

        private object ReadFile(Match m, Call c)
        {
            var file = Find(_files, Id(m), "File");
            return Ok(new Ralnedex.MAP.Api.Model.Model.File
            {
                Id = file.Id,
                Name = file.Name,
                FullPath = file.FullPath,
                HrefModule = file.HrefModule,
                Type = file.Type,
                ModifiedOn = file.ModifiedOn,
                Content = System.IO.File.ReadAllText(file.FullPath)
            });
        }

        private object UpdateParameters(Match m, Call c)
        {
            var parameters = (List<AnalysisParameter>)Find(_analyses, Id(m), "Analysis").Parameters;
            foreach (var dto in Read<UpdateAnalysisParameterRequest>(c).Parameters ?? new List<AnalysisParameterDto>())
            {
                var parameter = parameters.FirstOrDefault(p => dto.Id != 0 && p.Id == dto.Id);
                if (parameter == null)
                    parameters.Add(parameter = new AnalysisParameter { Id = parameters.Count + 1 });
                parameter.Name = dto.Name;
                parameter.Type = dto.Type;
                parameter.Format = dto.Format;
                parameter.Value = dto.Value;
                parameter.ModifiedOn = DateTime.UtcNow;
            }
            return Ok(null);
        }

        private object CreateModule(Match m, Call c)
        {
            var r = Read<CreateModuleRequest>(c);
            return Ok(Add(_modules, new Module
            {
                Name = r.ModuleName,
                VersionName = r.VersionName,
                DisplayName = r.DisplayName,
                Description = r.Description,
                RtaVersion = r.RtaVersion,
                SupportedChemistryTypes = new[] { r.ChemistryType },
                OutputFolderLocation = r.OutputFolderLocation,
                DirectoryName = r.DirectoryName,
                DllFileName = r.DllFileName,
                DefaultRead1Length = r.DefaultRead1Length,
                DefaultRead2Length = r.DefaultRead2Length,
                DefaultIndex1Length = r.DefaultIndex1Length,
                DefaultIndex2Length = r.DefaultIndex2Length,
                AllowImport = r.AllowImport,
                IsActive = true,
                VersionsList = new List<string> { r.VersionName }
            }));
        }

        private object CreateResource(Match m, Call c)
        {
            var module = FindModule(Arg(m, 1), Arg(m, 2));
            var r = Read<CreateModuleResourceRequest>(c);
            return Ok(Add(_resources, new Resource
            {
                HrefModule = Href(module),
                Name = r.Name,
                Type = r.Type,
                Format = r.Format,
                Value = r.Value,
                IsVersionSpecific = r.IsVersionSpecific,
                DefaultForVersions = r.IsDefaultForType ? new[] { module.VersionName } : new string[0],
                CreatedByUser = c.User?.Model
            }));
        }

        private Module FindModule(string name, string version)
        {
            return _modules.Values.FirstOrDefault(x => x.Name == name && x.VersionName == version)
                   ?? throw new HttpError(404, "Module " + name + " " + version + " not found");
        }

        private ModuleCompact ModuleFor(string name, string version)
        {
            return _modules.Values.FirstOrDefault(x => x.Name == name && x.VersionName == version)
                   ?? new ModuleCompact { Name = name, VersionName = version };
        }

        private Uri Href(BaseModel item)
        {
            var module = item as ModuleCompact;
            if (module != null)
                return new Uri(BaseUrl + "modules/" + Uri.EscapeDataString(module.Name) + "/" + Uri.EscapeDataString(module.VersionName));
            var kind = item is Run ? "runs/" : item is Analysis ? "analyses/" : "samples/";
            return new Uri(BaseUrl + kind + item.Id);
        }

        private static T Add<T>(Dictionary<long, T> store, T item) where T : BaseModel
        {
            item.Id = store.Count + 1;
            item.ModifiedOn = DateTime.UtcNow;
            store[item.Id] = item;
            return item;
        }

        private static T Find<TKey, T>(Dictionary<TKey, T> store, TKey key, string what)
        {
            T item;
            if (!store.TryGetValue(key, out item))
                throw new HttpError(404, what + " " + key + " not found");
            return item;
        }

        private static object Page<T>(IEnumerable<T> items, Call c)
        {
            var all = items.ToList();
            int offset, limit;
            int.TryParse(c.Query["offset"], out offset);
            if (!int.TryParse(c.Query["limit"], out limit))
                limit = all.Count;
            return Ok(new ListResponse<T> { TotalCount = all.Count, Offset = offset, Limit = limit, Items = all.Skip(offset).Take(limit).ToList() });
        }

        private static object Ok(object value)
        {
            return new { Response = value, ResponseStatus = new { } };
        }

        private static T Read<T>(Call c)
        {
            return JsonConvert.DeserializeObject<T>(c.Body, Json) ?? throw new HttpError(400, "Request body missing");
        }

        private static long Id(Match m)
        {
            return long.Parse(m.Groups[1].Value);
        }

        private static string Arg(Match m, int group)
        {
            return Uri.UnescapeDataString(m.Groups[group].Value);
        }

        private void On(string method, string pattern, Func<Match, Call, object> handler, bool open = false)
        {
            _routes.Add(new Route { Method = method, Pattern = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase), Handler = handler, Open = open });
        }

        private class Route
        {
            public string Method;
            public Regex Pattern;
            public Func<Match, Call, object> Handler;
            public bool Open;
        }

        private class Call
        {
            public string Body;
            public NameValueCollection Query;
            public HttpListenerRequest Request;
            public HttpListenerResponse Response;
            public Account User;
        }

        private class Account
        {
            public User Model;
            public string Password;
            public string Salt;
            public int Challenge;
        }

        private class HttpError : Exception
        {
            public HttpError(int status, string message) : base(message)
            {
                Status = status;
            }

            public int Status { get; }
        }
    }
}
