using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Ralnedex.MAP.Api.Client;
using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Api.Client.RequestResponse;
using Ralnedex.MAP.Common.Module;
using Ralnedex.MAP.Common.Utility;
using Ralnedex.MAP.Interfaces;

// The run-manager host's part in the module jobs: load the amplicon module from its folder with
// ModuleFactory, configure it with the server's address and key, and call the job asked for.
// The build puts this program in the module folder (out/): ModuleFactory loads the platform
// assemblies into the module's domain from the host's folder, so host and module share them.
// Arguments: <apiUrl> <authKey> <job> [<job arguments>]
class Program
{
    // The name and version the module is installed under on the server (MapServer --module AmpliconDS:1.0.0.0).
    const string ModuleName = "AmpliconDS", ModuleVersion = "1.0.0.0";

    static int Main(string[] args)
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        using (var factory = new ModuleFactory(Path.GetDirectoryName(folder)))
        using (var connection = new MapConnection(args[0]) { AuthKey = args[1] })
        {
            try
            {
                var module = (IModule3)factory.Get(ModuleName, Path.GetFileName(folder), "AmpliconDSWorkflow.dll");
                module.Configure(args[0], args[1]);
                return Run(factory, module, connection, args[2], args.Skip(3).ToArray());
            }
            catch (MapApiException ex)
            {
                Console.WriteLine($"{ex.Message} (HTTP {ex.StatusCode})");
                return 1;
            }
        }
    }

    static int Run(ModuleFactory factory, IModule3 module, IMapConnection connection, string job, string[] a)
    {
        switch (job)
        {
            case "validate": // <SampleSheet.csv>: on success the host creates the run the module describes
                var result = module.ValidateSampleSheetAndCreateRun(Path.GetFileName(a[0]), File.ReadAllText(a[0]), ModuleName, ModuleVersion);
                if (result.ListOfErrors != null && result.ListOfErrors.Any())
                {
                    foreach (var error in result.ListOfErrors) Console.WriteLine(error);
                    return 1;
                }
                var data = new JavaScriptSerializer().Deserialize<RunSetupRequest>(result.RunDataJson);
                var run = connection.RunSetup(data.ExperimentName, data.Module, data.ModuleVersion, data.Read1Cycles, data.Read2Cycles,
                    data.Index1Cycles, data.Index2Cycles, data.ChemistryType, data.KitId, data.Samples, data.Libraries, data.Parameters, data.DontAppendAnalysisId);
                Console.WriteLine($"Run {run.Id}, analysis {run.LastAnalysis.Id}: {run.ExperimentName}, {data.Samples.Count} samples, reads {run.Read1Cycles}+{run.Read2Cycles}, index {run.Index1Cycles}+{run.Index2Cycles}");
                Console.WriteLine("Files to upload: " + result.FilesDataJson);
                return 0;
            case "validatefile": // <runId> <file>: the host uploads the file, the module checks it as a manifest
                var file = connection.CreateFile(Path.GetFileName(a[1]), "runs/" + a[0], File.ReadAllText(a[1]), ModuleName, ModuleVersion, true, true);
                var valid = module.ValidateModuleFile("manifest", file.Id, long.Parse(a[0]));
                Console.WriteLine($"File {file.Id} {file.Name}: {(valid ? "valid" : "not valid")}");
                return valid ? 0 : 1;
            case "samplesheet": // <runId> <runFolder>
                var sheetRun = connection.GetRun(long.Parse(a[0]));
                module.GenerateSampleSheet(sheetRun.Id, sheetRun.LastAnalysis.Id, a[1], sheetRun.ExperimentName);
                Console.Write(File.ReadAllText(Path.Combine(a[1], "SampleSheet.csv")));
                return 0;
            case "execute": // <runId> <runFolder> <outputFolder>: the instrument's start of the run, then the analysis
                var runId = long.Parse(a[0]);
                connection.StartRun(runId, Path.GetFileName(Path.GetFullPath(a[1]).TrimEnd('/')), "", "", "", DateTime.Today, "", "", "", DateTime.Today,
                    "", "", "", DateTime.Today, connection.GetInstrumentInfo().Name, Path.GetFullPath(a[1]), 0, Path.GetFullPath(a[2]));
                var analysisId = connection.GetRun(runId).LastAnalysis.Id;
                // The call and its copy service live in the module's domain: a CancellationToken
                // cannot cross an AppDomain.
                var runner = (AnalysisRunner)factory.GetModuleAppDomain().CreateInstanceFromAndUnwrap(typeof(AnalysisRunner).Assembly.Location, typeof(AnalysisRunner).FullName);
                var status = runner.Execute((IModule2)module, analysisId);
                if (status.Success)
                {
                    var copyManager = new UCSConnectionManager();
                    copyManager.Connect();
                    copyManager.SendCompleteSignalAndWaitForCompletion(runner.CopyService.CurrentUcsRunId, runner.CopyService.CurrentCompleteSignals, 1);
                    connection.ReportStatus(analysisId, AnalysisState.Completed, status.Comment);
                }
                else if (!status.Retryable)
                {
                    connection.ReportStatus(analysisId, AnalysisState.Errored, status.Comment);
                }
                var analysis = connection.GetAnalysis(analysisId);
                Console.WriteLine($"Analysis {analysis.Id}: {analysis.State} ({analysis.StateDescription}), folder {analysis.AnalysisFolder}");
                return analysis.State == "Completed" ? 0 : 1;
            case "diskspace": // <maxClustersPerTile> <tiles> <cycles>
                Console.WriteLine(module.GetDiskSpace(long.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2])) + " bytes");
                return 0;
            case "partnumber": // <partNumber> <Flowcell|PR2|ReagentCartridge|Buffer>
                var ok = module.IsValidPartNumber(a[0], (ConsumableType)Enum.Parse(typeof(ConsumableType), a[1], true));
                Console.WriteLine($"{a[0]}: {(ok ? "valid" : "not valid")}");
                return ok ? 0 : 1;
            case "result": // <runId> <value>
                var resultRun = connection.GetRun(long.Parse(a[0]));
                var last = connection.GetAnalysis(resultRun.LastAnalysis.Id);
                module.UpdateAnalysisResult(a[1], last.AnalysisFolder, resultRun.Id, last.Id, ModuleName, ModuleVersion);
                Console.WriteLine($"Result {a[1]} handed to the module for analysis {last.Id}");
                return 0;
            default:
                Console.WriteLine("Jobs: validate, validatefile, samplesheet, execute, diskspace, partnumber, result");
                return 1;
        }
    }
}

/// <summary>
/// Made in the module's domain, where it calls ExecuteAnalysis with a token and a copy service of
/// that domain.
/// </summary>
public class AnalysisRunner : MarshalByRefObject
{
    public IUniversalCopyService CopyService { get; private set; }

    public ResultStatus Execute(IModule2 module, long analysisId)
    {
        CopyService = new UniversalCopyService();
        CopyService.Connect("http://localhost:29644", "UniversalCopyService");
        return module.ExecuteAnalysis(analysisId, CancellationToken.None, CopyService);
    }
}
