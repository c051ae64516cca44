/*
 * Wraps a copy service's REST endpoints in blocking calls. Each public request method checks the
 * inherited _serviceClient, starts one private async helper, blocks on it with Wait, and passes
 * the task to CheckSuccesResponse before reading the deserialized result. Every helper follows one
 * pattern: build a relative path under /v1, send the request, throw on a non-success status, then
 * read the body into the matching contract type with Newtonsoft.Json. The two completion methods
 * build on these calls: they send each named signal in order, then poll the run until its state
 * reads Completed.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalnero.Instr.UniversalCopyService.Contracts;
using Dalnero.Instr.UniversalCopyService.Contracts.Types;
using Newtonsoft.Json;
using Module = Ralnedex.MAP.Common.Module;

namespace Ralnedex.MAP.Common.Utility
{
    public class UCSConnectionManager : Module.UniversalCopyService
    {
        public void SendRunCompleteSignal(string ucsRunId, string signalName)
        {
            // The check runs before any request, so a missing client surfaces as this plain
            // Exception rather than as an error from inside the helper.
            if (_serviceClient == null)
            {
                throw new Exception("Unable to establish connection to the Universal Copy Service.");
            }
            var request = SendSignal(ucsRunId, signalName);
            // Blocking on a faulted task throws an AggregateException that wraps the original
            // error, including an HttpRequestException from a non-success status.
            request.Wait();
            CheckSuccesResponse(request);
        }

        public Run[] GetUcsRuns()
        {
            if (_serviceClient == null)
            {
                throw new Exception("Unable to establish connection to the Universal Copy Service.");
            }
            var request = GetRunsInfo();
            request.Wait();
            CheckSuccesResponse(request);
            return (request.Result as GetRunsResponse).Runs;
        }

        public Run GetUcsRun(string ucsRunId)
        {
            if (_serviceClient == null)
            {
                throw new Exception("Unable to establish connection to the Universal Copy Service.");
            }
            var request = GetRunInfo(ucsRunId);
            request.Wait();
            CheckSuccesResponse(request);
            return (request.Result as GetRunResponse).Run;
        }

        public GetInfoResponse GetUcsInstanceInfo()
        {
            if (_serviceClient == null)
            {
                throw new Exception("Unable to establish connection to the Universal Copy Service.");
            }
            var request = GetUcsInfo();
            request.Wait();
            CheckSuccesResponse(request);
            return (request.Result as GetInfoResponse);
        }

        public GetStatusResponse GetUcsStatus()
        {
            if (_serviceClient == null)
            {
                throw new Exception("Unable to establish connection to the Universal Copy Service.");
            }
            var request = GetUcsStatusReq();
            request.Wait();
            CheckSuccesResponse(request);
            return (request.Result as GetStatusResponse);
        }

        public void DeleteUcsRun(string ucsRunId, CancellationToken cancellationToken)
        {
            if (_serviceClient == null)
            {
                throw new Exception("Unable to establish connection to the Universal Copy Service.");
            }
            var request = DeleteRun(ucsRunId);
            // The token only ends the wait, because it is not passed to DeleteRun. If it fires
            // first, Wait throws OperationCanceledException while the HTTP delete keeps running.
            request.Wait(cancellationToken);
            CheckSuccesResponse(request);
        }

        public void SendCompleteSignalAndWaitForCompletion(string ucsRunId, string[] completionSignals, int pollFrequencyInSeconds = 30)
        {
            // A null or empty run id returns at once, with no signals sent and no polling.
            if (string.IsNullOrEmpty(ucsRunId))
            {
                return;
            }

            if (completionSignals != null && completionSignals.Length > 0)
            {
                // Signals go out one at a time in array order, and each call blocks until its PUT
                // finishes. A failing signal throws before the later ones are sent.
                foreach (var signalName in completionSignals)
                {
                    SendRunCompleteSignal(ucsRunId, signalName);
                }
            }

            // The loop ends only when a fresh fetch reports Completed, with no timeout and no
            // channel check. With the default of 30, a run that completes 70 seconds after the
            // first check is seen at the fourth check, about 90 seconds in.
            while (GetUcsRun(ucsRunId).RunStats.State != RunState.Completed)
            {
                Thread.Sleep(TimeSpan.FromSeconds(pollFrequencyInSeconds));
            }
        }

        public bool SendCompleteSignalAndWaitForCompletionOrError(string ucsRunId, string[] completionSignals,
            string channelErrors,  int pollFrequencyInSeconds = 30)
        {

            // This check sits outside the try, so it reaches the caller as
            // UnauthorizedAccessException instead of becoming a false result.
            if (!string.IsNullOrEmpty(channelErrors))
            {
                throw new UnauthorizedAccessException(channelErrors);
            }
            // Any other exception in this block, including a missing client or a failed HTTP call,
            // is caught and reported as false.
            try
            {
                // A null or empty run id counts as success.
                if (string.IsNullOrEmpty(ucsRunId))
                {
                    return true;
                }

                if (completionSignals != null && completionSignals.Length > 0)
                {
                    foreach (var signalName in completionSignals)
                    {
                        SendRunCompleteSignal(ucsRunId, signalName);
                    }
                }

                var ucs = GetUcsRun(ucsRunId);
                // Channel errors are checked only while the run is not Completed, once before each
                // sleep. A run that is already Completed returns true even if a channel carries
                // ExceptionInfo.
                while (ucs.RunStats.State != RunState.Completed)
                {
                    // A null OutputChannelStats makes this foreach throw, and the catch turns that
                    // into false.
                    foreach (var channel in ucs.RunStats.OutputChannelStats)
                    {
                        if (channel.ExceptionInfo != null) return false;
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(pollFrequencyInSeconds));
                    ucs = GetUcsRun(ucsRunId);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private async Task<SendSignalResponse> SendSignal(string ucsRunId, string signalName)
        {
            var relativeUri = string.Format("/v1/runs/{0}/signals/{1}", ucsRunId, signalName);
            // The PUT carries an empty body labelled as JSON. The signal name travels only in the
            // path.
            var content = new StringContent("", Encoding.UTF8, "application/json");

            // ConfigureAwait(false) lets the continuation run off the caller's synchronization
            // context, which keeps the public methods' blocking Wait from deadlocking on a
            // single-threaded context.
            var response = await _serviceClient.PutAsync(relativeUri, content).ConfigureAwait(false);
            // A non-success status throws here and faults the task before the body is read. The
            // same holds in each helper below.
            response.EnsureSuccessStatusCode();
            var resultJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = JsonConvert.DeserializeObject<SendSignalResponse>(resultJson);
            return result;
        }

        private async Task<GetRunResponse> GetRunInfo(string ucsRunId)
        {
            var relativeUri = string.Format("/v1/runs/{0}", ucsRunId);
            var response = await _serviceClient.GetAsync(relativeUri).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var resultJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = JsonConvert.DeserializeObject<GetRunResponse>(resultJson);
            return result;
        }

        private async Task<GetRunsResponse> GetRunsInfo()
        {
            var relativeUri = string.Format("/v1/runs");
            var response = await _serviceClient.GetAsync(relativeUri).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var resultJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = JsonConvert.DeserializeObject<GetRunsResponse>(resultJson);
            return result;
        }

        private async Task<DeleteRunResponse> DeleteRun(string ucsRunId)
        {
            var relativeUri = string.Format("/v1/runs/{0}", ucsRunId);
            var response = await _serviceClient.DeleteAsync(relativeUri).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var resultJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = JsonConvert.DeserializeObject<DeleteRunResponse>(resultJson);
            return result;
        }

        private async Task<GetStatusResponse> GetUcsStatusReq()
        {
            var relativeUri = string.Format("/v1/system/status");
            var response = await _serviceClient.GetAsync(relativeUri).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var resultJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = JsonConvert.DeserializeObject<GetStatusResponse>(resultJson);
            return result;
        }

        private async Task<GetInfoResponse> GetUcsInfo()
        {
            var relativeUri = string.Format("/v1/system/info");
            var response = await _serviceClient.GetAsync(relativeUri).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var resultJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = JsonConvert.DeserializeObject<GetInfoResponse>(resultJson);
            return result;
        }

        private void CheckSuccesResponse<T>(Task<T> task)
        {
            // Rethrows the task's AggregateException itself, so callers see the wrapper, not the
            // inner error. A task that succeeded or was canceled passes through.
            if (task.IsFaulted && task.Exception != null) throw task.Exception;
        }

        public void Dispose()
        {
            // Disposal only hands off to the inherited Disconnect.
            Disconnect();
        }
    }
}
