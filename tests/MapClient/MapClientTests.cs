/*
 * Runs a MapServer on a loopback port and drives a MapConnection against it. It covers signing in,
 * creating a run and an analysis, updating status and folder and reading them back, and refusals
 * with status 401. It also checks RetryLogic.Do, both when an operation succeeds after failures
 * and when every attempt fails. Each test gets its own server, started in the constructor and
 * disposed afterwards.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Ralnedex.MAP.Api.Client;
using Ralnedex.MAP.Api.Client.Infrastructure;
using Ralnedex.MAP.Api.Client.Interfaces;
using Xunit;

namespace SecondaryAnalysis.Tests.MapClient
{
    public class MapClientTests : IDisposable
    {
        private readonly MapServer.Server _server = new MapServer.Server();

        public MapClientTests()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped so the
            // server can start on that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The user is added before Start, and the tests sign in with these credentials.
            _server.AddUser("admin", "s3cret");
            _server.Start(port);
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public void SignedInCallerCreatesRunAndAnalysisAndReadsBackTheUpdates()
        {
            using (var connection = new MapConnection(_server.BaseUrl))
            {
                // Signing in comes first; the later calls depend on it, as the 401 for GetRun
                // without sign-in in the next test shows.
                Assert.Equal("admin", connection.LoginUser("admin", "s3cret").UserName);
                var run = connection.CreateRun("Exp 1", "Amplicon - DS", "1.0", 151, 151, 8, 0, "Amplicon");
                var analysis = connection.CreateAnalysis(run.Id, "1.0");

                connection.ReportStatus(analysis.Id, AnalysisState.Running, "aligning");
                connection.UpdateAnalysisFolder(analysis.Id, @"Alignment_1\run");

                analysis = connection.GetAnalysis(analysis.Id);
                // The state sent as AnalysisState.Running is read back as the string "Running".
                Assert.Equal("Running", analysis.State);
                Assert.Equal("aligning", analysis.StateDescription);
                Assert.Equal(@"Alignment_1\run", analysis.AnalysisFolder);
                // The run is fetched through the analysis's HrefRun, which links it to the run
                // created above.
                Assert.Equal("Exp 1", connection.GetRun(analysis.HrefRun).ExperimentName);
            }
        }

        [Fact]
        public void WrongPasswordAndMissingSignInAreRefusedWithTheServersMessage()
        {
            using (var connection = new MapConnection(_server.BaseUrl))
            {
                var refused = Assert.Throws<MapApiException>(() => connection.LoginUser("admin", "wrong"));
                Assert.Equal(401, refused.StatusCode);
                Assert.Equal("Invalid UserName or Password", refused.ErrorMessage);
                // Message is the server's ErrorMessage with a fixed prefix added.
                Assert.Equal("Local Run Manager Error - Invalid UserName or Password", refused.Message);

                Assert.Equal(401, Assert.Throws<MapApiException>(() => connection.GetRun(1)).StatusCode);
            }
        }

        [Fact]
        public void RetryLogicRetriesUntilSuccessAndGivesUpWithEveryFailure()
        {
            var calls = 0;
            // Calls 1 and 2 throw and call 3 returns 3, so three attempts with no delay are
            // enough.
            var value = RetryLogic.Do(() => ++calls < 3 ? throw new InvalidOperationException("try " + calls) : calls, TimeSpan.Zero, 3);
            Assert.Equal(3, value);

            calls = 0;
            // Every attempt throws, so after 3 calls Do throws an AggregateException holding each
            // failure in order.
            var failed = Assert.Throws<AggregateException>(() => RetryLogic.Do(() => { calls++; throw new InvalidOperationException("try " + calls); }, TimeSpan.FromMilliseconds(1), 3));
            Assert.Equal(3, calls);
            Assert.Equal(new[] { "try 1", "try 2", "try 3" }, failed.InnerExceptions.Select(e => e.Message));
        }
    }
}
