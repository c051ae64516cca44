/*
 * Runs an analysis as a fixed sequence in InternalExecute: make a timestamped analysis folder
 * under the run folder, copy manifests and dependencies, write SoftwareVersionsFile.csv, run the
 * analysis through the subclass's LaunchAnalysis, then report status and queue output files for
 * copying. Subclasses supply manifest copying, sample sheet generation and the launch itself. The
 * launcher reports back through LauncherFinished or LauncherErrored, which set two
 * ManualResetEvents that RunIsis reads once LaunchAnalysis returns. Output is queued through RCS
 * file by file, or through UCS with an upload contract, with RCS checked first.
 * GenerateSampleSheet is a separate entry point that loads run and analysis state from Connection
 * and only prepares the sample sheet.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Api.Client.RequestResponse;
using Ralnedex.MAP.Api.Model;
using Ralnedex.MAP.Api.Model.Model;
using Ralnedex.MAP.Interfaces;
using Ralnedex.MAP.Interfaces.Interfaces;

using Dalnero.Instr.UniversalCopyService.Contracts;
using Dalnero.Instr.UniversalCopyService.Contracts.Types;

using ModuleCommon;
using ModuleCommon.Extensions;

using SequencingFiles;

using HashedResourceManifest = MAP.HashedResourceManifestParser.Types.HashedResourceManifest;
using File = System.IO.File;

/**
 * A base class that contains common methods shared across multiple analysis workflows
 */
namespace BaseAnalysisWorkflow
{
    public abstract class BaseAnalysisWorkflow : BaseWorkflow
    {
        /// <summary>
        /// Set by InternalExecute or by GenerateSampleSheet; every path and copy step below is
        /// built from it.
        /// </summary>
        private string _runFolder;
        private string _analysisFolder;
        private const string WorkflowVersionRegex = @"Workflow version \d*\.\d*\.\d*\.\d*:";

        /// <summary>
        /// Taken when the instance is constructed. It feeds both the elapsed minutes in the success
        /// message and the suffix used to archive an older SoftwareVersionsFile.csv.
        /// </summary>
        private DateTime _startTime = DateTime.Now;
        /// <summary>
        /// Written by LauncherErrored and thrown as the exception message by RunIsis.
        /// </summary>
        string _isisErrorMessage;

        /// <summary>
        /// Starts unsignaled and is set only by LauncherFinished. Nothing in this class resets it,
        /// so once set it stays set for the life of the instance.
        /// </summary>
        private ManualResetEvent _isisComplete = new ManualResetEvent(false);
        /// <summary>
        /// Starts unsignaled and is set only by LauncherErrored, after the message has been stored.
        /// </summary>
        private ManualResetEvent _isisErrored = new ManualResetEvent(false);
        CancellationToken _cancellationToken;
        /// <summary>
        /// Stays empty unless CopyRunFilesUsingUcs stores the id returned by QueueRunFilesForCopy.
        /// </summary>
        private string _ucsRunId = "";
        /// <summary>
        /// Label of the module row in SoftwareVersionsFile.csv; subclasses can change it through
        /// ModuleVersionFileHeader before GetApplicationVersion runs.
        /// </summary>
        private string _moduleVersionFileHeader = "ModuleVersionTitle";

        /// <summary>
        /// Used as the only run completion signal and the only Signal in the default upload
        /// contract.
        /// </summary>
        protected static readonly string CompleteSignal = "AnalysisComplete";

        private static readonly object ConfigLock = new object();

        #region properties

        public string RunFolder
        {
            get { return _runFolder; }
            private set { _runFolder = value; }
        }

        public string AnalysisFolder
        {
            get { return _analysisFolder; }
            private set { _analysisFolder = value; }
        }

