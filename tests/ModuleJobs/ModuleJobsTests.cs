/*
 * Drives the amplicon module as its host would, through ModuleFactory against a MapServer.Server
 * on a free port and a MapConnection sharing the same secret. The constructor prepares a temp
 * genome and output folder, registers the module, starts the server, removes any Workflows plug-in
 * folder and loads the module. The sample sheet and manifest helpers then set up a run by
 * validating a sheet, creating the run from the module's RunDataJson, and uploading and validating
 * each manifest. Execute runs the analysis in the module's app domain through AnalysisRunner and
 * hands back the copy service it used. Tests that need the workflow itself copy the built plug-in
 * into Workflows and copy a real run folder from tests/data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Ralnedex.MAP.Api.Client;
using Ralnedex.MAP.Api.Client.RequestResponse;
using Ralnedex.MAP.Common.Module;
using Ralnedex.MAP.Common.Utility;
using Ralnedex.MAP.Interfaces;
using SecondaryAnalysis.Tests.CopyService;
using Xunit;

namespace SecondaryAnalysis.Tests.ModuleJobs
{
    /// <summary>
    /// Calls ExecuteAnalysis in the module's domain with a copy service of that domain, as the host
    /// does: a CancellationToken cannot cross domains.
    /// </summary>
    public class AnalysisRunner : MarshalByRefObject
    {
        /// <summary>
        /// Set during Execute and read afterwards through the proxy, so the caller can see which
        /// copy was queued.
        /// </summary>
        public IUniversalCopyService CopyService { get; private set; }

        public ResultStatus Execute(IModule2 module, long analysisId)
        {
            // A fresh copy service connected to a fixed local port under the name
            // UniversalCopyService. The test class's collection attribute keeps these tests from
            // running in parallel with others that use it.
            CopyService = new Ralnedex.MAP.Common.Module.UniversalCopyService();
            CopyService.Connect("http://localhost:29644", "UniversalCopyService");
            return module.ExecuteAnalysis(analysisId, CancellationToken.None, CopyService);
        }
    }

    /// <summary>
    /// Each job of the amplicon module, loaded by ModuleFactory against the server stand-in; the test
    /// does the host's part. The module folder is the tests' own folder, as host and module share the
    /// platform assemblies (out/ for the host example), with the plug-in in Workflows/ when a test
    /// installs it.
    /// </summary>
    [Collection(CopyServiceStandIn.Collection)]
    public class ModuleJobsTests : IDisposable
    {
        /// <summary>
        /// Secret is shared by the server's AuthSecret, the connection's AuthKey and the module's
        /// Configure call; any mismatch would break the calls between them.
        /// </summary>
        private const string Secret = "k3y", ModuleName = "AmpliconDS", Version = "1.0.0.0";
        /// <summary>
        /// Written with backslashes as the sheets carry it; the constructor swaps them for '/' to
        /// build the folder on disk.
        /// </summary>
        private const string Genome = @"Homo_sapiens\UCSC\hg19\Sequence\WholeGenomeFasta";
        /// <summary>
        /// The smallest manifest the module's check accepts: a header with a version, and empty
        /// Probes and Targets sections.
        /// </summary>
        private const string Manifest = "[Header]\nManifest Version\t1\n[Probes]\n[Targets]\n";

        private readonly string _temp = Path.Combine(Path.GetTempPath(), "mj" + Guid.NewGuid().ToString("N"));
        private readonly MapServer.Server _server = new MapServer.Server { AuthSecret = Secret };
        private readonly MapConnection _connection;
        private readonly ModuleFactory _factory;
        /// <summary>
        /// The trailing '/' is trimmed so GetFileName and GetDirectoryName yield the module
        /// folder's own name and its parent.
        /// </summary>
        private readonly string _moduleFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        private IModule3 _module;

        public ModuleJobsTests()
        {
            var genome = Directory.CreateDirectory(Path.Combine(_temp, "Genomes", Genome.Replace('\\', '/'))).FullName;
            File.WriteAllText(Path.Combine(genome, "genome.fa"), ">chr1\nACGTACGTAC\n");
            Directory.CreateDirectory(Path.Combine(_temp, "output"));
            _server.SetSetting("GlobalAdmin", new JavaScriptSerializer().Serialize(new { OutputLocation = Path.Combine(_temp, "output"), GenomeInstallDirectory = Path.Combine(_temp, "Genomes") }));
            _server.AddModule(ModuleName, Version);
            _server.FilesFolder = Path.Combine(_temp, "files");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server.Start(port);
            _connection = new MapConnection(_server.BaseUrl) { AuthKey = Secret };
            // A plug-in left by an earlier test is removed, so each test starts without one until
            // it calls InstallWorker.
            if (Directory.Exists(Workflows))
                Directory.Delete(Workflows, true);
            // The factory gets the parent folder; LoadModule then names the module folder inside
            // it.
            _factory = new ModuleFactory(Path.GetDirectoryName(_moduleFolder));
            LoadModule();
        }

        private string Workflows => Path.Combine(_moduleFolder, "Workflows");

        /// <summary>
        /// Both the temp tree and any installed plug-in are removed, so the next test starts clean.
        /// </summary>
        public void Dispose()
        {
            _factory.Dispose();
            _connection.Dispose();
            _server.Dispose();
            Directory.Delete(_temp, true);
            if (Directory.Exists(Workflows))
                Directory.Delete(Workflows, true);
        }

        private void LoadModule()
        {
            // The module's own assembly is loaded from the tests' folder and used through
            // IModule3; Execute later casts it to IModule2.
            _module = (IModule3)_factory.Get(ModuleName, Path.GetFileName(_moduleFolder), "AmpliconDSWorkflow.dll");
            _module.Configure(_server.BaseUrl, Secret);
        }

        private static string Sheet(params string[] rows)
        {
            // Each row gets the genome appended as its GenomeFolder. Manifest keys A and B map to
            // PoolA.txt and PoolB.txt, and both reads are 151 cycles.
            return "[Header]\nExperiment Name,Experiment1\nWorkflow,Amplicon - DS\nChemistry,Amplicon\n[Manifests]\nA,PoolA.txt\nB,PoolB.txt\n" +
                   "[Reads]\n151\n151\n[Settings]\nVariantFilterQualityCutoff,30\n[Data]\n" +
                   "Sample_ID,Sample_Name,Description,index,I7_Index_ID,index2,I5_Index_ID,Manifest,GenomeFolder\n" +
                   string.Join("\n", rows.Select(r => r + "," + Genome)) + "\n";
        }

        /// <summary>
        /// One sample, S1, as two libraries, one per manifest, with distinct i7 indexes and a
        /// shared i5.
        /// </summary>
        private static readonly string[] Pair = { "S1-A,S1,,ACGTACGT,N701,TTGGCCAA,S501,A", "S1-B,S1,,CATGCATG,N702,TTGGCCAA,S501,B" };

        /// <summary>The host's part once a sheet validates: it creates the run that the module describes.</summary>
        private Ralnedex.MAP.Api.Model.Model.Run CreateRun(string sheet = null)
        {
            var result = _module.ValidateSampleSheetAndCreateRun("SampleSheet.csv", sheet ?? Sheet(Pair), ModuleName, Version);
            // ListOfErrors is null only for a sheet that validated; RunDataJson is used only after
            // that.
            Assert.Null(result.ListOfErrors);
            var data = new JavaScriptSerializer().Deserialize<RunSetupRequest>(result.RunDataJson);
            return _connection.RunSetup(data.ExperimentName, data.Module, data.ModuleVersion, data.Read1Cycles, data.Read2Cycles, data.Index1Cycles,
                data.Index2Cycles, data.ChemistryType, data.KitId, data.Samples, data.Libraries, data.Parameters, data.DontAppendAnalysisId);
        }

        /// <summary>The host uploads a module file for the run and asks the module to check it.</summary>
        private bool ValidateFile(long runId, string name, string content, string type = "manifest")
        {
            // Files for a run go under "runs/<id>", and the module checks them by file id.
            var file = _connection.CreateFile(name, "runs/" + runId, content, ModuleName, Version, true, true);
            return _module.ValidateModuleFile(type, file.Id, runId);
        }

        private Ralnedex.MAP.Api.Model.Model.Run CreateRunWithManifests(string sheet = null)
        {
            var run = CreateRun(sheet);
            // Both manifests named in the sheet are uploaded and validated before the run is used.
            Assert.True(ValidateFile(run.Id, "PoolA.txt", Manifest));
            Assert.True(ValidateFile(run.Id, "PoolB.txt", Manifest));
            return run;
        }

        [Fact]
        public void ValidSampleSheetDescribesTheRunThatTheHostCreates()
        {
            var result = _module.ValidateSampleSheetAndCreateRun("SampleSheet.csv", Sheet(Pair), ModuleName, Version);
            Assert.False(result.HasError);
            Assert.Contains("\"FilesList\":[\"PoolA.txt\",\"PoolB.txt\"]", result.FilesDataJson);

            var run = CreateRun();
            // Index cycles of 8 follow from the 8-base index sequences.
            Assert.Equal(new[] { 151, 151, 8, 8 }, new[] { run.Read1Cycles, run.Read2Cycles, run.Index1Cycles, run.Index2Cycles });
            var analysis = _connection.GetAnalysis(run.LastAnalysis.Id);
            Assert.Equal(new[] { "S1-A", "S1-B" }, analysis.Libraries.Select(l => l.Name));
            var manifests = analysis.Parameters.Where(p => p.Type == "Manifest").ToList();
            // Each library gets its own manifest parameter, numbered in sheet order, with the file
            // name as its value until a file is validated.
            Assert.Equal(new[] { "S1-A manifest1 PoolA.txt", "S1-B manifest2 PoolB.txt" }, manifests.Select(p => p.Library.Name + " " + p.Name + " " + p.Value));
            Assert.All(analysis.Parameters.Where(p => p.Type == "Genome"), p => Assert.Equal(Genome, p.Value));
            Assert.Equal("S1", analysis.Parameters.First(p => p.Type == "SampleName").Value);
        }

        [Fact]
        public void BadIndexUnpairedSampleAndTooManySamplesComeBackWithTheValidatorsErrors()
        {
            // The three rows give one index with the non-base X, one proper pair (S1-B with S1-A),
            // and S2-A with no B partner on row 3.
            var result = _module.ValidateSampleSheetAndCreateRun("SampleSheet.csv", Sheet("S1-A,S1,,ACGTACGX,N701,TTGGCCAA,S501,A", Pair[1], "S2-A,S2,,GGGGCCCC,N703,TTGGCCAA,S501,A"), ModuleName, Version);
            Assert.True(result.HasError);
            Assert.Null(result.RunDataJson);
            Assert.Contains(result.ListOfErrors, e => e.StartsWith("index \"{ SampleId = S1-A, I7Seq = ACGTACGX }\" contains illegal character"));
            Assert.Contains("Errors occurred at Sample Row #3: No matching pairs found.", result.ListOfErrors);

            // Over the module's sample limit the sheet is refused as an error, not a warning.
            _connection.CreateResource(ModuleName, Version, "Sample Limit", "Limit", "int", "1", false, true);
            result = _module.ValidateSampleSheetAndCreateRun("SampleSheet.csv", Sheet(Pair), ModuleName, Version);
            // HasError stays false here; the refusal shows only as a null RunDataJson and the
            // single message.
            Assert.False(result.HasError);
            Assert.Null(result.RunDataJson);
            Assert.Equal(new[] { "Number of samples in the samplesheet file exceeds the limit allowed by the module: 1" }, result.ListOfErrors);
        }

        [Fact]
        public void UploadedManifestIsCheckedAndItsParameterPointedAtTheFile()
        {
            var run = CreateRun();
            var file = _connection.CreateFile("PoolA.txt", "runs/" + run.Id, Manifest, ModuleName, Version, true, true);
            Assert.True(_module.ValidateModuleFile("manifest", file.Id, run.Id));
            var manifest = _connection.GetAnalysis(run.LastAnalysis.Id).Parameters.Single(p => p.Name == "manifest1");
            // After validation the parameter holds the file's id, with Format FileId, instead of
            // the file name.
            Assert.Equal(file.Id.ToString(), manifest.Value);
            Assert.Equal("FileId", manifest.Format);

            // A manifest without the Probes section and the header's version is refused, and so is
            // a valid manifest checked under the type "genome".
            Assert.False(ValidateFile(run.Id, "PoolB.txt", "[Header]\n[Targets]\n"));
            Assert.False(ValidateFile(run.Id, "PoolB.txt", Manifest, "genome"));
        }

        [Fact]
        public void SampleSheetIsGeneratedForTheRunFromItsParametersAndManifests()
        {
            var run = CreateRunWithManifests();
            var runFolder = Directory.CreateDirectory(Path.Combine(_temp, "Run1")).FullName;
            _module.GenerateSampleSheet(run.Id, run.LastAnalysis.Id, runFolder, "Experiment1");

            // Carriage returns are stripped so the comparisons hold whatever line endings the
            // module writes.
            var sheet = File.ReadAllText(Path.Combine(runFolder, "SampleSheet.csv")).Replace("\r", "");
            Assert.Contains("[Header]\nLocal Run Manager Analysis Id," + run.LastAnalysis.Id + "\nExperiment Name,Experiment1\n", sheet);
            Assert.Contains("Workflow,Amplicon - DS\nLibrary Prep Kit,Custom\nChemistry,Amplicon\n", sheet);
            Assert.Contains("[Manifests]\nmanifest1,PoolA.txt\nmanifest2,PoolB.txt\n\n[Reads]\n151\n151\n", sheet);
            // Settings come back lower-cased, with variantannotation and legacyfastqgeneration
            // added.
            Assert.Contains("[Settings]\nvariantannotation,MARS\nlegacyfastqgeneration,TRUE\nvariantfilterqualitycutoff,30\n", sheet);
            // Without a kit, the I7_Index_ID and I5_Index_ID columns repeat the index sequences,
            // and an empty Sample_Project column is inserted.
            Assert.EndsWith("[Data]\nSample_ID,Sample_Name,Description,index,I7_Index_ID,index2,I5_Index_ID,Sample_Project,Manifest,GenomeFolder\n" +
                            "S1-A,S1,,ACGTACGT,ACGTACGT,TTGGCCAA,TTGGCCAA,,manifest1," + Genome + "\n" +
                            "S1-B,S1,,CATGCATG,CATGCATG,TTGGCCAA,TTGGCCAA,,manifest2," + Genome + "\n", sheet);
        }

        /// <summary>
        /// A kit of the module, made through the REST client: i7 indexes N701 and N702, i5 S501, laid out
        /// as N701-S501 in well A01 and N702-S501 in A02; and the pair's sheet naming it, with those wells.
        /// </summary>
        private static string KitSheet(MapConnection connection, string secondIndex)
        {
            // The kit lists each index's name, read number and sequence, and the well resources
            // fix which i7-i5 pair sits in A01 and A02.
            var kit = connection.CreateKit("Pair Kit", "", "DualOnly", "Paired", 151, 151, new List<string> { ModuleName }, new List<IndexSequence>
            {
                new IndexSequence { Name = "N701", IndexReadNumber = 1, Sequence = "ACGTACGT" },
                new IndexSequence { Name = "N702", IndexReadNumber = 1, Sequence = "CATGCATG" },
                new IndexSequence { Name = "S501", IndexReadNumber = 2, Sequence = "TTGGCCAA" }
            });
            connection.CreateKitResource(kit.Id, "FixedLayout", "Layout", "bool", "true");
            connection.CreateKitResource(kit.Id, "A01", "Well", "string", "N701-S501");
            connection.CreateKitResource(kit.Id, "A02", "Well", "string", "N702-S501");
            // secondIndex replaces S1-B's i7 sequence: passing CATGCATG keeps the sheet consistent
            // with the kit, and any other sequence makes N702's name and sequence disagree. The
            // sheet also gains the kit's name and an Index_Plate_Well column holding A01 and A02.
            return Sheet(Pair[0], Pair[1].Replace("CATGCATG", secondIndex)).Replace("Chemistry,Amplicon\n", "Library Prep Kit,Pair Kit\nChemistry,Amplicon\n")
                .Replace("Description,index", "Description,Index_Plate_Well,index").Replace("S1-A,S1,,", "S1-A,S1,,A01,").Replace("S1-B,S1,,", "S1-B,S1,,A02,");
        }

        [Fact]
        public void SampleSheetNamingAKitIsWrittenWithTheKitsIndexNames()
        {
            var run = CreateRunWithManifests(KitSheet(_connection, "CATGCATG"));
            var runFolder = Directory.CreateDirectory(Path.Combine(_temp, "Run1")).FullName;
            _module.GenerateSampleSheet(run.Id, run.LastAnalysis.Id, runFolder, "Experiment1");

            var sheet = File.ReadAllText(Path.Combine(runFolder, "SampleSheet.csv")).Replace("\r", "");
            Assert.Contains("Library Prep Kit,Pair Kit\n", sheet);
            // With a kit, the index ID columns carry the kit's names N701, N702 and S501 instead
            // of the sequences.
            Assert.EndsWith("[Data]\nSample_ID,Sample_Name,Description,Index_Plate_Well,index,I7_Index_ID,index2,I5_Index_ID,Sample_Project,Manifest,GenomeFolder\n" +
                            "S1-A,S1,,A01,ACGTACGT,N701,TTGGCCAA,S501,,manifest1," + Genome + "\n" +
                            "S1-B,S1,,A02,CATGCATG,N702,TTGGCCAA,S501,,manifest2," + Genome + "\n", sheet);
        }

        [Fact]
        public void ReverseComplementOfAnIndexKeepsItsN()
        {
            // Reversing ACNT gives TNCA; complementing each base gives A, N, G, T, so N maps to
            // itself.
            Assert.Equal("ANGT", ModuleCommon.Utilities.GetReverseComplimentSeqString("ACNT"));
        }

        [Fact]
        public void SampleSheetWhoseIndexIsNotTheKitsSequenceForItsNameIsRefused()
        {
            var result = _module.ValidateSampleSheetAndCreateRun("SampleSheet.csv", KitSheet(_connection, "CATGCATC"), ModuleName, Version);
            Assert.True(result.HasError);
            // CATGCATC differs from N702's kit sequence CATGCATG in its last base, and that
            // mismatch is the only error.
            Assert.Equal(new[] { "Index name 'N702' does not match sequence 'CATGCATC'" }, result.ListOfErrors);
        }

        private ResultStatus Execute(long analysisId, out IUniversalCopyService copyService)
        {
            // The runner is created inside the module's app domain, and the returned proxy runs
            // Execute there.
            var runner = (AnalysisRunner)_factory.GetModuleAppDomain().CreateInstanceFromAndUnwrap(typeof(AnalysisRunner).Assembly.Location, typeof(AnalysisRunner).FullName);
            var status = runner.Execute((IModule2)_module, analysisId);
            copyService = runner.CopyService;
            return status;
        }

        private string StartRun(long runId)
        {
            var runFolder = Directory.CreateDirectory(Path.Combine(_temp, "runs", "Run1")).FullName;
            // Starting the run gives it the folder where the instrument's files go and the output
            // location the copy targets.
            _connection.StartRun(runId, "Run1", "", "", "", DateTime.Today, "", "", "", DateTime.Today, "", "", "", DateTime.Today,
                "MiSeq", runFolder, 0, Path.Combine(_temp, "output"));
            return runFolder;
        }

        /// <summary>The amplicon plug-in folder of the build, installed in the module folder.</summary>
        private void InstallWorker()
        {
            var plugIn = Directory.CreateDirectory(Path.Combine(Workflows, "AmpliconDS")).FullName;
            // The plug-in is taken from the build's out/Workflows/AmpliconDS, two levels above the
            // module folder.
            foreach (var file in Directory.GetFiles(Path.Combine(_moduleFolder, "..", "..", "out", "Workflows", "AmpliconDS")))
                File.Copy(file, Path.Combine(plugIn, Path.GetFileName(file)));
        }

        /// <summary>
        /// The run of tests/data/AmpliconRun (the sample Tumour on two probe pools over the genome
        /// tests/data/Genomes/Tiny) set up on the server and started as the instrument would.
        /// </summary>
        private Ralnedex.MAP.Api.Model.Model.Run CreateAmpliconRun(out string runFolder)
        {
            var data = Path.GetFullPath(Path.Combine(_moduleFolder, "..", "data"));
            // The genome install directory is redirected to tests/data/Genomes so the workflow
            // finds the Tiny genome.
            _server.SetSetting("GlobalAdmin", new JavaScriptSerializer().Serialize(new { OutputLocation = Path.Combine(_temp, "output"), GenomeInstallDirectory = Path.Combine(data, "Genomes") }));
            var source = Path.Combine(data, "AmpliconRun");
            var run = CreateRun(File.ReadAllText(Path.Combine(source, "SampleSheet.csv")));
            Assert.True(ValidateFile(run.Id, "TinyPoolA.txt", File.ReadAllText(Path.Combine(source, "TinyPoolA.txt"))));
            Assert.True(ValidateFile(run.Id, "TinyPoolB.txt", File.ReadAllText(Path.Combine(source, "TinyPoolB.txt"))));
            runFolder = StartRun(run.Id);
            // Sheets and manifests went through the server already. Every other file is copied to
            // the same relative path under the run folder, taken as the part after the source
            // folder's prefix.
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".csv") && !f.EndsWith(".txt")))
            {
                var copy = runFolder + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return run;
        }

        [Fact]
        public void ExecuteAnalysisRunsTheAmpliconWorkflowUploadsTheReportsAndQueuesTheCopy()
        {
            string runFolder;
            var run = CreateAmpliconRun(out runFolder);
            InstallWorker();

            IUniversalCopyService copyService;
            var status = Execute(run.LastAnalysis.Id, out copyService);
            Assert.True(status.Success, status.Comment);

            var analysis = _connection.GetAnalysis(run.LastAnalysis.Id);
            // After ExecuteAnalysis the analysis stays Running while the copy is pending.
            Assert.Equal("Running", analysis.State);
            Assert.Equal("Copying", analysis.StateDescription);
            // The analysis folder is Alignment_1 followed by an 8-digit and 6-digit stamp.
            Assert.Matches(@"^/Alignment_1/\d{8}_\d{6}$", analysis.AnalysisFolder);
            var report = Path.Combine(_temp, "files", "reports", run.Id.ToString(), analysis.Id.ToString(), "Tumour_S1.report.html");
            Assert.Contains("Tumour", File.ReadAllText(report));

            // The host sends the completion signal and waits for the copy service.
            var copyManager = new UCSConnectionManager();
            // Sending the completion signal for the run id and the signals the copy service queued
            // lets the copy finish, after which the output folder can be checked.
            copyManager.Connect();
            copyManager.SendCompleteSignalAndWaitForCompletion(copyService.CurrentUcsRunId, copyService.CurrentCompleteSignals, 1);
            var output = Path.Combine(_temp, "output", "Run1");
            // The copied VCF must hold the known variant at chr1:50 with its rs id.
            Assert.Contains(File.ReadLines(Path.Combine(output, analysis.AnalysisFolder.TrimStart('/'), "Tumour.vcf")), l => l.StartsWith("chr1\t50\trs1000050\tA\tG\t"));
            Assert.True(File.Exists(Path.Combine(output, "SampleSheet.csv")));
            Assert.True(File.Exists(Path.Combine(runFolder, "CopyComplete.txt")));
        }

        [Fact]
        public void AbsentOrFailingPlugInFailsTheAnalysisWithTheLaunchersError()
        {
            var run = CreateRunWithManifests();
            StartRun(run.Id);
            IUniversalCopyService copyService;
            var status = Execute(run.LastAnalysis.Id, out copyService);
            Assert.False(status.Success);
            Assert.False(status.Retryable);
            // Without a plug-in the launch fails with a non-retryable status, and no analysis
            // folder is set.
            Assert.Equal("Workflow error - Isas error - Error: Unsuccessfully attempted to launch workflow type AmpliconDS", status.Comment);
            Assert.Null(_connection.GetAnalysis(run.LastAnalysis.Id).AnalysisFolder);

            // A module instance serves one analysis, so the host loads it again. The run folder
            // holds no base calls, so the workflow itself fails.
            InstallWorker();
            LoadModule();
            status = Execute(run.LastAnalysis.Id, out copyService);
            Assert.False(status.Success);
            Assert.StartsWith("Workflow error - Isas error - Analysis terminated with error: ", status.Comment);
            // A failed workflow queues no copy, so the copy service has no run id.
            Assert.Null(copyService.CurrentUcsRunId);
        }

        [Fact]
        public void DiskSpaceIsEstimatedForTheServersInstrument()
        {
            // Only the third argument, 302, appears in the expected figures. For the default
            // instrument 10^9 × 25 × 302 / 600 = 12,583,333,333 in integer arithmetic; after the
            // first switch it is 10^9 × 5 × 302 / 300 = 5,033,333,333, and the last instrument
            // name yields 0.
            Assert.Equal(1000000000L * 25 * 302 / 600, _module.GetDiskSpace(29400, 28, 302));
            _server.Instrument = "iSeq";
            Assert.Equal(1000000000L * 5 * 302 / 300, _module.GetDiskSpace(29400, 28, 302));
            _server.Instrument = "HiSeq";
            Assert.Equal(0, _module.GetDiskSpace(29400, 28, 302));
        }

        [Fact]
        public void EveryPartNumberIsValid()
        {
            Assert.True(_module.IsValidPartNumber("15028382", ConsumableType.Flowcell));
            // Even an empty part number is accepted.
            Assert.True(_module.IsValidPartNumber("", ConsumableType.ReagentCartridge));
        }

        [Fact]
        public void UpdateAnalysisResultLeavesTheAnalysisAsItIs()
        {
            var run = CreateRun();
            // The serialized analysis from before the two UpdateAnalysisResult overloads must
            // equal the one from after.
            var before = new JavaScriptSerializer().Serialize(_connection.GetAnalysis(run.LastAnalysis.Id));
            _module.UpdateAnalysisResult("{}", null, run.Id, run.LastAnalysis.Id, ModuleName, Version);
            _module.UpdateAnalysisResult("{}", null, run.Id, run.LastAnalysis.Id, ModuleName, Version, null);
            Assert.Equal(before, new JavaScriptSerializer().Serialize(_connection.GetAnalysis(run.LastAnalysis.Id)));
        }
    }
}
