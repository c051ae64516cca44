using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Ralnedex.MAP.Api.Client.Api;
using Ralnedex.MAP.Api.Client.Infrastructure;
using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Api.Client.RequestResponse;
using Ralnedex.MAP.Api.Client.Types;
using Ralnedex.MAP.Api.Model.Model;
using ServiceStack.Common.Extensions;
using ServiceStack.Common.ServiceClient.Web;
using ServiceStack.ServiceClient.Web;
using ServiceStack.ServiceInterface.Auth;

namespace Ralnedex.MAP.Api.Client
{
    /// <summary>
    /// API Client.
    /// </summary>
    public class MapConnection : Disposable, IMapConnection
    {
        /// <summary>
        /// This wraps one JsonServiceClient and routes every public call through Execute or
        /// ExecuteWithResult, so failures reach callers as MapApiException. The value is the
        /// interval both of those pass, with 3, to RetryLogic.Do. Changing it changes every call in
        /// this class.
        /// </summary>
        private const int _retryTimeSpanInMs = 500;
        private JsonServiceClient _serviceClient;
        private string _apiUrl;
        
        /// <summary>
        /// API url
        /// </summary>
        public string ApiUrl
        {
            // This is the base URL given to the JsonServiceClient. It is set only in the
            // constructor.
            get { return _apiUrl; }
        }