        public string AnalysisWorkerName { get; private set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Leaves AnalysisWorkerName null; only the two-argument constructor sets it.
        /// </summary>
        public BaseAnalysisWorkflow(string name) : base (name){}

        #endregion

        #region Protected Accessor Properties

        protected ManualResetEvent IsisCompleteEvent
        {
            get { return _isisComplete; }
            private set { _isisComplete = value; }
        }

        protected ManualResetEvent IsisErroredEvent
        {
            get { return _isisErrored; }
            private set { _isisErrored = value; }
        }

        protected CancellationToken CancellationToken
        {
            get { return _cancellationToken; }
            private set { _cancellationToken = value; }
        }

        protected string UcsRunId
        {
            get { return _ucsRunId; }
            private set { _ucsRunId = value; }
        }
        #endregion


        #region constructors

        protected BaseAnalysisWorkflow(string name, string analysisWorkerName) : base (name)
        {
            this.AnalysisWorkerName = analysisWorkerName;
        }
        
        #endregion

        #region Local Methods

        /// <summary>
        /// Formats the construction time with a fixed pattern: date digits, an underscore, then
        /// 24-hour time digits.
        /// </summary>
        protected string GetStartTimeString()
        {
            return this._startTime.ToString("yyyyMMdd_HHmmss");
        }

        protected string ModuleVersionFileHeader
        {
            get { return _moduleVersionFileHeader; }
            set { _moduleVersionFileHeader = value; }
        }

        #endregion

        #region methods

        protected abstract void CopyManifestsToRunFolder();

        protected abstract void GenerateSampleSheetForIsis();

        /// <summary>
        /// Called after report generation is complete.  Supported for backwards compatibility with RCS
        /// </summary>
        protected abstract void ReportGenerationComplete();

        /// <summary>
        /// Returning false makes RunIsis return at once without looking at the events. Returning
        /// true requires that LauncherFinished or LauncherErrored has already run; otherwise
        /// RunIsis throws "Stopped running unexpectedly". A checkpoint of -1 means no step was
        /// given.
        /// </summary>
        protected abstract bool LaunchAnalysis(int startCheckpoint, int stopCheckpoint, string logName, string errorLogName);

        public override ResultStatus InternalExecute(string runFolder, CancellationToken cancellationToken)
        {
            RunFolder = runFolder;
            _cancellationToken = cancellationToken;

            // The folder is fixed before any subclass hook runs, so the hooks and the later copy
            // steps all see the same timestamped path.
            this.AnalysisFolder = this.GetAnalysisFolder();
            this.BuildAnalysisFolder(this._analysisFolder);

            this.CopyManifestsToRunFolder();
            CopyAnalysisDependenciesToRunFolder();

            // Writes the versions file before the analysis starts, so it exists in the run folder
            // when the copy steps look for it.
            this.GetApplicationVersion();
            this.GenerateReportFile();
            
            try
            {
                // active analysis
                this.RunIsis();
            }
            finally
            {
                // Runs in the finally block, so both logs get the version stamp even when RunIsis
                // throws; the exception still propagates after this.
                UpdateWorkflowVersionInLogFiles(Path.Combine(AnalysisFolder, "AnalysisLog.txt"));
                UpdateWorkflowVersionInLogFiles(Path.Combine(AnalysisFolder, "AnalysisError.txt"));
            }

            // Cancellation is checked only after the analysis. A cancelled run returns before the
            // folder is stored, status is reported or files are queued.
            if (_cancellationToken.IsCancellationRequested)
            {
                return new ErrorStatus(true, "Cancelled");
            }

            this.StoreAnalysisFolder();
            this.Report();

            // If both RCS and UCS are set, the completion hook runs twice, because the RCS
            // overload forwards to the parameterless one by default.
            if (RCS != null)
            {
                ReportGenerationComplete(RCS);
            }
            if (UCS != null)
            {
                ReportGenerationComplete();
            }

            Logger.Debug("End Report Generation and Upload");

            // The "Copying" status is reported even when copying is skipped or no copy service is
            // present.
            this.InformLRMofCopyStart();
            
            // RCS wins when both services are present; UCS is used only when RCS is null.
            if (!IsSkipCopy() && RCS != null)
            {
                 // Copy all fastQ files
                this.CopyFastQFiles(RCS);

                // Copy all other files in the analysis folder
                this.CopyAnalysisFolder(RCS);

                // Copy all extra run files
                this.CopyExtraRunFiles(RCS);
            }
            else if (!IsSkipCopy() && UCS != null)
            {
                // Returns as soon as the files are queued; the queue id is kept in UcsRunId.
                CopyRunFilesUsingUcs(UCS);
            }

            Logger.Debug("Files queued to be copied.");
           
            // Elapsed time is shown with two decimals. For example, 95 seconds gives 95 / 60 =
            // 1.5833, printed as "1.58".
            return new SuccessStatus(String.Format("Successfully completed in {0} minutes", DateTime.Now.Subtract(_startTime).TotalMinutes.ToString("0.00")));
        }

        /// <summary>
        /// Called both by InternalExecute and by GenerateSampleSheet, so an override must work in
        /// both flows.
        /// </summary>
        protected virtual void CopyAnalysisDependenciesToRunFolder()
        {
            // By default this does nothing, override to copy files
        }

        /// <summary>
        /// The RCS service is passed so an override can queue extra files; the default only
        /// forwards to the parameterless hook.
        /// </summary>
        protected virtual void ReportGenerationComplete(IModuleCopyService copyService)
        {
            ReportGenerationComplete();
        }

        /// <summary>
        /// Any module reached by the UCS branch must override this. Otherwise InternalExecute
        /// throws at the copy step, after the "Copying" status has been reported.
        /// </summary>
        protected virtual UploadContract GetUploadDescription()
        {
            throw new Exception("Module doesn't support universal copy service. Unable to copy files using universal copy services.");
        }

        private void CopyRunFilesUsingUcs(IModuleUniversalCopyService copyService)
        {
            _ucsRunId = copyService.QueueRunFilesForCopy(this.GetUploadDescription(), this.CancellationToken);
        }
        private string GetAnalysisFolder()
        {
            // For run folder R and AnalysisVersion 3 this gives R\Alignment_3\<timestamp>, or
            // R\Alignment_Imported_3\<timestamp> for imported runs. The timestamp comes from
            // DateTime.Now here, not from _startTime.
            string analysisFolder = Run.IsImported ? Path.Combine(_runFolder, String.Format("Alignment_Imported_{0}", Analysis.AnalysisVersion), DateTime.Now.ToString("yyyyMMdd_HHmmss")) :
                                                     Path.Combine(_runFolder, String.Format("Alignment_{0}", Analysis.AnalysisVersion), DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            // An AnalysisFolderOverride parameter replaces the computed path completely. It must
            // name a folder that already exists, and no timestamped subfolder is added.
            AnalysisParameter overridePath = Analysis.GetParameter("AnalysisFolderOverride", "Path", false);
            if (overridePath != null)
            {
                string folderPath = overridePath.Value;
                if (!Directory.Exists(folderPath))
                {
                    throw new Exception(string.Format("Override folder '{0}' does not exist", folderPath));
                }
                analysisFolder = folderPath;
            }
            return analysisFolder;
        }

        private void BuildAnalysisFolder(String analysisFolderPath)
        {
            if (!Directory.Exists(analysisFolderPath))
            {
                // CreateDirectory also creates any missing parent folders, such as Alignment_3
                // above the timestamp folder.
                Directory.CreateDirectory(analysisFolderPath);
            }
        }

        private void StoreAnalysisFolder()
        {
            // Store analysis folder into LIMS
            // Note that we have to store the relative path here
            // We replace the run folder portion of the analysis folder path to get an analysis relative path
            var relativeAnalysisFolder = _analysisFolder.Replace(_runFolder, "");
            Connection.UpdateAnalysisFolder(Analysis.Id, relativeAnalysisFolder);
        }
        
        protected void UpdateManifestAnalysisParameters(long runId, long fileId, string fileName)
        {
            Analysis analysis;
            // Works on the run's LastAnalysis fetched from Connection, not on the Analysis
            // property of this workflow.
            RunCompact runCompact = Connection.GetRun(runId);
            long analysisId = runCompact.LastAnalysis.Id;
            analysis = Connection.GetAnalysis(analysisId);
            // Selects parameters whose name starts with "manifest" in any case and whose value
            // equals fileName exactly.
            IEnumerable<AnalysisParameter> analysisParameters = from x in analysis.Parameters
                                                                where !string.IsNullOrEmpty(x.Name) && x.Name.ToLower().StartsWith("manifest")
                                                                && x.Value == fileName
                                                                select x;
            List<AnalysisParameter> keys = analysisParameters.ToList();

            List<AnalysisParameterDto> analysisParameterDos = new List<AnalysisParameterDto>();
            foreach (AnalysisParameter key in keys) {

                // Each match is rewritten with the file id as its value and Format "FileId",
                // keeping its id, name, type and library.
                analysisParameterDos.Add(new AnalysisParameterDto()
                                      {
                                         Id = key.Id,
                                         Name = key.Name,
                                         Value = fileId.ToString(),
                                         Type = key.Type,
                                         LibraryId = key.Library.Id.ToString(),
                                         LibraryName = key.Library.Name,
                                         Format = "FileId"
                                      }
                                  );

            }

            // Called even when nothing matched, in which case an empty list is sent.
            Connection.UpdateAnalysisParameters(analysisId, analysisParameterDos);
        }

        private void Report()
        {
            try
            {
                Logger.Debug("Start reporting");
                Connection.ReportStatus(Analysis.Id, AnalysisState.Running, "Reporting");
            }
            catch (Exception exception)
            {
                 // Wraps the failure with a fixed prefix and keeps the original as the inner
                 // exception, so callers see where it came from.
                 throw new Exception("Report Status error - " + exception.Message, exception);              
            }
        }

        private void InformLRMofCopyStart()
        {
            try
            {
                Logger.Debug("Start Copying");
                Connection.ReportStatus(Analysis.Id, AnalysisState.Running, "Copying");
            }
            catch (Exception exception)
            {
                throw new Exception("Report Status error - " + exception.Message, exception);
            }
        }

        protected void GetApplicationVersion()
        {

            // An existing versions file is first renamed with the start-time stamp, so each run
            // keeps the earlier copy next to the new one.
            string softwareVersionsFile = Path.Combine(RunFolder, "SoftwareVersionsFile.csv");
            if (File.Exists(softwareVersionsFile))
            {
                string oldSoftwareVersionsFile = Path.Combine(RunFolder, String.Format("SoftwareVersionsFile{0}.csv", GetStartTimeString()));
                File.Move(softwareVersionsFile, oldSoftwareVersionsFile);
            }
            string rtaVersion = "NA";
            var lrmVersion = "NA";
            var controlSoftwareVersion = "NA";
            var moduleVersion = "NA";
            string controlSoftwareName = "NA";
            // The called method resets all three values to "NA" itself, so the initial values here
            // only matter for the two versions it does not touch.
            GetVersionsFromParametersFile(RunFolder, ref rtaVersion, ref controlSoftwareVersion, ref controlSoftwareName);

            // If GetSystemInfo succeeds and VersionName then throws, the LRM version is kept and
            // only the module version stays "NA".
            try
            {
                lrmVersion = Connection.GetSystemInfo().Version;
                moduleVersion = ExecutingModule.VersionName;
            }
            catch (Exception)
            {
                Logger.Debug("Unable to get software versions for module and lrm");
            }

            // FileMode.Create starts a new file. The four rows are always written in this order,
            // one "label,value" pair per line.
            using (var stream = new FileStream(softwareVersionsFile, FileMode.Create, FileAccess.Write))
            {
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine("{0},{1}", controlSoftwareName, controlSoftwareVersion);
                    writer.WriteLine("{0},{1}", "LRM Version", lrmVersion);
                    writer.WriteLine("{0},{1}", "RTA Version", rtaVersion);
                    writer.WriteLine("{0},{1}", ModuleVersionFileHeader, moduleVersion);
                }
            }
        }

        protected void GetVersionsFromParametersFile(string runFolder, ref string rtaVersion,
            ref string controlSoftwareVersion, ref string controlSoftwareName)
        {
            var parametersFile = Path.Combine(runFolder, "runParameters.xml");
            // All three are reset first, so a missing runParameters.xml yields "NA". A file that
            // lacks a tag yields an empty string for that value instead.
            rtaVersion = "NA";
            controlSoftwareVersion = "NA";
            controlSoftwareName = "NA";

            if (File.Exists(parametersFile))
            {
                try
                {
                    var xDoc = new XmlDocument();
                    // With no resolver, loading does not fetch DTDs or entities that the file
                    // refers to.
                    xDoc.XmlResolver = null;
                    xDoc.Load(parametersFile);

                    // Only the first element with each tag name is read, wherever it sits in the
                    // document.
                    var elements = xDoc.GetElementsByTagName("RTAVersion");
                    rtaVersion = elements.Count > 0 ? elements[0].InnerText : "";

                    elements = xDoc.GetElementsByTagName("ApplicationVersion");
                    controlSoftwareVersion = elements.Count > 0 ? elements[0].InnerText : "";

                    elements = xDoc.GetElementsByTagName("ApplicationName");
                    controlSoftwareName = elements.Count > 0 ? elements[0].InnerText : "";
                }
                catch (IOException)
                {
                    Logger.Debug("Unable to get software versions from runParameters.xml");
                }
            }
        }

        protected void CopyFastQFiles(IModuleCopyService copyService)
        {
            const string baseCallsFolder = @"Data\Intensities\BaseCalls\";
            // Queues every top-level file in BaseCalls, whatever its extension. A missing
            // BaseCalls folder makes GetFiles throw DirectoryNotFoundException.
            var files = Directory.GetFiles(Path.Combine(RunFolder, baseCallsFolder), "*.*", SearchOption.TopDirectoryOnly);

            foreach (var file in files)
            {
                // The destination keeps the BaseCalls prefix, so files land at the same relative
                // path under the copy target.
                copyService.QueueFileCopy(file, Path.Combine(baseCallsFolder, Path.GetFileName(file)), policy: CopyPolicy.AlwaysCopy, archive: false, compress: false);
            }
        }

        protected void CopyAnalysisFolder(IModuleCopyService copyService)
        {
            var analysisFiles = Directory.GetFiles(AnalysisFolder, "*.*", SearchOption.AllDirectories);
            
            foreach (var file in analysisFiles)
            {
                // Turns the absolute path into a run-relative one. For example,
                // R\Alignment_3\t\x.txt becomes Alignment_3\t\x.txt once R and the leading
                // backslash are stripped.
                string copyLocation = file.Substring(RunFolder.Length).TrimStart(new char[] { '\\' });
                copyService.QueueFileCopy(file, copyLocation, policy: CopyPolicy.AlwaysCopy, archive: false, compress: false);
            }
        }

        protected void CopyExtraRunFiles(IModuleCopyService copyService)
        {
            // Copy top-level info and log files in the run folder
            var filters = new string[] { "CompletedJobInfo.xml", "*RunStatistics.xml", "SampleSheet.csv" , "*.txt"};

            foreach (string filter in filters)
            {
                // Only the run folder's top level is searched; none of these four patterns can
                // match the same file twice.
                var files = Directory.GetFiles(_runFolder, filter, SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    copyService.QueueFileCopy(file, Path.GetFileName(file), policy: CopyPolicy.AlwaysCopy, archive: false, compress: false);
                }
            }
        }

        private void RunIsis()
        {
            try
            {
                // With skipisis set to "true", neither the sample sheet nor the launch happens,
                // and InternalExecute carries on to reporting.
                if (Analysis.HasParameter("skipisis", null, "true"))
                {
                    Logger.Debug("Skipping Isas");
                    return;
                }

                Logger.Debug("Generate sample sheet for Isis");
                this.GenerateSampleSheetForIsis();

                Logger.Debug("Start Isas");
                int startCheckpoint = -1;
                int stopCheckpoint = -1;

                AnalysisParameter param = Analysis.GetParameter("IsisStartStep", "Int", false);

                if (param != null)
                {
                    // int.Parse throws on a non-integer value, and the catch below reports it with
                    // the "Isas error - " prefix.
                    startCheckpoint = int.Parse(param.Value);
                }

                if (!LaunchAnalysis(startCheckpoint, stopCheckpoint, "AnalysisLog.txt", "AnalysisError.txt"))
                {
                    return;
                }

                // WaitOne(0) only tests the events and does not wait, so LaunchAnalysis must not
                // return true before the launcher has signalled. Errors are checked first, so an
                // errored run fails even if the complete event is also set.
                if (_isisErrored.WaitOne(0))
                {
                    throw new Exception(_isisErrorMessage);
                }
                if (!_isisComplete.WaitOne(0))
                {
                    throw new Exception("Stopped running unexpectedly");
                }

                Logger.Debug("Isas complete");
            }
            catch (Exception exception)
            {
                // Every failure in this method, including the two throws above, reaches the caller
                // with this prefix and the original as the inner exception.
                throw new Exception("Isas error - " + exception.Message, exception);
            }
        }

        protected virtual void GenerateReportFile()
        {
            //Only overridden if necessary
        }

        protected void GenerateReportDatFile(String moduleName, String runFolder, String assayType)
        {
            var runParametersFile = Path.Combine(runFolder, "runParameters.xml");
            string instrumentName = "";
            // Nothing is written unless GetRunParameters returns true and assayType is non-empty.
            if (GetRunParameters(runParametersFile, ref instrumentName))
            {
                if (!String.IsNullOrEmpty(assayType))
                {
                    //Encrypt the contents of ReportInfo.dat
                    using (StreamWriter reportInfoWriter = new StreamWriter(new EncryptedFileStream(Path.Combine(runFolder, "ReportInfo.dat"), instrumentName, FileAccess.Write)))
                    {
                        // The single line is "instrumentName,assayType", written through
                        // EncryptedFileStream using the instrument name.
                        reportInfoWriter.WriteLine(String.Format("{0},{1}", instrumentName, assayType));
                        reportInfoWriter.Close();
                    }
                }
            }
        }

        #endregion methods

        #region events

        public override void GenerateSampleSheet(long runId, long analysisId, string runFolder, string experimentName)
        {
            Logger.Debug(String.Format("Starting sample sheet generation for the run with ID {0}", runId));

            // Loads the run, analysis, module, resources and libraries itself, because this entry
            // point does not go through InternalExecute.
            Analysis = Connection.GetAnalysis(analysisId);
            Run = Connection.GetRun(runId);
            Module = Connection.GetModule(Run.Module.Name, Run.Module.VersionName);

            ModuleResources = Connection.GetAllResources(Run.Module, 25);
            Libraries = Connection.GetAllLibraries(Analysis, 25);

            _runFolder = runFolder;
            Run.ExperimentName = experimentName;

            // this value is passed back to LRM and keps it from trying to move manifest files into the run folder
            var analysisparms = new List<AnalysisParameter>(Analysis.Parameters);
            analysisparms.Add(new AnalysisParameter { Type = "skipmanifestcopy", Value = true.ToString() });
            // The parameters are copied into a new list with the extra entry appended, then
            // assigned back as the analysis's parameter sequence.
            Analysis.Parameters = analysisparms.AsEnumerable();

            this.CopyManifestsToRunFolder();
            this.CopyAnalysisDependenciesToRunFolder();
            // Stops after the sample sheet: no analysis folder is created and no analysis is
            // launched.
            GenerateSampleSheetForIsis();

        }

        protected void UpdateWorkflowVersionInLogFiles(string logFilePath)
        {
            if (File.Exists(logFilePath))
            {
                string contents = File.ReadAllText(logFilePath);
                // The replacement writes "Version" with a capital V, which the pattern does not
                // match. Running this again on the same file therefore leaves already-stamped
                // lines alone.
                contents = Regex.Replace(contents, WorkflowVersionRegex, "Workflow Version " + ExecutingModule.VersionName + ":");
                File.WriteAllText(logFilePath,contents);
            }
        }

        protected void ValidateChecksum(string checksumFile)
        {
            var resourceManifest = new HashedResourceManifest(checksumFile, true);
            // A manifest whose files fail the check stops the workflow. The exception is logged
            // before it is thrown.
            if (!resourceManifest.AreFilesSecure)
            {
                var exception = new Exception("The selected module is unavailable. Contact Contoso Technical Support for help reinstalling the module.");
                Logger.Exception(exception);
                throw exception;
            }
        }

        protected void LauncherFinished(string message)
        {
            Logger.Debug("Isas complete: " + message);
            _isisComplete.Set();
        }

        protected void LauncherErrored(string message)
        {
            Logger.Debug("Isas errored: " + message);
            // The message is stored before the event is set, so RunIsis finds it once it sees the
            // event signaled.
            _isisErrorMessage = message;
            _isisErrored.Set();
        }

        public UploadContract GetDefaultUploadContract(string moduleName)
        {
            UploadContract retContract = new UploadContract
            {
                RunName = Run.Name,
                OriginatingSoftwareApplication = moduleName
            };
            List<FolderContract> folderContracts = new List<FolderContract>();
            DirectoryInfo runFolderInfo = new DirectoryInfo(Run.RunFolder);
            // For Run.RunFolder D:\Runs\R1 and AnalysisFolder D:\Runs\R1\Alignment_3\t, the root
            // becomes D:\Runs, the run folder R1, and the data folder Alignment_3\t. A run folder
            // with no parent is used as its own root.
            string relativeDataFolder = AnalysisFolder.Replace(runFolderInfo.FullName + Path.DirectorySeparatorChar, "");
            //Folder containing the analysis files
            folderContracts.Add(new FolderContract()
            {
                RootFolder = runFolderInfo.Parent != null ? runFolderInfo.Parent.FullName : Run.RunFolder,
                RelativeRunFolder = runFolderInfo.Name,
                RelativeDataFolder = relativeDataFolder,
                FileContracts = new FileContract[]
                        {
                           new FileContract() { Category="data", CopyPolicy = CopyPolicy.AlwaysCopy, DestinationOutputChannelNames=new string[]{"FileChannel"}, FilenameSearchPattern="*.*"}
                        },
                SearchRecursively = true
            });

            //Extra run files in the root of the run folder
            folderContracts.Add(new FolderContract()
            {
                RootFolder = runFolderInfo.Parent != null ? runFolderInfo.Parent.FullName : Run.RunFolder,
                RelativeRunFolder = runFolderInfo.Name,
                RelativeDataFolder = "",
                FileContracts = new FileContract[]
                        {
                           new FileContract() { Category="data", CopyPolicy = CopyPolicy.CopyIfNewer, DestinationOutputChannelNames=new string[]{"FileChannel"}, FilenameSearchPattern="*.txt"},
                           new FileContract() { Category="data", CopyPolicy = CopyPolicy.CopyIfNewer, DestinationOutputChannelNames=new string[]{"FileChannel"}, FilenameSearchPattern="CompletedJobInfo.xml"},
                           new FileContract() { Category="data", CopyPolicy = CopyPolicy.CopyIfNewer, DestinationOutputChannelNames=new string[]{"FileChannel"}, FilenameSearchPattern="*RunStatistics.xml"},
                           new FileContract() { Category="data", CopyPolicy = CopyPolicy.CopyIfNewer, DestinationOutputChannelNames=new string[]{"FileChannel"}, FilenameSearchPattern="SampleSheet.csv"},
                           new FileContract() { Category="data", CopyPolicy = CopyPolicy.CopyIfNewer, DestinationOutputChannelNames=new string[]{"FileChannel"}, FilenameSearchPattern="SoftwareVersionsFile.csv"}
                        },
                SearchRecursively = false
            });

            // The first contract recursively copies the analysis folder every time. The second
            // copies only the listed top-level run files, and only when they are newer.
            retContract.FolderContracts = folderContracts.ToArray();
            retContract.OutputChannelContracts = new OutputChannelContract[]
            {
                new OutputChannelContract()
                {
                    // Every FileContract names "FileChannel", so this channel must keep that name;
                    // it copies to Run.OutputLocation under a folder named Run.Name.
                    Name = "FileChannel",
                    RelativeRunFolder = Run.Name,
                    Type = OutputChannelType.LocalLan,
                    RootFolder = Run.OutputLocation
                }
            };

            retContract.RunCompletionSignals = new string[] { CompleteSignal };
            retContract.Signals = new Signal[] { new Signal() { Name = CompleteSignal } };
            // The completion signal file is placed in the run folder itself.
            retContract.UploadCompletionSignalFiles = new string[] { Path.Combine(Run.RunFolder, "CopyComplete.txt") };
            // Validated for the paths of this system before being returned, so a malformed
            // contract fails here rather than in the copy service.
            retContract.Validate(Path.DirectorySeparatorChar == '\\' ? Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem.Windows : Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem.Linux);
            return retContract;
        }
        #endregion events

    }
}
