/*
 * Creates a run, a sample and an analysis through one MapConnection, which the using block
 * disposes on every exit. The process exits with 0 when every call succeeds, or prints the API
 * error with its HTTP status and exits with 1.
 */
using System;
using Ralnedex.MAP.Api.Client;
using Ralnedex.MAP.Api.Client.Interfaces;

// The REST client's example: sign in, create a run and a sample and read them back, then create an
// analysis, set its state and folder and read it again.
// Arguments: <apiUrl> <userName> <password>
class Program
{
    static int Main(string[] args)
    {
        // Argument counts are not checked: a missing argument throws here or in the try, and the
        // catch below handles only MapApiException.
        using (var connection = new MapConnection(args[0]))
        {
            try
            {
                Console.WriteLine("Signed in: " + connection.LoginUser(args[1], args[2]).UserName);

                var run = connection.CreateRun("Experiment 1", "Amplicon - DS", "1.0", 151, 151, 8, 8, "Amplicon");
                var sample = connection.CreateSample("Sample A", "tumour, lot 7");
                // The created objects are replaced by fresh reads by id, so the lines printed
                // below show what the server returns.
                run = connection.GetRun(run.Id);
                sample = connection.GetSample(sample.Id);
                Console.WriteLine($"Run {run.Id}: {run.ExperimentName}, {run.Module.Name} {run.Module.VersionName}, reads {run.Read1Cycles}+{run.Read2Cycles}, state {run.State}");
                Console.WriteLine($"Sample {sample.Id}: {sample.Name} ({sample.Description})");

                var analysis = connection.CreateAnalysis(run.Id, "1.0");
                connection.ReportStatus(analysis.Id, AnalysisState.Running, "aligning");
                connection.UpdateAnalysisFolder(analysis.Id, @"Alignment_1\20240101_120000");
                // This read comes after the state and folder updates, so it reports both changes.
                analysis = connection.GetAnalysis(analysis.Id);
                Console.WriteLine($"Analysis {analysis.Id} of {analysis.HrefRun}: {analysis.State} ({analysis.StateDescription}), folder {analysis.AnalysisFolder}");
                return 0;
            }
            catch (MapApiException ex)
            {
                Console.WriteLine($"{ex.Message} (HTTP {ex.StatusCode})");
                return 1;
            }
        }
    }
}
