/*
 * Drives a local copy service over HTTP with JSON bodies, and derives from MarshalByRefObject so
 * it can be called across AppDomain boundaries. Connect checks that the named Windows service is
 * installed, starts it if needed and builds the shared HttpClient. Every request goes through that
 * client, and the public calls throw while it is null. QueueRunFilesForCopy checks the output
 * channels, retrying once after reconnecting, and records offline channels in ChannelErrors and
 * HasError. It then posts a create-run request and keeps the returned run id. Disconnect cancels
 * pending requests and drops the client.
 */
namespace Ralnedex.MAP.Common.Module
{
    using global::Ralnedex.MAP.Common.Logging;
    using global::Ralnedex.MAP.Interfaces.Interfaces;

    using Dalnero.Instr.UniversalCopyService.Contracts;
    using Dalnero.Instr.UniversalCopyService.Contracts.Types;

    using Newtonsoft.Json;

    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public class UniversalCopyService : MarshalByRefObject, IUniversalCopyService, IModuleUniversalCopyService
    {
        public string CurrentUcsRunId { get; set; }

        public string Error { get; set; }

        public bool HasError { get; set; }

        public string[] CurrentCompleteSignals { get; set; }

        public string ChannelErrors { get; set; }

        protected string _baseUri = "http://localhost:29644";
        protected string _serviceName = string.Empty;
        /// <summary>
        /// A null client means not connected: IsConnected reports false, and CheckOutputChannels
        /// and QueueRunFilesForCopy throw before sending anything.
        /// </summary>
        protected HttpClient _serviceClient;

        private void ShutDownHttpClient()
        {
            if (_serviceClient != null)
            {
                // Requests still in flight on this client are cancelled before it is disposed.
                // Clearing the field makes later calls see the service as disconnected.
                _serviceClient.CancelPendingRequests();
                _serviceClient.Dispose();
                _serviceClient = null;
            }
        }
        
        #region IModuleUniversalCopyService

        /// <summary>
        /// Calling this again replaces _serviceClient without disposing the previous client. The
        /// retry path in QueueRunFilesForCopy calls it again with the URL and service name used
        /// earlier.
        /// </summary>
        public void Connect(string ucsApiUrl = "http://localhost:29644", string ucsServiceName = "UniversalCopyService")
        {
            _serviceName = ucsServiceName;
            _baseUri = ucsApiUrl;

            //Ensures no service stop pending, will fail if so.
            var services = ServiceController.GetServices(Environment.MachineName);
            // The service name must match exactly, as an ordinal, case-sensitive comparison.
            var service = services.FirstOrDefault(s => s.ServiceName == _serviceName);
            if (service == null)
            {
                throw new Exception("Universal Copy Service is not installed on this instrument.");
            }
            // Running and StartPending are left alone, and any other status triggers Start. Start
            // is not waited on, so the client below can be built while the service is still
            // starting.
            if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
            {
                try
                {
                    service.Start();
                }
                catch (Exception e)
                {
                    // The cause of the failure is kept as the inner exception.
                    throw new Exception("Unable to start Universal Copy Service", e);
                }
            }

            _serviceClient = new HttpClient { BaseAddress = new Uri(_baseUri) };
            _serviceClient.DefaultRequestHeaders.Accept.Clear();
            _serviceClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public void Disconnect()
        {
            ShutDownHttpClient();
        }
        
        protected async Task<CreateRunResponse> CreateRun(global::Dalnero.Instr.UniversalCopyService.Contracts.CreateRun runRequest)
        {
            var api = string.Format("/v1/runs");
            var jsonString = JsonConvert.SerializeObject(runRequest);

            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            // ConfigureAwait(false) keeps continuations off the caller's context, so a synchronous
            // Wait on this task cannot deadlock on that context.
            using (var response = await _serviceClient.PostAsync(api, content).ConfigureAwait(false))
            {
                // A non-success status throws HttpRequestException before the body is read. The
                // using block disposes the response on both paths.
                response.EnsureSuccessStatusCode();
                var retValueJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var retValue = JsonConvert.DeserializeObject<CreateRunResponse>(retValueJson);
                return retValue;
            }
        }

        protected async Task<CheckOutputChannelsResponse> CheckOutputChannel(CheckOutputChannels outputContract)
        {
            var api = string.Format("/v1/system/checks/output_channels");
            var jsonString = JsonConvert.SerializeObject(outputContract);

            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            using (var response = await _serviceClient.PostAsync(api, content).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var retValueJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var retValue = JsonConvert.DeserializeObject<CheckOutputChannelsResponse>(retValueJson);
                return retValue;
            }
        }

        public CheckOutputChannelStatus[] CheckOutputChannels(CheckOutputChannels outputChannelInfo,
                                                              CancellationToken cancellationToken)
        {
            if (_serviceClient == null)
                throw new Exception("Unable to establish connection to the Universal Copy Service.");

            var checkTask = CheckOutputChannel(outputChannelInfo);
            // The wait blocks the caller. Cancelling the token throws OperationCanceledException
            // without stopping the request, and request failures surface wrapped in
            // AggregateException.
            checkTask.Wait(cancellationToken);

            return checkTask.Result.CheckOutputChannelStatuses;
        }

        public bool IsConnected
        {
            get { return _serviceClient == null ? false : true; }
        }

        public string QueueRunFilesForCopy(UploadContract uploadDescriptor, CancellationToken cancellationToken)
        {
            if (_serviceClient == null)
                throw new Exception("Unable to establish connection to the Universal Copy Service.");
            // The completion signals are stored before any request, so they remain set even if the
            // checks or run creation fail.
            this.CurrentCompleteSignals = uploadDescriptor.RunCompletionSignals;

            Dalnero.Instr.UniversalCopyService.Contracts.Types.CheckOutputChannelStatus[] status=null;
            try
            {
                status = CheckOutputChannels(new CheckOutputChannels { OutputChannelContracts = uploadDescriptor.OutputChannelContracts }, cancellationToken);
            }
            catch(Exception xe)
            {
                // Any failure of the first check, including cancellation, leads to one reconnect
                // and one more attempt. A second failure propagates to the caller.
                Log.Exception(xe);
                //reconnect to the ucs in case it appears alive but is not.
                this.Connect(_baseUri, _serviceName);
                status = CheckOutputChannels(new CheckOutputChannels { OutputChannelContracts = uploadDescriptor.OutputChannelContracts }, cancellationToken);
            }

            foreach (var channelStatus in status)
            {
                if (!channelStatus.Online)
                {
                    // Errors are appended and never cleared here, so they accumulate across calls
                    // and HasError stays true. For example, one offline channel adds "type -
                    // message\n".
                    this.ChannelErrors += channelStatus.ExceptionType + " - " + channelStatus.ExceptionMessage + "\n";
                    HasError = true;
                }
            }

            // Offline channels do not stop run creation; callers learn of them through HasError
            // and ChannelErrors.
            var create = new CreateRun { UploadContract = uploadDescriptor };
            var createRunResponseTask = this.CreateRun(create);
            createRunResponseTask.Wait(cancellationToken);

            // The run id is kept on the instance as well as returned.
            this.CurrentUcsRunId = createRunResponseTask.Result.UcsRunId;

            return createRunResponseTask.Result.UcsRunId;
        }


        #endregion
    }
}