        /// <summary>
        /// Gets or sets the auth key.
        /// </summary>
        /// <value>
        /// The auth key.
        /// </value>
        public string AuthKey { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MapConnection"/> class.
        /// </summary>
        /// <param name="apiUrl">API url</param>
        public MapConnection(string apiUrl)
        {
            _apiUrl = apiUrl;
            // Request paths such as "runs" are given relative to apiUrl. The href overloads pass
            // an absolute URI instead.
            _serviceClient = new JsonServiceClient(apiUrl);
            // The five-minute timeout applies to each HTTP request, so a call that RetryLogic
            // repeats can take a multiple of it.
            _serviceClient.Timeout = TimeSpan.FromMinutes(5);
        }

        /// <summary>
        /// Gets the MAP version.
        /// </summary>
        /// <returns>Returns the API version</returns>
        public string GetMapVersion()
        {
            return ExecuteWithResult(() =>
            {
                // String.Format with no arguments returns the text as is. A literal brace in such
                // a path would throw FormatException.
                var requestUrl = String.Format("mapversion");
                // This is sent through GetAuthUrl, unlike GetSystemInfo.
                return _serviceClient.Get<ApiResponse<string>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Gets the system information.
        /// </summary>
        /// <returns>Returns the system information</returns>
        public SystemInfo GetSystemInfo()
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("systeminfo");
                // This is requested without GetAuthUrl, so no authsecret is sent even when AuthKey
                // is set.
                return _serviceClient.Get<ApiResponse<SystemInfo>>(requestUrl).Response;
            });
        }

        /// <summary>
        /// Gets the instrument info.
        /// </summary>
        /// <returns></returns>
        public InstrumentType GetInstrumentInfo()
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("instrument");
                // This is sent through GetAuthUrl, unlike GetSystemInfo.
                return _serviceClient.Get<ApiResponse<InstrumentType>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Gets the installed genomes.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<GenomeCompact> GetInstalledGenomes()
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("genomes");
                // This is sent through GetAuthUrl, unlike GetSystemInfo.
                return _serviceClient.Get<ApiResponse<IEnumerable<GenomeCompact>>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Logins the user.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public AuthResponse LoginUser(string username, string password)
        {
            return ExecuteWithResult(() =>
            {
                // passwordToSend stays the caller's password unless user logon is enabled, in
                // which case it is replaced by the challenge hash. IsUserLogonEnabled is its own
                // retried call, so its failure reaches this delegate as a MapApiException and is
                // wrapped again on the way out.
                var passwordToSend = password;
                //Do the challenge response only if user logon is enabled.
                if (IsUserLogonEnabled())
                {
                    // The challenge is fetched inside the retried delegate, so each attempt hashes
                    // against the salt and challenge number from its own fetch. A hash is never
                    // reused from an earlier attempt.
                    var requestUrl = String.Format("users/challenge/?UserName={0}", username);
                    var challengeResponse = _serviceClient.Get<ApiResponse<ChallengeResponse>>(GetAuthUrl(requestUrl)).Response;
                    passwordToSend = Hasher.GetHashPassword(password, challengeResponse.Salt, challengeResponse.ChallengeNumber);
                    
                }

                // RememberMe is always true. The provider field selects ServiceStack's credentials
                // provider, and this DTO is what Send delivers to the auth service.
                var auth = new Auth
                {
                    provider = CredentialsAuthProvider.Name,
                    UserName = username,
                    Password = passwordToSend,
                    RememberMe = true
                };

                // The Auth DTO is sent without GetAuthUrl; the credentials travel in the request
                // body.
                return _serviceClient.Send<AuthResponse>(auth);
            });
        }

        /// <summary>
        /// Logouts the user.
        /// </summary>
        public void LogoutUser()
        {
            Execute(() =>
            {
                // "logout" as the provider is ServiceStack's convention for ending the session
                // held by the auth service. No credentials are sent.
                _serviceClient.Post<AuthResponse>(new Auth { provider = "logout" });
            });
        }

        /// <summary>
        /// Gets the user logon idle timeout.
        /// </summary>
        /// <returns></returns>
        [Obsolete("Use GetSystemSetting Instead")]
        public int GetIdleTimeout()
        {
            return ExecuteWithResult(() =>
                {
                    // This builds the same URL as GetSystemSetting("security") and then parses the
                    // setting's Value as JSON.
                    var requestUrl = String.Format("systemsettings/security");
                    var securitySetting =
                        _serviceClient.Get<ApiResponse<SystemSetting>>(GetAuthUrl(requestUrl)).Response;

                    // This instance only supplies the type for DeSerializeObjectFromJsonString and
                    // is overwritten. A Value that is null or not SecuritySettings JSON throws
                    // inside the delegate and surfaces as a MapApiException.
                    var securitySettings = new SecuritySettings();
                    DeSerializeObjectFromJsonString(securitySetting.Value, ref securitySettings);

                    return securitySettings.IdleTimeOutInMinutes;
                }
            );
        }

        /// <summary>
        /// Determines whether the "user logon is enabled" system setting is enabled.
        /// </summary>
        /// <returns></returns>
        public bool IsUserLogonEnabled()
        {
            return ExecuteWithResult(() =>
            {
                // This is sent without GetAuthUrl, so no authsecret is attached even when AuthKey
                // is set. LoginUser calls this before asking for a challenge. The path starts with
                // "/", unlike most paths in this class.
                var requestUrl = String.Format("/usersecuritylogoninfo");
                var isEnabled = _serviceClient.Get<ApiResponse<bool>>(requestUrl).Response;
                return isEnabled;
            });
        }

        /// <summary>
        /// Gets the system setting.
        /// </summary>
        /// <param name="settingName">Name - use constants from SystemSettingName</param>
        /// <returns></returns>
        public SystemSetting GetSystemSetting(string settingName)
        {
            return ExecuteWithResult(() =>
                {
                    var requestUrl = String.Format("systemsettings/{0}", settingName);
                    // settingName goes into the path as given; a null name gives
                    // "systemsettings/".
                    return _serviceClient.Get<ApiResponse<SystemSetting>>(GetAuthUrl(requestUrl)).Response;
                }
            );
        }

        /// <summary>
        /// Gets the job.
        /// </summary>
        /// <param name="jobName">Name - use constants from JobName</param>
        /// <returns></returns>
        public Job GetJob(string jobName)
        {
            return ExecuteWithResult(() =>
            {
                // jobName goes into the path as given; a null name gives "jobs/".
                var requestUrl = String.Format("jobs/{0}", jobName);
                return _serviceClient.Get<ApiResponse<Job>>(GetAuthUrl(requestUrl)).Response;
            }
            );
        }

        /// <summary>
        /// Updates the job settings.
        /// </summary>
        /// <param name="name">Name - use constants from JobName</param>
        /// <param name="value"></param>
        public void UpdateJobSettings(string name, string value)
        {
            var requestUrl = String.Format("jobs/{0}/settings", name);
            Execute(() =>
            {
                // name is sent twice, in the path and as Name in the body.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), new UpdateJobRequest { Name = name, Value = value });
            });
        }

        /// <summary>
        /// Updates the job state.
        /// </summary>
        /// <param name="name">Name - use constants from JobName</param>
        /// <param name="state">The state.</param>
        /// <param name="stateDescription">The state description.</param>
        public void UpdateJobState(string name, string state, string stateDescription)
        {
            var requestUrl = String.Format("jobs/{0}/state", name);
            Execute(() =>
            {
                // name is sent twice, in the path and as Name in the body, together with the state
                // strings.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), new UpdateJobRequest { Name = name, State = state, StateDescription = stateDescription });
            });
        }

        /// <summary>
        /// De-serialize an object from JSON string.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="toDeserialize">To De-serialize.</param>
        /// <param name="obj">The object.</param>
        private void DeSerializeObjectFromJsonString<T>(string toDeserialize, ref T obj)
        {
            // The serializer uses obj's runtime type, not T, so obj must be a non-null instance.
            // It only supplies the type and is replaced by the parsed object. A null string makes
            // Encoding.GetBytes throw ArgumentNullException.
            var ser = new DataContractJsonSerializer(obj.GetType());
            var stream = new MemoryStream(Encoding.ASCII.GetBytes(toDeserialize));
            obj = (T)ser.ReadObject(stream);
        }

        /// <summary>
        /// Gets the password expiry warning.
        /// </summary>
        /// <returns></returns>
        public string GetPasswordExpiryWarning()
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("users/self/passwordexpirationwarning");
                // This returns the service's warning string as is.
                return _serviceClient.Get<ApiResponse<string>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Gets the analysis.
        /// </summary>
        /// <param name="analysisId">The analysis id.</param>
        /// <returns></returns>
        public Analysis GetAnalysis(long analysisId)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("analyses/{0}", analysisId);
                // Unlike the other gets, this reads a GetAnalysisResponse rather than an
                // ApiResponse<Analysis>.
                return _serviceClient.Get<GetAnalysisResponse>(GetAuthUrl(requestUrl)).Response;
            }
            );
        }

        /// <summary>
        /// Gets the analyses in specific states.
        /// </summary>
        /// <param name="states">States for which the analyses are to be returned</param>
        /// <returns>Returns analyses in the specified states</returns>
        public ListResponse<AnalysisCompact> GetAnalyses(IEnumerable<AnalysisState> states)
        {
            return ExecuteWithResult(() =>
            {
                // Each state is sent by its enum name, comma separated, under "States". An empty
                // sequence gives "analyses/?States=". Because the path already holds "?",
                // GetAuthUrl appends the key with "&". A null states throws from Select inside the
                // delegate and surfaces as a MapApiException.
                var requestUrl = String.Format("analyses/?{0}={1}", "States"

                                                                     , String.Join(",",
                                                                                   states.Select(
                                                                                       s => s.ToString())));
                return _serviceClient.Get<ApiResponse<ListResponse<AnalysisCompact>>>(GetAuthUrl(requestUrl)).Response;
            }
                );
        }

        /// <summary>
        /// Reports the status.
        /// </summary>
        /// <param name="analysisId">The analysis id.</param>
        /// <param name="state">The state.</param>
        /// <param name="stateDescription">The state description.</param>
        public void ReportStatus(long analysisId, AnalysisState state, string stateDescription)
        {

            var requestUrl = String.Format("analyses/{0}/state", analysisId);
            Execute(() =>
            {
                // analysisId is sent both in the path and as Id in the body.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl),
                                      new UpdateAnalysisStateRequest { Id = analysisId, State = state, StateDescription = stateDescription });
            }
                );
        }

        /// <summary>
        /// Updates analysis folder
        /// </summary>
        /// <param name="analysisId"></param>
        /// <param name="relativePath">Relative path will be the ("output folder" + "\" + "folder created by pipeline")</param>
        public void UpdateAnalysisFolder(long analysisId, string relativePath)
        {
            var requestUrl = String.Format("analyses/{0}/analysisfolder", analysisId);
            Execute(() =>
            {
                // relativePath is passed unchanged as AnalysisFolder; nothing here joins or checks
                // it.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl),
                                      new UpdateAnalysisFolderRequest { Id = analysisId, AnalysisFolder = relativePath });
            }
            );
        }

        /// <summary>
        /// Gets the module resources.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="offset">The offset.</param>
        /// <returns></returns>
        public ListResponse<ResourceCompact> ListModuleResources(string moduleName, string versionName, int? limit = null, int? offset = null)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("modules/{0}/{1}/resources", moduleName, versionName);

                var queryParams = new Dictionary<string, string>();
                // A null limit or offset adds nothing, so the URL stays bare when neither is
                // given.
                AddListParams(queryParams, limit, offset);
                requestUrl = GetUrlWithParams(requestUrl, queryParams);

                // Paging is added before the auth key, so the key is joined with "&".
                return _serviceClient.Get<ApiResponse<ListResponse<ResourceCompact>>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Gets the modules.
        /// </summary>
        /// <param name="limit">The limit.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="includeInactive"></param>
        /// <returns></returns>
        public ListResponse<ModuleCompact> ListModules(int? limit = null, int? offset = null, bool includeInactive = false)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("modules");

                var queryParams = new Dictionary<string, string>();
                AddListParams(queryParams, limit, offset);

                // A false value sends nothing, rather than "IncludeInactive=false".
                if (includeInactive)
                    queryParams.Add("IncludeInactive", "true");

                requestUrl = GetUrlWithParams(requestUrl, queryParams);

                // The paging and IncludeInactive keys are added before the auth key, so the key is
                // joined with "&".
                return _serviceClient.Get<ApiResponse<ListResponse<ModuleCompact>>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Lists the runs.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="lockedState">The lockedState.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="sortBy"></param>
        /// <param name="sortDir"></param>
        /// <returns></returns>
        public ListResponse<RunCompact> ListRuns(string state = "", string lockedState = "", int? limit = null, int? offset = null, string sortBy=null, string sortDir=null)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = "runs";

                var queryParams = new Dictionary<string, string>();
                AddListParams(queryParams, limit, offset, sortBy, sortDir);

                // A state filter always brings RunActiveStatus=Active with it, so every
                // state-filtered query also asks for active runs. A null or empty state sends
                // neither key.
                if (!string.IsNullOrEmpty(state))
                {
                    queryParams.Add("state", state);
                    queryParams.Add("RunActiveStatus", "Active");
                }
                // A null or empty lockedState sends no RunLockStatus.
                if (!string.IsNullOrEmpty(lockedState))
                {
                    queryParams.Add("RunLockStatus", lockedState);
                }

                requestUrl = GetUrlWithParams(requestUrl, queryParams);

                // The filters are added before the auth key, so the key is joined with "&".
                return _serviceClient.Get<ApiResponse<ListResponse<RunCompact>>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Gets the sample libraries.
        /// </summary>
        /// <param name="sampleId">The sample id.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="offset">The offset.</param>
        /// <returns></returns>
        public ListResponse<Library> ListLibrariesForSample(long sampleId, int? limit = null, int? offset = null)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("samples/{0}/libraries",sampleId);

                var queryParams = new Dictionary<string, string>();
                AddListParams(queryParams, limit, offset);
                requestUrl = GetUrlWithParams(requestUrl, queryParams);

                // Paging is added before the auth key, so the key is joined with "&".
                return _serviceClient.Get<ApiResponse<ListResponse<Library>>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Gets the analysis libraries.
        /// </summary>
        /// <param name="analysisId">The analysis id.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="offset">The offset.</param>
        /// <returns></returns>
        public ListResponse<Library> ListLibrariesForAnalysis(long analysisId, int? limit = null, int? offset = null)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("analyses/{0}/libraries", analysisId);

                var queryParams = new Dictionary<string, string>();
                AddListParams(queryParams, limit, offset);
                requestUrl = GetUrlWithParams(requestUrl, queryParams);

                // Paging is added before the auth key, so the key is joined with "&".
                return _serviceClient.Get<ApiResponse<ListResponse<Library>>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Gets the resource.
        /// </summary>
        /// <param name="resourceId">The resource id.</param>
        /// <returns></returns>
        public Resource GetResource(long resourceId)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("resources/{0}", resourceId);
                // The id fills the path; nothing is checked here.
                return _serviceClient.Get<ApiResponse<Resource>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Creates the resource.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <param name="format">The format.</param>
        /// <param name="value">The value.</param>
        /// <param name="isDefaultForType">if set to <c>true</c> [is default for type].</param>
        /// <param name="isVersionSpecific">if set to <c>true</c> [is version specific].</param>
        /// <returns></returns>
        public Resource CreateResource(string moduleName, string versionName, string name, string type, string format, string value, bool isDefaultForType, bool isVersionSpecific)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("modules/{0}/{1}/resources", moduleName, versionName);

                // This posts to the module version's resources; both flags are sent as given.
                return
                    _serviceClient.Post<ApiResponse<Resource>>(GetAuthUrl(requestUrl), new CreateModuleResourceRequest { Name = name, Type = type, Format = format, Value = value, IsDefaultForType = isDefaultForType, IsVersionSpecific = isVersionSpecific }).Response;
            });
        }

        /// <summary>
        /// Gets the run.
        /// </summary>
        /// <param name="runId">The run id.</param>
        /// <returns></returns>
        public Run GetRun(long runId)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("runs/{0}", runId);
                // The id fills the path; nothing is checked here.
                return _serviceClient.Get<ApiResponse<Run>>(GetAuthUrl(requestUrl)).Response;
            }
            );
        }

        /// <summary>
        /// Gets the run using the href url.
        /// </summary>
        /// <param name="href">The run href url.</param>
        /// <returns></returns>
        public Run GetRun(Uri href)
        {
            return ExecuteWithResult(() =>
            {
                // The href's AbsoluteUri is passed instead of a path relative to ApiUrl. If the
                // href already carries a query, GetAuthUrl appends the key with "&".
                return _serviceClient.Get<ApiResponse<Run>>(GetAuthUrl(href.AbsoluteUri)).Response;
            }
            );
        }

        /// <summary>
        /// Gets the module using the href url.
        /// </summary>
        /// <param name="href">The module href url.</param>
        /// <returns></returns>
        public Module GetModule(Uri href)
        {
            return ExecuteWithResult(() =>
            {
                // Like GetRun(Uri), this passes the href's AbsoluteUri, not a path relative to
                // ApiUrl.
                return _serviceClient.Get<ApiResponse<Module>>(GetAuthUrl(href.AbsoluteUri)).Response;
            }
            );
        }

        /// <summary>
        /// Gets the module.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        public Module GetModule(string moduleName, string versionName)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("modules/{0}/{1}", moduleName, versionName);
                // The module name and version fill the path as given.
                return _serviceClient.Get<ApiResponse<Module>>(GetAuthUrl(requestUrl)).Response;
            }
                );
        }

        /// <summary>
        /// Gets the module indices.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <returns></returns>
        public IEnumerable<Model.Model.IndexSequence> GetModuleIndices(string moduleName, string versionName)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("modules/{0}/{1}/indexsequences", moduleName, versionName);
                // The module name and version fill the path as given.
                return _serviceClient.Get<ApiResponse<IEnumerable<Model.Model.IndexSequence>>>(GetAuthUrl(requestUrl)).Response;
            }
            );
        }

        /// <summary>
        /// Gets the sample.
        /// </summary>
        /// <param name="sampleId">The sample id.</param>
        /// <returns></returns>
        public Sample GetSample(long sampleId)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("samples/{0}", sampleId);
                // The id fills the path; nothing is checked here.
                return _serviceClient.Get<ApiResponse<Sample>>(GetAuthUrl(requestUrl)).Response;
            }
            );
        }

        /// <summary>
        /// Gets the sample.
        /// </summary>
        /// <param name="sampleName">Name of the sample.</param>
        /// <param name="throwNotFoundExc">Whether exception is to be thrown if a sample is not found</param>
        /// <returns></returns>
        public Sample GetSample(string sampleName, bool throwNotFoundExc = false)
        {
            return ExecuteWithResult(() =>
            {
                // The bool renders as "True" or "False" in the query. The flag is only passed on;
                // whether a missing sample throws is decided by the service.
                var requestUrl = String.Format("samples/{0}/byname?ThrowNotFoundExc={1}", sampleName, throwNotFoundExc);
                return _serviceClient.Get<ApiResponse<Sample>>(GetAuthUrl(requestUrl)).Response;
            }
            );
        }

        /// <summary>
        /// Gets the sample using the href url.
        /// </summary>
        /// <param name="href">The sample href url.</param>
        /// <returns></returns>
        public Sample GetSample(Uri href)
        {
            return ExecuteWithResult(() =>
            {
                // Like GetRun(Uri), this passes the href's AbsoluteUri, not a path relative to
                // ApiUrl.
                return _serviceClient.Get<ApiResponse<Sample>>(GetAuthUrl(href.AbsoluteUri)).Response;
            }
            );
        }

        /// <summary>
        /// Gets the user.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <returns></returns>
        public User GetUser(long userId)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("users/{0}", userId);
                // The id fills the path; nothing is checked here.
                return _serviceClient.Get<ApiResponse<User>>(GetAuthUrl(requestUrl)).Response;
            }
                );
        }

        /// <summary>
        /// Gets the current user.
        /// </summary>
        /// <returns></returns>
        public User GetSelf()
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("users/self");
                // This returns the user that the current session or AuthKey belongs to, as
                // resolved by the service.
                return _serviceClient.Get<ApiResponse<User>>(GetAuthUrl(requestUrl)).Response;
            }
                );
        }

        /// <summary>
        /// Creates the results.
        /// </summary>
        /// <param name="analysisId">The analysis id.</param>
        /// <param name="format">The format.</param>
        /// <param name="type">The type.</param>
        /// <param name="value">The value.</param>
        /// <param name="libraryId">The library id.</param>
        /// <returns></returns>
        public Results CreateResults(long analysisId, string format, string type, string value, long? libraryId = null)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("analyses/{0}/results", analysisId);

                // libraryId is optional and defaults to null.
                return _serviceClient.Post<ApiResponse<Results>>(GetAuthUrl(requestUrl), new CreateAnalysisResultRequest { LibraryId = libraryId, Format = format, Type = type, Value = value }).Response;
            });
        }

        /// <summary>
        /// Creates the parameters.
        /// </summary>
        /// <param name="analysisId">The analysis id.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        public IEnumerable<AnalysisParameter> CreateParameters(long analysisId, List<ParameterDto> parameters)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("analyses/{0}/parameters", analysisId);

                // The parameter list is sent as given, in one request.
                return _serviceClient.Post<ApiResponse<IEnumerable<AnalysisParameter>>>(GetAuthUrl(requestUrl), new CreateAnalysisParameterRequest { Parameters = parameters }).Response;
            });
        }

        /// <summary>
        /// Creates the audit trails.
        /// </summary>
        /// <param name="eventName">Name of the event.</param>
        /// <param name="entityType">Type of the entity.</param>
        /// <param name="description">The description.</param>
        /// <param name="auditTrailIcon">The audit trail icon.</param>
        /// <returns></returns>
        public AuditTrail CreateAuditTrail(string eventName, string entityType, string description, AuditTrailIcon auditTrailIcon = AuditTrailIcon.System)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("audittrails");

                // This creates with PUT, whereas the other create methods here use POST.
                // auditTrailIcon defaults to System.
                return _serviceClient.Put<ApiResponse<AuditTrail>>(GetAuthUrl(requestUrl), new CreateAuditTrailRequest { EventName = eventName, AffectedEntityType = entityType, Description = description, Icon = auditTrailIcon }).Response;
            });
        }

        /// <summary>
        /// Creates the libraries.
        /// </summary>
        /// <param name="analysisId">The analysis id.</param>
        /// <param name="libraries">The libraries.</param>
        /// <returns></returns>
        public IEnumerable<Library> CreateLibraries(long analysisId, List<LibraryDto> libraries)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("analyses/{0}/libraries", analysisId);

                // The library list is sent as given, in one request.
                return _serviceClient.Post<ApiResponse<IEnumerable<Library>>>(GetAuthUrl(requestUrl), new CreateLibrariesRequest { Libraries = libraries }).Response;
            });
        }

        /// <summary>
        /// Creates the analysis.
        /// </summary>
        /// <param name="runId">The run id.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <returns></returns>
        public Analysis CreateAnalysis(long runId, string versionName)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("analyses/");

                // The path ends in "/"; runId and versionName travel in the body.
                return _serviceClient.Post<ApiResponse<Analysis>>(GetAuthUrl(requestUrl), new CreateAnalysisRequest { RunId = runId, VersionName = versionName }).Response;
            });
        }

        /// <summary>
        /// Updates the analysis parameters.
        /// </summary>
        /// <param name="analysisId">The analysis id.</param>
        /// <param name="dtos">The dtos.</param>
        public void UpdateAnalysisParameters(long? analysisId, List<AnalysisParameterDto> dtos)
        {
            // analysisId is nullable, and null formats as an empty string, giving
            // "/analyses//parameters/".
            var requestUrl = String.Format("/analyses/{0}/parameters/", analysisId);
            Execute(() =>
            {
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), new UpdateAnalysisParameterRequest { Parameters = dtos });
            });
        }

        /// <summary>
        /// Validates the consumables.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="partNumber">The part number.</param>
        /// <param name="consumableType">Type of the consumable.</param>
        public void ValidateConsumables(string moduleName, string versionName,
                                        string partNumber, string consumableType)
        {
            var requestUrl = String.Format("modules/{0}/{1}/consumables/validate", moduleName, versionName);
            Execute(() =>
            {
                // This is a PUT with the part number and consumable type in the body.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), new ValidateConsumableRequest { PartNumber = partNumber, ConsumableType = consumableType });
            });
        }

        /// <summary>
        /// Updates the active version.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        public void UpdateActiveVersion(string moduleName, string versionName)
        {
            var requestUrl = String.Format("modules/{0}/{1}/active", moduleName, versionName);
            Execute(() =>
            {
                // This is a PUT with a null body; the path alone names the module version.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), null);
            }
                );
        }

        /// <summary>
        /// Deletes the module.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        public Module DeleteModule(string moduleName, string versionName)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("modules/{0}/{1}/delete", moduleName, versionName);
                // The body repeats the module name and version, as WorkflowName and DllVersion.
                return _serviceClient.Put<ApiResponse<Module>>(GetAuthUrl(requestUrl),
                                     new UpdateModuleRequest
                                     { WorkflowName = moduleName, DllVersion = versionName }).Response;
            });
        }

        /// <summary>
        /// Reinstalls the module.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        public Module ReinstallModule(string moduleName, string versionName, bool allowImport, List<KitSetup> kits)
        {
            return ExecuteWithResult(() =>
                {
                    var requestUrl = String.Format("modules/{0}/{1}/reinstall", moduleName, versionName);
                    // The body repeats the module name and version, as WorkflowName and
                    // DllVersion, and adds allowImport and kits as given.
                    return _serviceClient.Put<ApiResponse<Module>>(GetAuthUrl(requestUrl),
                                                                   new ReinstallModuleRequest
                                                                       {
                                                                           WorkflowName = moduleName,
                                                                           DllVersion = versionName,
                                                                           AllowImport = allowImport,
                                                                           Kits = kits
                                                                       }).Response;
                });
        }

        /// <summary>
        /// Updates the state of the run.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="state">The state.</param>
        /// <param name="stateDescription">The state description.</param>
        public void UpdateRunState(long id, RunState state, string stateDescription = "")
        {
            var requestUrl = String.Format("/runs/{0}/state", id);
            Execute(() =>
            {                
                // The state is sent by name via ToString, so renaming a RunState member changes
                // what the service receives.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl),
                                      new UpdateRunStateRequest
                                          {
                                              Id = id,
                                              State = state.ToString(),
                                              StateDescription = stateDescription
                                          });
            }
                );
        }

        /// <summary>
        /// Updates the run metrics.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="clusterCount">The cluster count.</param>
        /// <param name="clusterCountPF">The cluster count pf.</param>
        /// <param name="lastQscoredCycle">The last qscored cycle.</param>
        /// <param name="percentQ30Read1">The percent q30 read1.</param>
        /// <param name="percentQ30Read2">The percent q30 read2.</param>
        public void UpdateRunMetrics(long id, long? clusterCount, long? clusterCountPF,
            int? lastQscoredCycle, float? percentQ30Read1, float? percentQ30Read2)
        {
            var requestUrl = String.Format("/runs/{0}/metrics", id);
            Execute(() =>
            {
                // Nullable metrics are passed through as given, so a null reaches the request
                // unchanged and nothing is defaulted here.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl),
                                      new UpdateRunMetricsRequest
                                          {
                                              Id = id,
                                              ClusterCount = clusterCount,
                                              ClusterCountPF = clusterCountPF,
                                              LastQscoredCycle = lastQscoredCycle,
                                              PercentQ30Read1 = percentQ30Read1,
                                              PercentQ30Read2 = percentQ30Read2
                                          });
            }
                );
        }

        /// <summary>
        /// Updates the reagent and flow cell state.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="state">The state.</param>
        /// <param name="description">The description.</param>
        public void UpdateRunQcState(long id, QcState state, string description)
        {
            var requestUrl = String.Format("/runs/{0}/qcstate", id);
            Execute(() =>
            {
                // The state is sent by name via ToString, so renaming a QcState member changes
                // what the service receives.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl),
                                      new UpdateRunQcStateRequest()
                                          {
                                              Id = id,
                                              QcState = state.ToString(),
                                              QcStateDescription = description
                                          });
            }
                );
        }

        /// <summary>
        /// Creates the sample.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="description">The description.</param>
        /// <returns></returns>
        public Sample CreateSample(string name, string description)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("samples");
                // The name and description travel in the body, not the URL.
                return _serviceClient.Post<ApiResponse<Sample>>(GetAuthUrl(requestUrl), new CreateSampleRequest { Name = name, Description = description }).Response;
            }
                );
        }

        /// <summary>
        /// Creates the file.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="relativePath">The relative path.</param>
        /// <param name="content">The content.</param>
        /// <param name="moduleName"></param>
        /// <param name="versionName"></param>
        /// <param name="forceOverwrite"></param>
        /// <param name="isVersionSpecific"></param>
        /// <param name="type"></param>
        /// <param name="appendToExistingFile"></param>
        /// <returns></returns>
        public FileCompact CreateFile(string name, string relativePath, string content, string moduleName, string versionName, bool forceOverwrite, bool isVersionSpecific = true, bool appendToExistingFile = false, string type = "")
        {
            return ExecuteWithResult(() =>
            {

                // String content goes to ".../files". The byte[] overload sends the same fields to
                // ".../binaryfiles". type defaults to "", and isVersionSpecific defaults to true.
                var requestUrl = String.Format("modules/{0}/{1}/files", moduleName, versionName);

                return
                        _serviceClient.Post<ApiResponse<FileCompact>>(GetAuthUrl(requestUrl), new CreateFileRequest
                        {
                            Name = name,
                            RelativePath = relativePath,
                            Content = content,
                            ForceOverwrite = forceOverwrite,
                            VersionSpecific = isVersionSpecific,
                            AppendToExistingFile = appendToExistingFile,
                            Type = type
                        }).Response;

                
            });
        }

        /// <summary>
        /// Creates the file.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="relativePath">The relative path.</param>
        /// <param name="content">The content.</param>
        /// <param name="moduleName"></param>
        /// <param name="versionName"></param>
        /// <param name="forceOverwrite"></param>
        /// <param name="isVersionSpecific"></param>
        /// <param name="type"></param>
        /// <param name="appendToExistingFile"></param>
        /// <returns></returns>
        public FileCompact CreateFile(string name, string relativePath, byte[] content, string moduleName, string versionName, bool forceOverwrite, bool isVersionSpecific = true, bool appendToExistingFile = false, string type = "")
        {
            return ExecuteWithResult(() =>
            {

                // Byte content goes to ".../binaryfiles". Otherwise this matches the string
                // overload field for field.
                var requestUrl = String.Format("modules/{0}/{1}/binaryfiles", moduleName, versionName);

                return
                        _serviceClient.Post<ApiResponse<FileCompact>>(GetAuthUrl(requestUrl), new CreateBinaryFileRequest
                        {
                            Name = name,
                            RelativePath = relativePath,
                            Content = content,
                            ForceOverwrite = forceOverwrite,
                            VersionSpecific = isVersionSpecific,
                            AppendToExistingFile = appendToExistingFile,
                            Type = type
                        }).Response;

                
            });
        }

        /// <summary>
        /// Gets the File.
        /// </summary>
        /// <param name="fileId">The file id</param>
        /// <returns>Returns the file.</returns>
        public Model.Model.File GetFile(long fileId)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("files/{0}", fileId);
                // The id fills the path; nothing is checked here.
                return _serviceClient.Get<ApiResponse<Model.Model.File>>(GetAuthUrl(requestUrl)).Response;
            }
            );
        }

        /// <summary>
        /// Gets a Binary File.
        /// </summary>
        /// <param name="fileId">The file id</param>
        /// <param name="startPosition"></param>
        /// <param name="sizeRequested"></param>
        /// <returns></returns>
        public BinaryFile GetBinaryFile(long fileId, long startPosition, int sizeRequested)
        {
            return ExecuteWithResult(() =>
            {
                // Both range values go in the query as given. For example, file 4, start 0 and
                // size 1024 give "binaryfiles/4/?StartPosition=0&SizeRequested=1024". GetAuthUrl
                // then appends the key with "&".
                var requestUrl = String.Format("binaryfiles/{0}/?StartPosition={1}&SizeRequested={2}", fileId, startPosition, sizeRequested);
                // The whole query is built in the format string above, so GetUrlWithParams is not
                // used here.
                return _serviceClient.Get<ApiResponse<BinaryFile>>(GetAuthUrl(requestUrl)).Response;
            }
            );
        }

        /// <summary>
        /// Gets the List of module files.
        /// </summary>
        /// <param name="moduleName">Name of the module</param>
        /// <returns>Returns the file list.</returns>
        public ListResponse<FileCompact> GetFiles(string moduleName)
        {
            return ExecuteWithResult(() =>
            {
                // The path names only the module, not a version.
                var requestUrl = String.Format("modules/{0}/files", moduleName);
                return _serviceClient.Get<ApiResponse<ListResponse<FileCompact>>>(GetAuthUrl(requestUrl)).Response;
            }
            );
        }

        /// <summary>
        /// Creates the run.
        /// </summary>
        /// <param name="experimentName">Name of the experiment.</param>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="read1Cycles">The cycles.</param>
        /// <param name="read2Cycles"></param>
        /// <param name="index1Cycles"></param>
        /// <param name="index2Cycles"></param>
        /// <param name="chemistryType">Type of the chemistry.</param>
        /// <param name="hasRead1CustomPrimer"></param>
        /// <param name="hasRead2CustomPrimer"></param>
        /// <param name="hasIndex1CustomPrimer"></param>
        /// <param name="hasIndex2CustomPrimer"></param>
        /// <returns></returns>
        public Run CreateRun(string experimentName, string moduleName, string versionName, int read1Cycles, int read2Cycles, int index1Cycles, int index2Cycles, string chemistryType, bool hasRead1CustomPrimer = false, bool hasRead2CustomPrimer = false, bool hasIndex1CustomPrimer = false, bool hasIndex2CustomPrimer = false)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("runs");

                // The cycle counts and custom-primer flags map one to one onto CreateRunRequest.
                // The primer flags default to false.
                return _serviceClient.Post<ApiResponse<Run>>(GetAuthUrl(requestUrl), new CreateRunRequest { ExperimentName = experimentName, Module = moduleName, ModuleVersion = versionName, Index1Cycles = index1Cycles, Index2Cycles = index2Cycles, Read1Cycles = read1Cycles, Read2Cycles = read2Cycles, ChemistryType = chemistryType, HasRead1CustomPrimer = hasRead1CustomPrimer, HasRead2CustomPrimer = hasRead2CustomPrimer, HasIndex1CustomPrimer = hasIndex1CustomPrimer, HasIndex2CustomPrimer = hasIndex2CustomPrimer }).Response;
            });
        }

         /// <summary>
        /// Sets up a run, sample and batch library under that run
        /// </summary>
        /// <param name="experimentName">Name of the experiment.</param>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="read1Cycles">The reads 1 cycles</param>
        /// <param name="read2Cycles">The reads 2 cycles.</param>
        /// <param name="index1Cycles">The index 1 cycles.</param>
        /// <param name="index2Cycles">The index 2 cycles.</param>
        /// <param name="chemistryType">Type of the chemistry.</param>
        /// <param name="kitId">The Kit Id</param>
        /// <param name="samples">One sample per run is currently supported.</param>
        /// <param name="libraries">The Libraries</param>
        /// <param name="parameters">Analysis specific parameters.</param>
        /// <param name="dontAppendAnalysisId">Analysis folders are usually appended with the analysis id by default (if you don't use this flag). Set this flag to true to disable appending the analysis id to the folder.</param>
        /// <returns></returns>
        public Run RunSetup(string experimentName, string moduleName, string versionName, int read1Cycles,
            int read2Cycles, int index1Cycles, int index2Cycles, string chemistryType, long kitId, 
            List<SampleDto> samples, List<LibraryDto> libraries, List<AnalysisParameterDto> parameters,
            bool dontAppendAnalysisId)
        {
            return ExecuteWithResult(() =>
                {
                    var requestUrl = String.Format("runs/fullsetup");
                    // The run, samples, libraries and parameters all go in one request to
                    // "runs/fullsetup".
                    return _serviceClient.Post<ApiResponse<Run>>(GetAuthUrl(requestUrl), 
                        new RunSetupRequest
                        {
                            ExperimentName = experimentName,
                            Module = moduleName,
                            ModuleVersion = versionName,
                            Index1Cycles = index1Cycles,
                            Index2Cycles = index2Cycles,
                            Read1Cycles = read1Cycles,
                            Read2Cycles = read2Cycles,
                            ChemistryType = chemistryType,
                            KitId = kitId,
                            Samples = samples,
                            Libraries = libraries,
                            Parameters = parameters,
                            DontAppendAnalysisId = dontAppendAnalysisId
                        })
                        .Response;
                });
        }

        /// <summary>
        /// Sets up an analysis for an existing run
        /// </summary>
        /// <param name="runId">The Run Id</param>
        /// <param name="versionName"></param>
        /// <param name="kitId">The kit id</param>
        /// <param name="samples">One sample per run is currently supported</param>
        /// <param name="libraries">The Libraries</param>
        /// <param name="parameters">Analysis specific parameters.</param>
        /// <param name="dontAppendAnalysisId">Analysis folders are usually appended with the analysis id by default (if you don't use this flag). Set this flag to true to disable appending the analysis id to the folder.</param>
        /// <returns>The Analysis created</returns>
        public Analysis RequeueAnalysis(long runId, string versionName,
                                    long kitId, List<SampleDto> samples, List<LibraryDto> libraries,
                                    List<AnalysisParameterDto> parameters, bool dontAppendAnalysisId)
        {
            return ExecuteWithResult(() =>
                {
                    var requestUrl = String.Format("analyses/fullsetup");
                    // This posts to "analyses/fullsetup" for an existing run. Unlike RunSetup, it
                    // sends no module name, cycles or chemistry; runId and versionName name what
                    // to run.
                    return _serviceClient.Post<ApiResponse<Analysis>>(GetAuthUrl(requestUrl),
                        new RequeueAnalysisRequest
                            {
                                RunId = runId,
                                VersionName = versionName,
                                KitId = kitId,
                                Samples = samples,
                                Libraries = libraries,
                                Parameters = parameters, DontAppendAnalysisId = dontAppendAnalysisId
                            }).Response;
                });
        }

        /// <summary>
        /// Edits run set up by editing run, samples and batch libraries under that run.
        /// </summary>
        /// <param name="runId">Run id of the run.</param>
        /// <param name="read1Cycles">Number of cycles in first sequencing pass.</param>
        /// <param name="read2Cycles">Number of cycles in second sequencing pass.</param>
        /// <param name="index1Cycles">Number of cycles in first indexing pass.</param>
        /// <param name="index2Cycles">Number of cycles in second indexing pass.</param>
        /// <param name="experimentName">Name of experiment.</param>
        /// <param name="description">Description of run.</param>
        /// <param name="kitId">The kit id of the module kit.</param>
        /// <param name="hasRead1CustomPrimer">Does Read 1 have Custom Primer.</param>
        /// <param name="hasRead2CustomPrimer">Does Read 2 have Custom Primer.</param>
        /// <param name="hasIndex1CustomPrimer">Does Index 1 have Custom Primer.</param>
        /// <param name="hasIndex2CustomPrimer">Does Index 2 have Custom Primer.</param>
        /// <param name="samples">The list of samples.</param>
        /// <param name="libraries">The List of libraries.</param>
        /// <param name="parameters">Analysis specific parameters.</param>
        /// <param name="dontAppendAnalysisId">Analysis folders are usually appended with the analysis id by default (if you don't use this flag). Set this flag to true to disable appending the analysis id to the folder.</param>
        /// <returns>Returns the edited run.</returns>
        public Run EditRun(long runId, int read1Cycles, int read2Cycles,
            int index1Cycles, int index2Cycles, string experimentName,
            string description, long kitId, bool hasRead1CustomPrimer,
            bool hasRead2CustomPrimer, bool hasIndex1CustomPrimer, bool hasIndex2CustomPrimer,
            List<SampleDto> samples, List<LibraryDto> libraries, List<AnalysisParameterDto> parameters, bool dontAppendAnalysisId)
        {
            return ExecuteWithResult(() =>
                {
                    var requestUrl = String.Format("runs/fulleditsetup");
                    // The whole setup, including samples, libraries and parameters, goes in one
                    // POST. UpdateRun, by contrast, sends only the run fields with PUT.
                    return _serviceClient.Post<ApiResponse<Run>>(GetAuthUrl(requestUrl), 
                        new EditRunSetupRequest
                            {
                                RunId = runId,
                                Read1Cycles = read1Cycles,
                                Read2Cycles = read2Cycles,
                                Index1Cycles = index1Cycles,
                                Index2Cycles = index2Cycles,
                                ExperimentName = experimentName,
                                RunDescription = description,
                                KitId = kitId,
                                HasRead1CustomPrimer = hasRead1CustomPrimer,
                                HasRead2CustomPrimer = hasRead2CustomPrimer,
                                HasIndex1CustomPrimer = hasIndex1CustomPrimer,
                                HasIndex2CustomPrimer = hasIndex2CustomPrimer,
                                Samples = samples,
                                Libraries = libraries,
                                Parameters = parameters,
                                DontAppendAnalysisId = dontAppendAnalysisId
                            }).Response;
                });
        }

        /// <summary>
        /// Starts the run.
        /// </summary>
        /// <param name="runId">The ID of the run to start.</param>
        /// <param name="name">The user provided run name.</param>
        /// <param name="flowcellBarcode">The Flow Cell barcode.</param>
        /// <param name="flowcellPartNumber">The Flow Cell part number.</param>
        /// <param name="flowcellLotNumber">The Flow Cell lot number.</param>
        /// <param name="flowcellExpirationDate">The Flow Cell expiration date.</param>
        /// <param name="pr2Barcode">The PR2 barcode.</param>
        /// <param name="pr2PartNumber">The PR2 part number.</param>
        /// <param name="pr2LotNumber">The PR2 lot number.</param>
        /// <param name="pr2ExpirationDate">The PR2 expiration date.</param>
        /// <param name="reagentBarcode">The reagent barcode.</param>
        /// <param name="reagentPartNumber">The reagent part number.</param>
        /// <param name="reagentLotNumber">The reagent lot number.</param>
        /// <param name="reagentExpirationDate">The reagent expiration date.</param>
        /// <param name="instrumentName">The instrument serial number.</param>
        /// <param name="runFolder">The run folder.</param>
        /// <param name="chemistryVersion">The chemistry version.</param>
        /// <param name="outputFolder">An alternative output folder to use. If not specified, the module's output folder is used.</param>
        /// <param name="consumables">Additional consumables (NextSeq only).</param>
        /// <param name="sampleSheetDirectory">The directory where the SampleSheet.csv is located.</param>
        /// <param name="maxClustersPerTile">The MaxClustersPerTile</param>
        /// <param name="numberOfTiles">The NumberOfTiles</param>
        public void StartRun(long runId, string name, string flowcellBarcode,
            string flowcellPartNumber, string flowcellLotNumber,
            DateTime flowcellExpirationDate, string pr2Barcode, string pr2PartNumber,
            string pr2LotNumber, DateTime pr2ExpirationDate, string reagentBarcode,
            string reagentPartNumber, string reagentLotNumber, DateTime reagentExpirationDate,
            string instrumentName, string runFolder, short chemistryVersion, string outputFolder = "",
            List<ConsumableDto> consumables = null, string sampleSheetDirectory = "",
            long maxClustersPerTile = 0, int numberOfTiles = 0)
        {
            Execute(() =>
            {
                var requestUrl = String.Format("runs/{0}/start", runId);
                // With the defaults, consumables is null, outputFolder and sampleSheetDirectory
                // are "", and maxClustersPerTile and numberOfTiles are 0. All of these are sent as
                // they stand.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), new StartRunRequest
                {
                    Id = runId,
                    Name = name,
                    InstrumentName = instrumentName,
                    FlowcellBarcode = flowcellBarcode,
                    FlowcellExpirationDate = flowcellExpirationDate,
                    FlowcellLotNumber = flowcellLotNumber,
                    FlowcellPartNumber = flowcellPartNumber,
                    ReagentBarcode = reagentBarcode,
                    ReagentExpirationDate = reagentExpirationDate,
                    ReagentLotNumber = reagentLotNumber,
                    ReagentPartNumber = reagentPartNumber,
                    PR2Barcode = pr2Barcode,
                    PR2ExpirationDate = pr2ExpirationDate,
                    PR2LotNumber = pr2LotNumber,
                    PR2PartNumber = pr2PartNumber,
                    RunFolder = runFolder,
                    ChemistryVersion = chemistryVersion,
                    OutputFolder = outputFolder,
                    Consumables = consumables,
                    SampleSheetDirectory = sampleSheetDirectory,
                    MaxClustersPerTile = maxClustersPerTile,
                    NumberOfTiles = numberOfTiles
                });
            });
        }


        /// <summary>
        /// Create a new module.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="displayName">Name of display</param>
        /// <param name="description">Description</param>
        /// <param name="rtaVersion">rta version</param>
        /// <param name="chemistryType">Chemistry Type.</param>
        /// <param name="outputFolder">Output Folder</param>
        /// <param name="defaultRead1Length">Default Read 1 Length</param>
        /// <param name="defaultRead2Length">Default Read 2 Length</param>
        /// <param name="defaultIndex1Length">Default Index 1 Length</param>
        /// <param name="defaultIndex2Length">Default Index 2 Length</param>
        /// <param name="directoryName">Directory Name</param>
        /// <param name="dllfilepath">Dll File Path</param>
        /// <param name="sequences">Index Sequences</param>
        /// <param name="regulatoryMode">Regulatory mode</param>
        /// <param name="instrumentTypes">Instrument types</param>
        /// <param name="supportedKits">Kits to support</param>
        ///<param name="allowImport">Allow import of module with same name and version to overwrite.</param>
        public Module CreateModule(string moduleName,
            string versionName,
            string displayName,
            string description,
            string rtaVersion,
            string chemistryType,
            string outputFolder,
            int defaultRead1Length,
            int defaultRead2Length,
            int defaultIndex1Length,
            int defaultIndex2Length,
            string directoryName,
            string dllfilepath,
            List<RequestResponse.IndexSequence> sequences,
            string regulatoryMode,
            string instrumentTypes,
            List<string> supportedKits,
            bool allowImport)
        {
            return ExecuteWithResult(() =>
                {
                    var requestUrl = String.Format("modules");
                    // Every module field is posted to "modules" in one request.
                    return
                        _serviceClient.Post<ApiResponse<Module>>(GetAuthUrl(requestUrl),
                                          new CreateModuleRequest
                                              {
                                                  ModuleName = moduleName,
                                                  VersionName = versionName,
                                                  DisplayName = displayName,
                                                  Description = description,
                                                  RtaVersion = rtaVersion,
                                                  ChemistryType = chemistryType,
                                                  OutputFolderLocation = outputFolder,
                                                  DefaultRead1Length = defaultRead1Length,
                                                  DefaultRead2Length = defaultRead2Length,
                                                  DefaultIndex1Length = defaultIndex1Length,
                                                  DefaultIndex2Length = defaultIndex2Length,
                                                  DirectoryName = directoryName,
                                                  DllFileName = dllfilepath,
                                                  IndexSequences = sequences,
                                                  SupportedKits = supportedKits,
                                                  ModuleRegulatoryMode = regulatoryMode,
                                                  ModuleInstrumentTypes = instrumentTypes,
                                                  AllowImport = allowImport
                                              }).Response;
                }
                );
        }

        /// <summary>
        /// Create a new module version.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="description">Description</param>
        /// <param name="rtaVersion">rta version</param>
        /// <param name="chemistryType">Chemistry Type.</param>
        /// <param name="outputFolder">Output Folder</param>
        /// <param name="defaultRead1Length">Default Read 1 Length</param>
        /// <param name="defaultRead2Length">Default Read 2 Length</param>
        /// <param name="defaultIndex1Length">Default Index 1 Length</param>
        /// <param name="defaultIndex2Length">Default Index 2 Length</param>
        /// <param name="dllfilepath">Dll File Path</param>
        /// <param name="sequences">Index Sequences</param>
        /// <param name="supportedKits">Kits to support</param>
        ///<param name="allowImport">Allow import of module with same name and version to overwrite.</param>
        public Module CreateModuleVersion(string moduleName,
            string versionName,
            string description,
            string rtaVersion,
            string chemistryType,
            string outputFolder,
            int defaultRead1Length,
            int defaultRead2Length,
            int defaultIndex1Length,
            int defaultIndex2Length,
            string dllfilepath,
            List<RequestResponse.IndexSequence> sequences,
            List<string> supportedKits,
            bool allowImport)
        {
            return ExecuteWithResult(() =>
            {
                // This posts to "modules/{moduleName}" rather than "modules". It leaves
                // DisplayName, DirectoryName, ModuleRegulatoryMode and ModuleInstrumentTypes unset
                // on the CreateModuleRequest, which CreateModule fills.
                var requestUrl = String.Format("modules/{0}", moduleName);
                return
                    _serviceClient.Post<ApiResponse<Module>>(GetAuthUrl(requestUrl),
                                      new CreateModuleRequest
                                      {
                                          ModuleName = moduleName,
                                          VersionName = versionName,
                                          Description = description,
                                          RtaVersion = rtaVersion,
                                          ChemistryType = chemistryType,
                                          OutputFolderLocation = outputFolder,
                                          DefaultRead1Length = defaultRead1Length,
                                          DefaultRead2Length = defaultRead2Length,
                                          DefaultIndex1Length = defaultIndex1Length,
                                          DefaultIndex2Length = defaultIndex2Length,
                                          DllFileName = dllfilepath,
                                          IndexSequences = sequences,
                                          SupportedKits = supportedKits,
                                          AllowImport = allowImport
                                      }).Response;
            }
                );
        }

        /// <summary>
        /// Create a Kit.
        /// </summary>
        /// <param name="kitName">Name of the kit.</param>
        /// <param name="description">Description.</param>
        /// <param name="indexStrategy">Index Strategy</param>
        /// <param name="readType">Read Type</param>
        /// <param name="defaultReadLength1">Default Read Length 1</param>
        /// <param name="defaultReadLength2">Default Read Length 2</param>
        /// <param name="supportedModules">Supported Modules</param>
        /// <param name="indices">Supported Indices</param>
        public Kit CreateKit(string kitName,
            string description,
            string indexStrategy,
            string readType,
            int defaultReadLength1,
            int defaultReadLength2,
            List<string> supportedModules,
            List<RequestResponse.IndexSequence> indices)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("kits");
                // The kit fields are posted to "kits" as given.
                return
                    _serviceClient.Post<ApiResponse<Kit>>(GetAuthUrl(requestUrl),
                                      new CreateKitRequest
                                      {
                                          Name = kitName,
                                          Description = description,
                                          IndexStrategy = indexStrategy,
                                          ReadType = readType,
                                          DefaultReadLength1 = defaultReadLength1,
                                          DefaultReadLength2 = defaultReadLength2,
                                          SupportedModules = supportedModules,
                                          SupportedIndices = indices
                                      }).Response;
            });
        }

        /// <summary>
        /// Kits the setup.
        /// </summary>
        /// <param name="kitName">Name of the kit.</param>
        /// <param name="description">The description.</param>
        /// <param name="indexStrategy">The index strategy.</param>
        /// <param name="readType">Type of the read.</param>
        /// <param name="defaultReadLength1">The default read length1.</param>
        /// <param name="defaultReadLength2">The default read length2.</param>
        /// <param name="supportedModules">The supported modules.</param>
        /// <param name="indices">The indices.</param>
        /// <param name="resources">The resources.</param>
        /// <returns></returns>
        public Kit KitSetup(string kitName, string description,
                            string indexStrategy,
                            string readType, int defaultReadLength1,
                            int defaultReadLength2,
                            List<string> supportedModules,
                            List<RequestResponse.IndexSequence> indices, List<KitResource> resources)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("kits/fullsetup");
                // This is the full-setup variant of CreateKit. It posts to "kits/fullsetup" and
                // adds resources to the same fields.
                return
                    _serviceClient.Post<ApiResponse<Kit>>(GetAuthUrl(requestUrl),
                                      new KitSetupRequest
                                      {
                                          Name = kitName,
                                          Description = description,
                                          IndexStrategy = indexStrategy,
                                          ReadType = readType,
                                          DefaultReadLength1 = defaultReadLength1,
                                          DefaultReadLength2 = defaultReadLength2,
                                          SupportedModules = supportedModules,
                                          SupportedIndices = indices,
                                          Resources = resources
                                      }).Response;
            });
        }

        /// <summary>
        /// Updates the kit.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="kitName">Name of the kit.</param>
        /// <param name="description">The description.</param>
        /// <param name="indexStrategy">The index strategy.</param>
        /// <param name="readType">Type of the read.</param>
        /// <param name="defaultReadLength1">The default read length1.</param>
        /// <param name="defaultReadLength2">The default read length2.</param>
        /// <param name="supportedModules">The supported modules.</param>
        /// <param name="indices">The indices.</param>
        /// <param name="resources">The resources.</param>
        public Kit UpdateKit(long id, string kitName, string description,
                             string indexStrategy,
                             string readType, int defaultReadLength1,
                             int defaultReadLength2,
                             List<string> supportedModules,
                             List<RequestResponse.IndexSequence> indices, List<KitResource> resources)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("kits/{0}", id);
                // This is a PUT to "kits/{id}" with id repeated in the body. It carries the same
                // fields as KitSetup.
                return
                    _serviceClient.Put<ApiResponse<Kit>>(GetAuthUrl(requestUrl),
                                     new KitUpdateRequest
                                         {
                                             Id = id,
                                             Name = kitName,
                                             Description = description,
                                             IndexStrategy = indexStrategy,
                                             ReadType = readType,
                                             DefaultReadLength1 = defaultReadLength1,
                                             DefaultReadLength2 = defaultReadLength2,
                                             SupportedModules = supportedModules,
                                             SupportedIndices = indices,
                                             Resources = resources
                                         }).Response;
            });
        }

        /// <summary>
        /// Create a Kit Resource.
        /// </summary>
        /// <param name="kitId">The Kit Id.</param>
        /// <param name="resourceName">Name of the resource.</param>
        /// <param name="type">Resource Type.</param>
        /// <param name="format">Resource Format.</param>
        /// <param name="value">Resource Value.</param>
        public Resource CreateKitResource(long kitId, string resourceName, string type, string format, string value)
        {
            return ExecuteWithResult(() =>
            {
                // kitId is sent both in the path and as Id in the body.
                var requestUrl = String.Format("kits/{0}/resources", kitId);
                return _serviceClient.Post<ApiResponse<Resource>>(GetAuthUrl(requestUrl),
                                                                  new CreateKitResourceRequest
                                                                      {
                                                                          Id = kitId,
                                                                          Name = resourceName,
                                                                          Type = type,
                                                                          Format = format,
                                                                          Value = value
                                                                      }).Response;
            });
        }

        /// <summary>Gets the kit resource.
        /// </summary>
        /// <param name="kitId">The kit id.</param>
        /// <returns></returns>
        public IEnumerable<KitResources> GetKitResource(string kitId)
        {
            return ExecuteWithResult(() =>
            {
                // kitId is a string here and goes into the path as given.
                var requestUrl = String.Format("kits/{0}/resources", kitId);
                return
                    _serviceClient.Get<ApiResponse<IEnumerable<KitResources>>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Gets the kit by name.
        /// </summary>
        /// <param name="kitName">Name of the kit.</param>
        /// <returns></returns>
        public ListResponse<KitCompact> GetKitByName(string kitName)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("kits");

                var queryParams = new Dictionary<string, string>();
                // kitName is added even when null or empty, which gives "kits?KitName=".
                queryParams.Add("KitName", kitName);

                requestUrl = GetUrlWithParams(requestUrl, queryParams);

                // The query is added before the auth key, so the key is joined with "&".
                return _serviceClient.Get<ApiResponse<ListResponse<KitCompact>>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Gets a list of kits that support the specified module.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <returns></returns>
        public ListResponse<KitCompact> GetListKitsForModule(string moduleName)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("kits");

                var queryParams = new Dictionary<string, string>();
                // moduleName is added even when null or empty, which gives "kits?ModuleName=".
                queryParams.Add("ModuleName", moduleName);

                requestUrl = GetUrlWithParams(requestUrl, queryParams);

                // The query is added before the auth key, so the key is joined with "&".
                return _serviceClient.Get<ApiResponse<ListResponse<KitCompact>>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Gets the kit indices.
        /// </summary>
        /// <param name="kitId">The kit id.</param>
        /// <returns></returns>
        public IEnumerable<Model.Model.IndexSequence> GetKitIndices(string kitId)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("kits/{0}/indexsequences", kitId);
                // kitId is a string and goes into the path as given.
                return _serviceClient.Get<ApiResponse<IEnumerable<Model.Model.IndexSequence>>>(GetAuthUrl(requestUrl)).Response;
            }
            );
        }

        /// <summary>
        /// Updates the run.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="read1Cycles">The read1 cycles.</param>
        /// <param name="read2Cycles">The read2 cycles.</param>
        /// <param name="index1Cycles">The index1 cycles.</param>
        /// <param name="index2Cycles">The index2 cycles.</param>
        /// <param name="experimentName">Name of the experiment.</param>
        /// <param name="description">The description.</param>
        /// <param name="hasRead1CustomPrimer"></param>
        /// <param name="hasRead2CustomPrimer"></param>
        /// <param name="hasIndex1CustomPrimer"></param>
        /// <param name="hasIndex2CustomPrimer"></param>
        /// <returns></returns>
        public Run UpdateRun(long id, int read1Cycles, int read2Cycles,
                                int index1Cycles, int index2Cycles, string experimentName,
                                string description, bool hasRead1CustomPrimer, bool hasRead2CustomPrimer, bool hasIndex1CustomPrimer, bool hasIndex2CustomPrimer)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("runs/{0}", id);
                // This sends the same run fields as EditRun but without the kit, samples,
                // libraries or parameters.
                return _serviceClient.Put<ApiResponse<Run>>(GetAuthUrl(requestUrl), new UpdateRunRequest
                                                          {
                                                              Id = id,
                                                              Read1Cycles = read1Cycles,
                                                              Read2Cycles = read2Cycles,
                                                              Index1Cycles = index1Cycles,
                                                              Index2Cycles = index2Cycles,
                                                              ExperimentName = experimentName,
                                                              Description = description,
                                                              HasRead1CustomPrimer = hasRead1CustomPrimer,
                                                              HasRead2CustomPrimer = hasRead2CustomPrimer,
                                                              HasIndex1CustomPrimer = hasIndex1CustomPrimer,
                                                              HasIndex2CustomPrimer = hasIndex2CustomPrimer
                                                          }).Response;
            });
        }

        /// <summary>
        /// Sets the output folder.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="outputFolder">The output folder.</param>
        public void SetOutputFolder(long id, string outputFolder)
        {
            Execute(() =>
            {
                var requestUrl = String.Format("runs/{0}/outputfolder", id);
                // id is sent both in the path and as Id in the body.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), new SetOutputFolder
                {
                    Id = id,
                    OutputFolder = outputFolder
                });
            });
        }

        /// <summary>
        /// Locks the run.
        /// </summary>
        /// <param name="id">The run id.</param>
        /// <returns>The lock token.</returns>
        public string LockRun(long id)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("runs/{0}/lock", id);
                // This is a PUT with no body. The returned token is the value UnlockRun expects as
                // lockToken.
                var result = _serviceClient.Put<ApiResponse<string>>(GetAuthUrl(requestUrl), null).Response;
                return result;

            })
                ;
        }

        /// <summary>
        /// Unlocks the run.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="lockToken">The lock token.</param>
        public void UnlockRun(long id, string lockToken)
        {
            var requestUrl = String.Format("runs/{0}/unlock", id);
            Execute(() =>
            {
                // lockToken travels in the body as LockRunToken. Pass the value that LockRun
                // returned for the same run.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), new UnlockRun
                {
                    Id = id,
                    LockRunToken = lockToken
                });
            }
            );
        }

        /// <summary>
        /// Gets the feature.
        /// </summary>
        /// <param name="featureName">Name of the feature.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="sortBy">The sort column.</param>
        /// <param name="sortDir">The sort direction.</param>
        /// <returns></returns>
        public ListResponse<global::Ralnedex.MAP.Api.Model.Model.Feature> GetFeatures( string featureName ="", int? limit = null, int? offset = null, string sortBy = null, string sortDir = null)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("features");

                var queryParams = new Dictionary<string, string>();

                AddListParams(queryParams, limit, offset, sortBy, sortDir);

                // A null or empty featureName, the default, sends no Name filter.
                if (!string.IsNullOrEmpty(featureName))
                {
                    queryParams.Add("Name", featureName);
                }
                
                requestUrl = GetUrlWithParams(requestUrl, queryParams);

                // The filters are added before the auth key, so the key is joined with "&".
                return _serviceClient.Get<ApiResponse<ListResponse<global::Ralnedex.MAP.Api.Model.Model.Feature>>>(GetAuthUrl(requestUrl)).Response;
            });
        }

        /// <summary>
        /// Updates the analysis result.
        /// </summary>
        /// <param name="analysisResultId">The analysis result id.</param>
        /// <param name="format">The format.</param>
        /// <param name="type">The type.</param>
        /// <param name="value">The value.</param>
        /// <param name="libraryId">The library id.</param>
        public void UpdateAnalysisResult(long analysisResultId, string format, string type, string value, long? libraryId = null)
        {
            var requestUrl = String.Format("analyses/{0}/results", analysisResultId);
            // analysisResultId fills the path placeholder, and the body carries the result fields.
            Execute(() =>
            {
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), new UpdateAnalysisRequest
                {
                    LibraryId = libraryId,
                    Format = format,
                    Type = type,
                    Value = value
                });
            }
            );
        }

        /// <summary>
        /// Validates the module file.
        /// </summary>
        /// <param name="fileType">Type of the file.</param>
        /// <param name="fileId">The file id.</param>
        /// <param name="runId">The run id.</param>
        /// <returns></returns>
        public bool ValidateModuleFile(string fileType, long fileId, long runId)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("files/{0}/validate", fileId);
                // This sends the same body as ValidateModuleFileEx but gets back only a bool.
                return _serviceClient.Put<ApiResponse<bool>>(GetAuthUrl(requestUrl), new ValidateModuleFileRequest { FileType = fileType, RunId = runId }).Response;
            }
            );
        }

        /// <summary>
        /// Validates the module file and returns the validation results in ModuleFileResult object
        /// </summary>
        /// <param name="fileType">Type of the file.</param>
        /// <param name="fileId">The file id.</param>
        /// <param name="runId">The run id.</param>
        /// <returns>Validation status and messages</returns>
        public ModuleFileResult ValidateModuleFileEx(string fileType, long fileId, long runId)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("files/{0}/validateex", fileId);
                // This sends the same body as ValidateModuleFile but to "validateex", and returns
                // a ModuleFileResult instead of a bool.
                return _serviceClient.Put<ApiResponse<ModuleFileResult>>(GetAuthUrl(requestUrl), new ValidateModuleFileRequest { FileType = fileType, RunId = runId }).Response;
            }
            );
        }

        /// <summary>
        /// Adds the inter op metrics to run.
        /// </summary>
        /// <param name="runId">The run id.</param>
        /// <param name="metrics">The metrics.</param>
        /// <returns></returns>
        public Run AddInteropMetricsToRun(long runId, List<InterOpMetric> metrics)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("runs/{0}/interopmetrics", runId);
                // This uses PUT and returns the Run as the service holds it after the metrics are
                // added.
                return _serviceClient.Put<ApiResponse<Run>>(GetAuthUrl(requestUrl), new AddInterOpMetrics { Id = runId, InterOpMetrics = metrics }).Response;
            }
            );
        }

        /// <summary>
        /// Imports the sample sheet for the run
        /// </summary>
        /// <param name="fileName">Name of the sample sheet file.</param>
        /// <param name="fileContent">Content of the sample sheet file.</param>
        /// <returns></returns>
        public Model.Model.SampleSheetImportResult ImportSampleSheet(string fileName, string fileContent)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("runs/samplesheetimport");
                // The file name and content are posted in the body.
                return _serviceClient.Post<ApiResponse<Model.Model.SampleSheetImportResult>>(GetAuthUrl(requestUrl),
                                                                                             new SampleSheetImportRequest { FileName = fileName, FileContent = fileContent }).Response;
            }
                );
        }

        /// <summary>
        /// Stages the run.
        /// </summary>
        /// <param name="experimentName">Name of the experiment.</param>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="read1Cycles">The reads 1 cycles</param>
        /// <param name="read2Cycles">The reads 2 cycles.</param>
        /// <param name="index1Cycles">The index 1 cycles.</param>
        /// <param name="index2Cycles">The index 2 cycles.</param>
        /// <param name="chemistryType">Type of the chemistry.</param>
        /// <param name="kitId">The Kit Id</param>
        /// <param name="samples">Samples for demux</param>
        /// <param name="libraries">Libraries for demux</param>
        /// <param name="parameters">Parameters for rta</param>
        /// <param name="dontAppendAnalysisId">Analysis folders are usually appended with the analysis id by default (if you don't use this flag). Set this flag to true to disable appending the analysis id to the folder.</param>
        /// <returns></returns>
        public Run StageRun(string experimentName, string moduleName, string versionName, int read1Cycles,
             int read2Cycles, int index1Cycles, int index2Cycles, string chemistryType, long kitId,
             List<SampleDto> samples, List<LibraryDto> libraries, List<AnalysisParameterDto> parameters, bool dontAppendAnalysisId)
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("runs/fullsetup");
                // This uses the same endpoint and body as RunSetup, except that IsStaged is true.
                return _serviceClient.Post<ApiResponse<Run>>(GetAuthUrl(requestUrl),
                    new RunSetupRequest
                    {
                        ExperimentName = experimentName,
                        Module = moduleName,
                        ModuleVersion = versionName,
                        Index1Cycles = index1Cycles,
                        Index2Cycles = index2Cycles,
                        Read1Cycles = read1Cycles,
                        Read2Cycles = read2Cycles,
                        ChemistryType = chemistryType,
                        KitId = kitId,
                        Samples = samples,
                        Libraries = libraries,
                        Parameters = parameters,
                        DontAppendAnalysisId = dontAppendAnalysisId,
                        IsStaged = true
                    })
                    .Response;
            }
            );
        }

        /// <summary>
        /// Deletes a staged analysis and run by id
        /// </summary>
        /// <param name="runId">The run id.</param>
        public void DeleteStagedRun(long runId)
        {

            Execute(() =>
            {
                var requestUrl = String.Format("runs/{0}/deletestaged", runId);
                // This is a PUT with no body; the run id in the path is all the service receives.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), null);

            }
            );
        }

        /// <summary>
        /// Executes an action with a lambda handler that handles transient failures, exceptions and retries
        /// </summary>
        /// <param name="action">Action to perform.</param>
        /// <exception cref="MapApiException">Thrown if there was a failure after retries or if a non-recoverable exception happened or if the retry limit was exceeded</exception>
        public void Execute(Action action)
        {
            // Every attempt reruns the whole delegate, so any request it sends is sent again on
            // each attempt, including POSTs that create records. The 500 ms interval and the 3 are
            // passed to RetryLogic.Do unchanged. How many calls that makes, how long it waits
            // between them and which failures it retries are decided there, not here.
            try
            {
                // This passes the same interval and count as ExecuteWithResult, so both retry
                // alike.
                RetryLogic.Do(action, TimeSpan.FromMilliseconds(_retryTimeSpanInMs), 3);
            }
            catch (Exception ex)
            {
                // Any exception that escapes RetryLogic.Do is wrapped, including a MapApiException
                // thrown by a nested call such as IsUserLogonEnabled inside LoginUser, which then
                // arrives wrapped twice. An AggregateException is replaced by its InnerException,
                // which is only the first of its inner exceptions, so any further ones are
                // dropped.
                throw new MapApiException(ex is AggregateException ? ex.InnerException : ex);
            }
        }

        /// <summary>
        /// Executes a function with a lambda handler that handles transient failures, exceptions and retries
        /// </summary>
        /// <param name="action">Action to perform.</param>
        /// <returns>Function</returns>
        /// <exception cref="MapApiException">Thrown if there was a failure after retries or if a non-recoverable exception happened or if the retry limit was exceeded</exception>
        public T ExecuteWithResult<T>(Func<T> action)
        {
            try
            {
                // Returns the delegate's value from the attempt that succeeds. Nothing is carried
                // over from failed attempts, so a delegate that builds its URL or body inside
                // itself rebuilds them each time.
                return RetryLogic.Do(action, TimeSpan.FromMilliseconds(_retryTimeSpanInMs), 3);
            }
            catch (Exception ex)
            {
                // Uses the same unwrapping as Execute. A MapApiException from a nested call is
                // wrapped again, and only the first inner exception of an AggregateException is
                // kept.
                throw new MapApiException(ex is AggregateException ? ex.InnerException : ex);
            }
        }

        /// <summary>
        /// Return url with authentication parameters
        /// </summary>
        private string GetAuthUrl(string url)
        {
            // A null or empty AuthKey leaves the URL untouched. Otherwise the key is added as the
            // last query parameter, joined with "&" when the URL already has a "?". For example,
            // "runs/7" becomes "runs/7?authsecret=K" and "runs?limit=10" becomes
            // "runs?limit=10&authsecret=K". Every caller runs this inside its retried delegate, so
            // each attempt uses whatever AuthKey is set at that moment.
            return String.IsNullOrEmpty(AuthKey)
                       ? url
                       : String.Format("{0}{1}authsecret={2}", url, url.Contains("?") ? "&" : "?", AuthKey);
        }

        /// <summary>
        /// Disposes connection
        /// </summary>
        protected override void DisposeCore()
        {
            // The client is created in the constructor and owned by this class, so it is disposed
            // here.
            _serviceClient.Dispose();
        }

        /// <summary>
        /// Adds the list params.
        /// </summary>
        /// <param name="queryParams">The query params.</param>
        /// <param name="limit">The limit.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="sortBy">The sort column.</param>
        /// <param name="sortDir">The sort direction.</param>
        private void AddListParams(Dictionary<string, string> queryParams, int? limit = null, int? offset = null, string sortBy = null, string sortDir = null)
        {
            // Each key goes in with Dictionary.Add, which throws ArgumentException on a duplicate
            // key. Callers must therefore not add "limit", "offset", "sortBy" or "sortDir"
            // themselves. Only a missing value is skipped, so a limit of 0 is still sent as
            // "limit=0".
            if (limit.HasValue)
            {
                queryParams.Add("limit", limit.Value.ToString());
            }
            if (offset.HasValue)
            {
                queryParams.Add("offset", offset.Value.ToString());
            }
            // Only null is skipped here. An empty sortBy or sortDir is still sent, as "sortBy=" or
            // "sortDir=".
            if (sortBy != null)
            {
                queryParams.Add("sortBy", sortBy);
            }
            if (sortDir != null)
            {
                queryParams.Add("sortDir", sortDir);
            }
        }

        /// <summary>
        /// Gets the URL with params.
        /// </summary>
        /// <param name="requestUrl">The request URL.</param>
        /// <param name="queryParams">The query params.</param>
        /// <returns></returns>
        private string GetUrlWithParams(string requestUrl, Dictionary<string, string> queryParams)
        {
            // This always inserts "?", so requestUrl must not already carry a query. It must also
            // run before GetAuthUrl, which then sees the "?" and appends the key with "&". An
            // empty dictionary returns requestUrl unchanged. Keys and values are written as given:
            // {limit=10, offset=20} on "runs" gives "runs?limit=10&offset=20", and a null value
            // gives "KitName=".
            return queryParams.Count == 0
                       ? requestUrl
                       : string.Format("{0}?{1}", requestUrl,
                                       queryParams.Select(q => string.Format("{0}={1}", q.Key, q.Value)).ToList().Join(
                                           "&"));
        }

        public User UpdatePassword(string username, string oldPassword,
            string newPassword)
        {
            // LoginUser runs outside the retried delegate below. If the old password fails to log
            // in, its MapApiException propagates and no password change is sent. The AuthResponse
            // it returns is discarded.
            LoginUser(username, oldPassword);
            return ExecuteWithResult(() =>
            {
                // A fresh challenge is requested here whether or not user logon is enabled, unlike
                // in LoginUser. The old password is therefore hashed against this challenge, not
                // the one used for the login above.
                var requestUrl = String.Format("users/challenge/?UserName={0}", username);
                var challengeResponse = _serviceClient.Get<ApiResponse<ChallengeResponse>>(GetAuthUrl(requestUrl)).Response;
                var oldPasswordHash = Hasher.GetHashPassword(oldPassword, challengeResponse.Salt, challengeResponse.ChallengeNumber);
                // The new password is hashed with the same salt but with the constant 1 where the
                // old password's hash uses the challenge number. Its hash does not change with the
                // challenge number returned.
                var newPasswordHash = Hasher.GetHashPassword(newPassword, challengeResponse.Salt, 1);
                // requestUrl is reused, so GetAuthUrl on the next line gets this plain path and
                // not the challenge URL.
                requestUrl = "users/self/password";
                return _serviceClient.Put<ApiResponse<User>>(GetAuthUrl(requestUrl),
                                      new ChangePasswordRequest
                                          {
                                              NewPassword = newPasswordHash,
                                              OldPassword = oldPasswordHash
                                          }).Response;
            }
                );
        }

        /// <summary>
        /// Gets the disk space.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="maxClustersPerTile">The maximum of clusters per tile.</param>
        /// <param name="totalNumberOfTiles">The total number of tiles.</param>
        /// <param name="totalNumberOfCycles">The total number of cycles.</param>
        /// <returns>The disk space.</returns>
        public long GetDiskSpace(string moduleName, string versionName, long maxClustersPerTile, int totalNumberOfTiles, int totalNumberOfCycles)
        {
            return ExecuteWithResult(() =>
            {
                var queryParams = new Dictionary<string, string>();
                // All three values are always sent, zero included. For example, module M, version
                // V, 1000, 10 and 50 give
                // "modules/M/V/DiskSpace?MaxClustersPerTile=1000&TotalNumberOfTiles=10&TotalNumberOfCycles=50".
                queryParams.Add("MaxClustersPerTile", maxClustersPerTile.ToString());
                queryParams.Add("TotalNumberOfTiles", totalNumberOfTiles.ToString());
                queryParams.Add("TotalNumberOfCycles", totalNumberOfCycles.ToString());
                var requestUrl = String.Format("modules/{0}/{1}/DiskSpace", moduleName, versionName);

                requestUrl = GetUrlWithParams(requestUrl, queryParams);

                // The query is added before the auth key, so the key is joined with "&".
                return _serviceClient.Get<ApiResponse<long>>(GetAuthUrl(requestUrl)).Response;
            }
                );
        }

        /// <summary>
        /// Returns General Info about the current system.
        /// </summary>
        /// <returns></returns>
        public GeneralInfo GetGeneralInfo()
        {
            return ExecuteWithResult(() =>
            {
                var requestUrl = String.Format("generalinfo");

                // Like GetSystemInfo, this is requested without GetAuthUrl, so no authsecret is
                // sent.
                return _serviceClient.Get<ApiResponse<GeneralInfo>>(requestUrl).Response;
            });
        }

        /// <summary>
        /// Create a new module Full setup.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <param name="versionName">Name of the version.</param>
        /// <param name="description">Description</param>
        /// <param name="rtaVersion">rta version</param>
        /// <param name="chemistryType">Chemistry Type.</param>
        /// <param name="outputFolder">Output Folder</param>
        /// <param name="defaultRead1Length">Default Read 1 Length</param>
        /// <param name="defaultRead2Length">Default Read 2 Length</param>
        /// <param name="defaultIndex1Length">Default Index 1 Length</param>
        /// <param name="defaultIndex2Length">Default Index 2 Length</param>
        /// <param name="dllfilepath">Dll File Path</param>
        /// <param name="sequences">Index Sequences</param>
        ///<param name="displayName">Name of display</param>       
        /// <param name="directoryName">Directory Name</param>
        /// <param name="regulatoryMode">Regulatory mode</param>
        /// <param name="instrumentTypes">Instrument types</param>
        ///<param name="allowImport">Allow import of module with same name and version to overwrite.</param>
        /// <param name="kits">Kits</param>
        /// <param name="moduleResources">Module Resources</param>
        public Module CreateModuleFullSetup(string moduleName, string versionName,
            string description, string rtaVersion, string chemistryType, 
            string outputFolder, int defaultRead1Length,
            int defaultRead2Length, int defaultIndex1Length, int defaultIndex2Length,
            string dllfilepath, List<RequestResponse.IndexSequence> sequences
            , string displayName = "", string directoryName = "", string regulatoryMode = ""
            , string instrumentTypes = "", bool allowImport = false, 
            List<KitSetup> kits = null, List<ResourceSetup> moduleResources=null)
        {
            return ExecuteWithResult(() =>
            {
                // displayName, directoryName, regulatoryMode and instrumentTypes default to ""
                // rather than null. kits and moduleResources default to null. All of them are sent
                // as given in a single request.
                var requestUrl = String.Format("modules/fullsetup");
                return
                    _serviceClient.Post<ApiResponse<Module>>(GetAuthUrl(requestUrl),
                        new CreateModuleFullSetup
                        {
                            ModuleName = moduleName,
                            VersionName = versionName,
                            DisplayName = displayName,
                            Description = description,
                            RtaVersion = rtaVersion,
                            ChemistryType = chemistryType,
                            OutputFolderLocation = outputFolder,
                            DefaultRead1Length = defaultRead1Length,
                            DefaultRead2Length = defaultRead2Length,
                            DefaultIndex1Length = defaultIndex1Length,
                            DefaultIndex2Length = defaultIndex2Length,
                            DirectoryName = directoryName,
                            DllFileName = dllfilepath,
                            IndexSequences = sequences,
                            ModuleRegulatoryMode = regulatoryMode,
                            ModuleInstrumentTypes = instrumentTypes,
                            AllowImport = allowImport,
                            Kits = kits,
                            Resources = moduleResources
                        }).Response;
            }
              );
        }

        /// <summary>
        /// Sends the analysis errors.
        /// </summary>
        /// <param name="analysisId">The analysis id.</param>
        /// <param name="errorMessage">The error messages.</param>
        public void SendAnalysisErrors(long analysisId, string errorMessage)
        {
            Execute(() =>
            {
                // This uses PUT; the whole message string goes as ErrorMessages in one request.
                var requestUrl = String.Format("analyses/{0}/errormessages", analysisId);
                // The analysis id fills the path, and the message goes in the body.
                _serviceClient.Put<ApiResponse<object>>(GetAuthUrl(requestUrl), new SendAnalysisErrorRequest { ErrorMessages = errorMessage });
            }
            );
        }

        /// <summary>
        /// Gets the latest copy errors.
        /// </summary>
        /// <returns></returns>
        public string GetLatestCopyErrors()
        {
            return
                ExecuteWithResult(() =>
                    {
                        var requestUrl = String.Format("analyses/copyerrors");
                        // This returns the service's string as is.
                        return _serviceClient.Get<ApiResponse<string>>(GetAuthUrl(requestUrl)).Response;
                    }
                );
        }

        /// <summary>
        /// Marks the run folder as deleted.
        /// </summary>
        /// <param name="runId">The run id.</param>
        /// <returns></returns>
        public RunCompact MarkRunFolderAsDeleted(long runId)
        {
            return
                ExecuteWithResult(() =>
                    {
                        var requestUrl = String.Format("runs/{0}/markrunfolderasdeleted", runId);
                        // This is a PUT with no body; the run id in the path is all the service
                        // receives.
                        return _serviceClient.Put<ApiResponse<RunCompact>>(GetAuthUrl(requestUrl), null).Response;
                    }
                );
        }

        /// <summary>
        /// Sets the locale.
        /// </summary>
        /// <param name="applicationName">Name of the application.</param>
        /// <param name="localeName">Name of the locale.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns></returns>
        public bool SetLocale(string applicationName,string localeName, string userName)
        {
            return ExecuteWithResult(() =>
            {
                // The path starts with "/". The application, user and locale names travel in the
                // body, not the URL.
                var requestUrl = String.Format("/setLocale");
                return _serviceClient.Post<ApiResponse<bool>>(GetAuthUrl(requestUrl),
                                                              new SetLocaleRequest
                                                                  {
                                                                      ApplicationName = applicationName,
                                                                      UserName = userName,
                                                                      LocaleName = localeName
                                                                  }).Response;
            });
        }

    }
}
