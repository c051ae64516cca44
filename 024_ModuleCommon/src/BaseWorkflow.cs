/*
 * Provides the shared base for analysis modules. It checks an uploaded sample sheet and turns it
 * into JSON run-creation data, and it runs an analysis by loading that analysis's records from the
 * API and then handing control to the derived class. ValidateSampleSheetAndCreateRun parses the
 * sheet and runs the header, reads, settings, optional manifest and data validators in that order.
 * It builds the run payload only when none of them reported a message; derived classes supply the
 * data validator and can replace the others through virtual hooks. Configure must be called first
 * to create Connection. ExecuteAnalysis then fills the Analysis, Run, Module, resource and library
 * properties, stores the copy service and calls InternalExecute with the run folder.
 */
using System.Xml;
using Ralnedex.MAP.Api.Client;
using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Api.Model.Constants;
using Ralnedex.MAP.Api.Model.Model;
using Ralnedex.MAP.Common.Logging;
using Ralnedex.MAP.Common.Utility;
using Ralnedex.MAP.Interfaces;
using Ralnedex.MAP.Interfaces.Infrastructure;
using Ralnedex.MAP.Interfaces.Interfaces;
using log4net;
using ModuleCommon.Extensions;
using ServiceStack.ServiceClient.Web;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using ModuleCommon.SampleSheetHelper;
using SampleSheetImportResult = Ralnedex.MAP.Interfaces.Infrastructure.SampleSheetImportResult;
using ModuleFileResult = Ralnedex.MAP.Interfaces.Infrastructure.ModuleFileResult;
using File = System.IO.File;

namespace ModuleCommon
{
    public abstract class BaseWorkflow : MarshalByRefObject, IModule3
    {
        /// <summary>
        /// Static, so one lock is shared by every workflow instance in the AppDomain. Loads of XML
        /// files through GetApplicationName and GetRunParameters therefore happen one at a time.
        /// </summary>
        private static readonly object ConfigLock = new object();

        /// <summary>
        /// Number of index columns a sample sheet's Data section can have. GetAllowedIndices
        /// returns these values, and ValidateSampleSheetAndCreateRun compares them against the
        /// columns it finds.
        /// </summary>
        private const int NO_INDEX = 0;
        private const int SINGLE_INDEX = 1;
        private const int DUAL_INDEX = 2;

        /// <summary>
        /// Base workflow construction. Sets the module name and obtains the logger.
        /// </summary>
        public BaseWorkflow(string name)
        {
            // Initialize
            Name = name;
            // The logger is keyed on GetType(), so log output carries the name of the concrete
            // derived module rather than this base class.
            var l4n = LogManager.GetLogger(GetType());
            Logger = new Log4netLogger(l4n, false);
        }

        #region Workflow Properties

        public string Name { get; private set; }

        /// <summary>
        /// Set by SetupAnalysisData. IsSkipCopy and IsAnalysisLockingDisabled read its Parameters,
        /// so they only work after ExecuteAnalysis has loaded it.
        /// </summary>
        protected Analysis Analysis { get; set; }

        protected Run Run { get; set; }

        protected Module Module { get; set; }

        /// <summary>
        /// Same as Module when the run's module version is active. Otherwise it is the first other
        /// active version found by SetupAnalysisData, or left unchanged if none is active.
        /// </summary>
        protected Module ExecutingModule { get; set; }

        protected List<ResourceCompact> ModuleResources { get; set; }

        protected List<Library> Libraries { get; set; }
       
        /// <summary>
        /// Only one of RCS and UCS is assigned per execution, depending on which ExecuteAnalysis
        /// overload was called. The other keeps its previous value.
        /// </summary>
        protected IModuleCopyService RCS { get; set; }

        protected IModuleUniversalCopyService UCS { get; set; }

        /// <summary>
        /// Created by Configure. Nearly every method here calls through it, so it must be set
        /// before any validation or execution.
        /// </summary>
        public IMapConnection Connection { get; set; }

        protected ILogger Logger { get; private set; }

        protected string WorkflowDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Each read of this property makes a fresh system-setting call through Connection; the
        /// result is not cached.
        /// </summary>
        public string GenomeInstallDirectory => GetGenomeInstallDirectory();

        public bool CompatibilityMode { get; set; }

        #endregion            

        #region Abstract Methods

        /// <summary>
        /// Internally executes the module and performs the necessary operations. Must be implemented by the child class. Defines what a module will do.
        /// </summary>
        /// <returns>ResultStatus, Success if the workflow execution was successful.</returns>
        public abstract ResultStatus InternalExecute(string runFolder, CancellationToken cancellationToken);
        /// <summary>
        /// Part of the IModule3 surface that each concrete module must implement; the base class
        /// itself never calls these.
        /// </summary>
        public abstract bool IsValidPartNumber(string partNumber, ConsumableType type);
        public abstract void GenerateSampleSheet(long runId, long analysisId, string runFolder, string experimentName);
        public abstract void UpdateAnalysisResult(string resultsValue, string analysisFolder, long runId, long analysisId, string moduleName, string moduleVersion);
        /// <summary>
        /// Returns the final path segment of the URI. For a path ending in runs/42 this gives "42";
        /// a trailing slash would stay in the segment ("42/").
        /// </summary>
        public static string GetByHref(Uri href)
        {
            return href.Segments.Last();
        }
        #endregion

        #region Virtual Methods

        /// <summary>
        /// Updates the analysis result with eSignature details. By default delegates to the overload taking the copy service.
        /// </summary>
        public virtual void UpdateAnalysisResult(ref string resultValue, string analysisFolder, long runId, long analysisId, string moduleName, string moduleVersion, long analysisResultId, string eSignName, DateTime esignTime, string comments, string eSignUserName, IModuleUniversalCopyService service)
        {
            // The e-signature arguments are dropped and resultValue is passed on unchanged. An
            // override is needed for the signature details or the ref update to have any effect.
            UpdateAnalysisResult(resultValue, analysisFolder, runId, analysisId, moduleName, moduleVersion, service);
            
        }

        /// <summary>
        /// Updates the analysis result using the given copy service. By default delegates to the abstract overload.
        /// </summary>
        public virtual void UpdateAnalysisResult(string resultValue, string analysisFolder, long runId, long analysisId, string moduleName, string moduleVersion, IModuleUniversalCopyService service)
        {
            // This overload ignores the copy service. The chain of overloads ends at the abstract
            // six-argument version.
            UpdateAnalysisResult(resultValue, analysisFolder, runId, analysisId, moduleName, moduleVersion);
        }

        /// <summary>
        /// Base modules report no disk requirement. Overrides can call calculateDiskSpace with
        /// their per-instrument maxima.
        /// </summary>
        public virtual long GetDiskSpace(long maxClustersPerTile, int totalNumberOfTiles, int totalNumberOfCycles)
        {
            return 0;
        }

        /// <summary>
        /// The result depends on the instrument name returned by the API. Names other than iSeq,
        /// MiniSeq, MiSeq and NextSeq leave the total at 0.
        /// </summary>
        public long calculateDiskSpace(long maxClustersPerTile, int totalNumberOfTiles, int totalNumberOfCycles, int iSeqMax, int miniSeqMax, int miSeqMax)
        {
            // Get instrument type using a call to LIMS. 
            var instrumentType = Connection.GetInstrumentInfo().Name;

            var dsc = new DiskSpaceCalculator();
            // The multiplier is a long, so the products below are computed in 64-bit arithmetic
            // even though the max arguments are ints.
            long kiloByte = 1000000000;
            long totalDiskSpace = 0;

            // Limit the total number of read cycles to a maximum of 600 cycles.
            totalNumberOfCycles = totalNumberOfCycles > 600 ? 600 : totalNumberOfCycles;

            switch (instrumentType)
            {
                case "iSeq":
                    // The multiplication happens before the division, so truncation only affects
                    // the final value. With iSeqMax 2 and 150 cycles: 1000000000 * 2 * 150 / 300 =
                    // 1000000000.
                    totalDiskSpace = kiloByte * iSeqMax * totalNumberOfCycles / 300; 
                    break;
                case "MiniSeq":
                    totalDiskSpace = kiloByte * miniSeqMax * totalNumberOfCycles / 300;                  
                    break;
                case "MiSeq":
                    // MiSeq divides by 600 instead of 300, so it reaches its full multiplier only
                    // at the 600-cycle cap. For example, 300 cycles with miSeqMax 4 gives
                    // 2000000000.
                    totalDiskSpace = kiloByte * miSeqMax * totalNumberOfCycles / 600;
                    break;
                case "NextSeq":
                    // NextSeq uses the cluster and tile figures through DiskSpaceCalculator. The
                    // other instruments ignore maxClustersPerTile and totalNumberOfTiles.
                    totalDiskSpace = dsc.GetAnalysisDiskSpace(maxClustersPerTile, totalNumberOfTiles, totalNumberOfCycles);
                    break;
            }
            return totalDiskSpace;
        }

        #endregion

        #region Start Analysis Methods

        /// <summary>
        /// WarningResult and ErrorResult differ only in the boolean passed first to the
        /// SampleSheetImportResult constructor. Both copy the messages into an array and default
        /// the run id to 0.
        /// </summary>
        protected SampleSheetImportResult WarningResult(IEnumerable<string> errorDetails, int runId = 0)
        {
            return new SampleSheetImportResult(true, runId, errorDetails.ToArray());
        }

        protected SampleSheetImportResult ErrorResult(IEnumerable<string> errorDetails, int runId = 0)
        {
            return new SampleSheetImportResult(false, runId, errorDetails.ToArray());
        }

        /// <summary>
        /// Maps the kit's index strategy name to the index counts it permits. A strategy string
        /// that matches no case returns an empty list, the same as NoIndex, so any index count
        /// would then be rejected.
        /// </summary>
        private IEnumerable<int> GetAllowedIndices(KitCompact kit)
        {
            if (kit == null)
            {
                // They need to be able to validate a SampleSheet with a Custom Kit that is not in LIMS
                // The API validates the SampleSheet when creating the Run, so this module has to return the validation result to the WebApp
                // Set the index strategy to All (0, 1, 2) so the not found Custom Kit doesn't cause an error here
                return new[] { NO_INDEX, SINGLE_INDEX, DUAL_INDEX };
            }

            //kit.IndexStrategy values are constrained to NoAndSingle, SingleOnly, All, SingleAndDual, NoAndDual, DualOnly, NoIndex
            var allowedIndices = new List<int>();
            switch (kit.IndexStrategy)
            {
                case "NoAndSingle": 
                {
                    allowedIndices.Add(NO_INDEX);
                    allowedIndices.Add(SINGLE_INDEX);
                    break;
                }
                case "SingleOnly": 
                {
                    allowedIndices.Add(SINGLE_INDEX);
                    break;
                }
                case "All": 
                {
                    allowedIndices.Add(NO_INDEX);
                    allowedIndices.Add(SINGLE_INDEX);
                    allowedIndices.Add(DUAL_INDEX);
                    break;
                }
                case "SingleAndDual":
                {
                    allowedIndices.Add(SINGLE_INDEX);
                    allowedIndices.Add(DUAL_INDEX);
                    break;
                }
                case "NoAndDual":
                {
                    allowedIndices.Add(NO_INDEX);
                    allowedIndices.Add(DUAL_INDEX);
                    break;
                }
                case "DualOnly":
                {
                    allowedIndices.Add(DUAL_INDEX);
                    break;
                }
                case "NoIndex": 
                {
                    //leave the list empty
                    break;
                }
            }
            return allowedIndices;
        }

        /// <summary>
        /// Returns the sample's id as text, or "0" when the API finds no sample by that name. It is
        /// called once per Data row, so each row costs one API request.
        /// </summary>
        private string LookupSampleID(string name)
        {
            var sample = Connection.GetSample(name, throwNotFoundExc: false);

            return sample?.Id.ToString() ?? "0";
        }

        /// <summary>
        /// Sample_ID serves as both the sample name and the lookup key. Description falls back to
        /// an empty string when the column or value is absent.
        /// </summary>
        private SampleDto GetSampleFromDataRow(DataRow dataRow)
        {
            return new SampleDto
            {
                Name = dataRow["Sample_ID"].ToString(),
                Description = dataRow.GetValueOrDefault("Description", string.Empty),
                SampleId = LookupSampleID(dataRow["Sample_ID"].ToString()),
            };
        }

        /// <summary>
        /// The index columns are read only when the corresponding flag is true. The flags must
        /// therefore agree with the columns present, or the row indexer will fail on the missing
        /// column.
        /// </summary>
        private LibraryDto GetLibraryFromDataRow(DataRow dataRow, bool hasIndex1Cycles, bool hasIndex2Cycles,string plateWell = "")
        {
            return new LibraryDto
            {
                SampleName = dataRow["Sample_ID"].ToString(),
                Index1Id = hasIndex1Cycles
                    ? dataRow["index"].ToString()
                    : "",
                Index2Id = hasIndex2Cycles
                        ? dataRow["index2"].ToString()
                        : "",
                Name = dataRow["Sample_ID"].ToString(),
                PlateWell = plateWell
            };
        }

        /// <summary>
        /// Gets the validator for the Data section of the sample sheet. Must be overridden by modules that validate sample sheets.
        /// </summary>
        protected virtual DataValidator GetDataValidator(IMapConnection connection, string kitName, bool isCustomKit,
            Dictionary<string, string> manifestResult = null)
        {
            // ValidateSampleSheetAndCreateRun always calls this hook. Any module that accepts
            // sample sheets must override it.
            throw new NotSupportedException("This module does not provide a data validator");
        }

        protected virtual bool GetIsPlateView()
        {
            return false;
        }

        protected virtual SettingsValidator GetSettingsValidator(IMapConnection connection = null)
        {
            return new SettingsValidator(connection);
        }

        protected virtual string GetManifestTypeName()
        {
            return "manifest";
        }


        /// <summary>
        /// Returning null is only allowed when SupportedSections excludes Manifests. Otherwise
        /// ValidateSampleSheetAndCreateRun throws InvalidOperationException.
        /// </summary>
        protected virtual ManifestsValidator GetManifestsValidator()
        {
            return null;
        }

        protected virtual IEnumerable<string> GetModuleSpecificErrors(SampleSheet sampleSheet, IEnumerable<KitCompact> kitsInfo)
        {
            return new string[]{};
        }

        /// <summary>
        /// Collects messages from every stage into one list and returns early in three places:
        /// after parse errors, after an invalid kit, and when the sample limit is exceeded. If any
        /// message exists at the end, no run data is produced. On success the result carries the
        /// run payload and manifest list as JSON strings.
        /// </summary>
        public virtual SampleSheetImportResult ValidateSampleSheetAndCreateRun(string fileName, string fileContentStr, string moduleName, string moduleVersion)
        {
            // This List will hold any errors thar result from the various validator calls
            var warnings = new List<string>();
            
            var kitsInfo = Connection.GetListKitsForModule(moduleName).Items;
            // The sheet parser is restricted to the sections this module declares. Overrides of
            // SupportedSections change what is parsed and which validators are required.
            var sampleSheet = new SampleSheet(SupportedSections);
            
            // Parse function sets the ErrorList if any syntax errors exist
            sampleSheet.ParseSampleSheet(fileContentStr).Where(parseResult => parseResult.HasError).SelectMany(parseResult => parseResult.ErrorList).ToList().ForEach(warnings.Add);
            // Syntax errors stop validation before any section is read, because the section data
            // may be incomplete.
            if (warnings.Any())
            {
                return WarningResult(warnings);
            }

            var headerDictionary = sampleSheet.GetData<Dictionary<string, string>>(Sections.Header);
            var headerValidator = new HeaderValidator(Connection, kitsInfo);
            var hvr = headerValidator.Validate<Dictionary<string, string>>(headerDictionary);
            if (hvr.HasError)
            {
                warnings.AddRange(hvr.ErrorList);
                // Other header errors are kept and validation continues. Only an unrecognised kit
                // stops here, because later steps take the kit name, custom-kit flag and kit id
                // from the header validator.
                if (headerValidator.IsValidKit == false)
                {
                    return WarningResult(warnings);
                }
            }

            var readsData = sampleSheet.GetData<List<int>>(Sections.Reads);
            var readsValidator = new ReadsValidator(Connection, headerValidator.KitName, headerValidator.IsCustomKit);
            var rdr = readsValidator.Validate<List<int>>(readsData);
            if (rdr.HasError)
            {
                warnings.AddRange(rdr.ErrorList);
                
            }

            var settingsData = sampleSheet.GetData<Dictionary<string, string>>(Sections.Settings);
            var settingsValidator = GetSettingsValidator(Connection);
            var svr = settingsValidator.Validate<Dictionary<string, string>>(settingsData);
            if (svr.HasError)
            {
                warnings.AddRange(svr.ErrorList);
            }

            Dictionary<string, string> manifestResult = null;
            var manifestsValidator = GetManifestsValidator();
            if (manifestsValidator != null)
            {
                manifestResult = sampleSheet.GetData<Dictionary<string, string>>(Sections.Manifests);
                var mvr = manifestsValidator.Validate<Dictionary<string, string>>(manifestResult);
                if (mvr.HasError)
                {
                    warnings.AddRange(mvr.ErrorList);
                }
            }
            else if (SupportedSections.Contains(Sections.Manifests))
            {
                // Thrown rather than reported as a message: a module that declares a Manifests
                // section must also supply a validator for it.
                throw new InvalidOperationException("This module requires a manifest validator");
            }

            var dataTable = sampleSheet.GetData<DataTable>(Sections.Data);
            var dataValidator = GetDataValidator(Connection, headerValidator.KitName, headerValidator.IsCustomKit, manifestResult);
            string warning;
            // The sample-count limit is checked before row validation. Exceeding it returns an
            // ErrorResult at once, carrying any earlier messages plus the limit message.
            if (dataValidator.IsSamplesCountOverSampleLimit(moduleName, moduleVersion, dataTable.Rows.Count, out warning))
            {
                warnings.Add(warning);
                return ErrorResult(warnings); 
            }
            var dvr = dataValidator.Validate<DataTable>(dataTable);
            if (dvr.HasError)
            {
                warnings.AddRange(dvr.ErrorList);
            }

            // kit is null for a custom kit missing from the module's kit list. GetAllowedIndices
            // then allows all three counts, so the message below is only reached with a non-null
            // kit.
            var kit = kitsInfo.FirstOrDefault(k => k.Name == headerValidator.KitName);
            // The count is taken from column presence alone. A sheet with an index2 column counts
            // as dual even if it has no index column; with only index it is single; with neither
            // it is none.
            var indexes = dataTable.Columns.Contains("index2") ? DUAL_INDEX : (dataTable.Columns.Contains("index") ? SINGLE_INDEX : NO_INDEX);
            var allowedIndices = GetAllowedIndices(kit);
            if (!allowedIndices.Contains(indexes))
            {
                warnings.Add($"Kit {kit.Name} does not allow {indexes} indexes.");
            }

            string experimentName;
            // TryGetValue sets the out value to null when the key is absent, overriding the
            // empty-string initialisers below. The IsNullOrEmpty test on chemistry covers that
            // case, but experimentName and description can stay null.
            headerDictionary.TryGetValue("experiment name", out experimentName);
            
            string chemistry = string.Empty;
            headerDictionary.TryGetValue("chemistry", out chemistry);
            
            string description = string.Empty;
            headerDictionary.TryGetValue("description", out description);

            if (string.IsNullOrEmpty(chemistry))
            {
                // A missing chemistry takes the value the data validator derives. This also means
                // the MiSeq comparison below cannot find a mismatch in that case.
                chemistry = dataValidator.GetChemistry();
            }

            var instrument = Connection.GetInstrumentInfo().Name;
            // On MiSeq only, the given chemistry must equal the derived one, ignoring case. The
            // message chosen depends on the given value: Amplicon and Default get specific
            // explanations, and anything else is reported as invalid.
            if ((instrument == "MiSeq") 
                && (dataValidator.GetChemistry().ToLower() != chemistry.ToLower()))
            {
                if (chemistry.ToLower() == "amplicon")
                {
                    warnings.Add("The 'Amplicon' chemistry type requires two index reads.");
            }
                else if(chemistry.ToLower() =="default")
                {
                    warnings.Add("The 'Default' chemistry type cannot have more than one index reads.");
                    }
                else
                {
                    warnings.Add($"{chemistry} is not a valid chemistry type");
                }
            }
           

            // Module-specific checks run last, after every shared validator. Their messages count
            // the same as all others in the final test.
            warnings.AddRange(GetModuleSpecificErrors(sampleSheet, kitsInfo));

            if (warnings.Any())
            {
                return WarningResult(warnings);
            }

            // From here on every validator has passed, so the settings, reads and data values are
            // assumed present and well formed.
            var runResult = new SampleSheetImportResult { HasError = false };
            var customRead1Primer = false;
            var customRead2Primer = false;
            var customIndex1Primer = false;
            var customIndex2Primer = false;
            

            if (settingsData.Keys.Contains("customread1primermix"))
            {
                // Primer settings count only when their lowercase value is exactly c1 for read 1,
                // c3 for read 2 and c2 for the index primers; any other value leaves the flag
                // false.
                if (settingsData["customread1primermix"].ToLower() == "c1")
                {
                    customRead1Primer = true;
                }
            }

            if (settingsData.Keys.Contains("customread2primermix"))
            {
                if (settingsData["customread2primermix"].ToLower() == "c3")
                {
                    customRead2Primer = true;
                }
            }
            // Custom Index Support 
            if (instrument == "MiSeq")
            {
                // A custom index primer mix setting of c2 enables both custom index primers
                if (settingsData.Keys.Contains("customindexprimermix"))
                {
                    // On MiSeq the shared customindexprimermix key turns on both index primer
                    // flags together.
                    if (settingsData["customindexprimermix"].ToLower() == "c2")
                    {
                        customIndex1Primer = true;
                        customIndex2Primer = true;
                    }
                }

                // On MiSeq the per-index keys also set both flags, so c2 in any one of the three
                // keys marks index 1 and index 2 as custom.
                if (settingsData.Keys.Contains("customindex1primermix"))
                {
                    if (settingsData["customindex1primermix"].ToLower() == "c2")
                    {
                        customIndex1Primer = true;
                        customIndex2Primer = true;
                    }
                }

                if (settingsData.Keys.Contains("customindex2primermix"))
                {
                    if (settingsData["customindex2primermix"].ToLower() == "c2")
                    {
                        customIndex1Primer = true;
                        customIndex2Primer = true;
                    }
                }
            }
            else
            {
                // On other instruments each per-index key sets only its own flag, and the shared
                // customindexprimermix key is not read.
                if (settingsData.Keys.Contains("customindex1primermix"))
                {
                    if (settingsData["customindex1primermix"].ToLower() == "c2")
                    {
                        customIndex1Primer = true;
                    }
                }

                if (settingsData.Keys.Contains("customindex2primermix"))
                {
                    if (settingsData["customindex2primermix"].ToLower() == "c2")
                    {
                        customIndex2Primer = true;
                    }
                }
            }

            // The reads list must hold at least one value here. A second value, if present,
            // becomes Read2Cycles; otherwise read 2 is 0 cycles.
            var createRunData = new CreateRunData
            {
                ChemistryType = chemistry,
                ExperimentName = experimentName,
                DontAppendAnalysisId = false,
                Module = moduleName,
                RunDescription = description,
                HasIndex1CustomPrimer = customIndex1Primer,
                HasIndex2CustomPrimer = customIndex2Primer,
                HasRead1CustomPrimer = customRead1Primer,
                HasRead2CustomPrimer = customRead2Primer,
                IsStaged = false, // Stage Analysis options in SampleSheet should be ignored
                ModuleVersion = moduleVersion,
                KitId = headerValidator.KitID,
                Read1Cycles = readsData[0],
                Read2Cycles = readsData.Count > 1 ? readsData[1] : 0
            };

            #region Create AnalysisParameters

            // The parameter list is built in a fixed order: header parameter if any, settings
            // extras, kit name, the data validator's main parameter, then module extras followed
            // by per-sample index, project, name and plate entries.
            createRunData.Parameters = new List<AnalysisParameterDto>();
            if (headerValidator.AnalysisParameters != null)
            {
                createRunData.Parameters.Add(headerValidator.AnalysisParameters);
            }
            createRunData.Parameters.AddRange(settingsValidator.GetModuleSpecificAnalysisParameters());
            createRunData.Parameters.Add(new AnalysisParameterDto { Type = "KitName", Format = "string", Value = headerValidator.KitName });
            createRunData.Parameters.Add(dataValidator.GetAnalysisParameters());
            createRunData.Parameters.AddRange(dataValidator.GetModuleSpecificAnalysisParameters());
            createRunData.Parameters.AddRange(dataValidator.GetI7IndexDTO());
            createRunData.Parameters.AddRange(dataValidator.GetI5IndexDTO());
            createRunData.Parameters.AddRange(dataValidator.GetSampleProjectDTO());
            createRunData.Parameters.AddRange(dataValidator.GetSampleNameDTO());
            createRunData.Parameters.AddRange(dataValidator.GetIndexPlateWellDTO());
            createRunData.Parameters.AddRange(dataValidator.GetIndexPlateDTO());
            // The index cycle counts come from the data validator, not the Reads section. They
            // also decide below whether each library gets index ids.
            createRunData.Index1Cycles = dataValidator.Index1Cycles;
            createRunData.Index2Cycles = dataValidator.Index2Cycles;
            #endregion

            // Map through the samplesheet rows, returning a sample object for each.
            createRunData.Samples =
                dataTable.Rows.Cast<DataRow>().Select(dataRow => GetSampleFromDataRow(dataRow)).ToList();

            // Map through the samplesheet rows, returning a library object for each.
            createRunData.Libraries =
                dataTable.Rows.Cast<DataRow>().Select(dataRow => GetLibraryFromDataRow(dataRow, (dataValidator.Index1Cycles > 1), (dataValidator.Index2Cycles > 1), LookupSampleWell(dataRow, GetIsPlateView()))).ToList();

            // The payload travels as JSON text in RunDataJson, so property names of CreateRunData
            // become the JSON field names.
            var serializer = new JavaScriptSerializer();
            runResult.RunDataJson = serializer.Serialize(createRunData);

            // When no manifests were read, an empty list is still serialised, so FilesDataJson
            // always holds a JSON array.
            var manifestFile = new List<Files>();
            if (manifestResult != null && manifestResult.Any())
            {
                var currentManifest = new Files
                {
                    Type = GetManifestTypeName()
                };
                currentManifest.FilesList = new List<string>();
                // Only the manifest values are kept; the keys from the Manifests section are
                // dropped.
                currentManifest.FilesList.AddRange(manifestResult.Select(m => m.Value));
                manifestFile.Add(currentManifest);
            }
            runResult.FilesDataJson = serializer.Serialize(manifestFile);

            return runResult;
        }

        public virtual bool ValidateModuleFile(string fileType, long fileId, long runId)
        {
            // The base rejects module-file validation. ValidateModuleFileEx calls this, so it
            // throws too unless one of the two is overridden.
            throw new NotSupportedException("This module does not validate module files");
        }

        /// <summary>
        /// Helper method. Open and get application element from the runParameters.xml file in the passed run folder. Sets the application name if the element is found. Catches I/O exceptions.
        /// </summary>
        /// <returns> 
        ///     Returns false if the file doesn't exist, if the file exists, attempt to open configuration. 
        ///         If there are issues with reading the file, return false, otherwise true.
        /// </returns>
        protected bool GetApplicationName(string runFolder, ref string appName)
        {
            // check file exists
            string fileName = Path.Combine(runFolder, "runParameters.xml");

            // appName is cleared first, so callers see an empty string whenever this returns
            // false.
            appName = "";
            if (File.Exists(fileName))
            {
                try
                {
                    // Try and open config and get elements
                    var xmlDoc = new XmlDocument { XmlResolver = null };
                    lock (ConfigLock)
                    {
                        xmlDoc.Load(fileName);
                    }
                    var elements = xmlDoc.GetElementsByTagName("ApplicationName");
                    // A file without an ApplicationName element still returns true, with an empty
                    // name. Only IOException is caught; XML parse errors propagate to the caller.
                    appName = elements.Count > 0 ? elements[0].InnerText : "";
                    return true;
                }
                // if file issue occurs, notify and return false
                catch (IOException)
                {
                    Console.WriteLine("Unable to get application name");
                    return false;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Returns the well only for plate-view modules whose sheet has a Sample_Well column;
        /// otherwise it returns an empty string.
        /// </summary>
        private string LookupSampleWell(DataRow r,bool isPlateView)
        {
            if (isPlateView && r.Table.Columns.Contains("Sample_Well")) 
            {
                return r["Sample_Well"].ToString();
            }
            return "";
        }

        #endregion
        /// <summary>
        /// Defaults to every section. This makes the manifest validator mandatory unless a derived
        /// module narrows the set.
        /// </summary>
        protected virtual Sections SupportedSections { get; } = Sections.AllSections;

        #region Private helper fuctions

        private void PreExecutionCheck()
        {
            // Runs last in SetupAnalysisData, after all API data is loaded, because the folder
            // path comes from the Run record.
            if (!Directory.Exists(Run.RunFolder))
            {
                throw new Exception(string.Format("Run folder '{0}' does not exist", Run.RunFolder));
            }
        }

        public void Configure(string apiUrl, string authKey)
        {
            // Replaces any existing connection. The new one carries the auth key for later API
            // calls.
            Connection = new MapConnection(apiUrl) { AuthKey = authKey };
        }

        public void Configure(string apiUrl, string authKey, bool runInCompatibilityMode)
        {
            // The flag must be set before execution because SetupAnalysisData uses it to choose
            // how the run is fetched.
            CompatibilityMode = runInCompatibilityMode;
            Console.WriteLine("Configured Workflow in Compatibility Mode");
            Configure(apiUrl, authKey);
        }

        /// <summary>
        /// Loads all analysis data before storing the copy service, so a setup failure leaves RCS
        /// unchanged. Any exception is turned into an ErrorStatus instead of propagating.
        /// </summary>
        public ResultStatus ExecuteAnalysis(long analysisId, CancellationToken cancellationToken, IModuleCopyService copyService)
        {
            try
            {
                Console.WriteLine("In ExecuteAnalysis");
                // Pull run and sample info from LIMS
                Logger.Debug(string.Format("Setup and configure workflow '{0}'", Name));

                // Acquire the remote data
                SetupAnalysisData(analysisId);

                // Perform internal execution
                Logger.Debug("Start internal execution");
                RCS = copyService;
                return InternalExecute(Run.RunFolder, cancellationToken);
            }
            catch (MapApiException e)
            {
                Console.WriteLine("API Error - " + e.Message);
                Console.WriteLine(e);
                Console.WriteLine(Connection.ApiUrl);
                Logger.Exception(e);
                // An API exception wrapping a WebServiceException means the server answered with
                // an error. Its message is reported with false as the first ErrorStatus argument,
                // while other API failures pass true.
                if (e.InnerException is WebServiceException)
                {
                    return new ErrorStatus(false, $"API Error - {((WebServiceException)e.InnerException).ErrorMessage}");
                }

                // We have been unable to connect to the 'server', avoid setting analysis to error state
                return new ErrorStatus(true, $"API Error - {e.Message}");
            }
            catch (Exception e)
            {
                Console.WriteLine("Workflow Error - " + e.Message);
                Console.WriteLine(e);
                Logger.Exception(e);
                // Any other failure, including the missing run folder from PreExecutionCheck, is
                // reported with the exception message.
                return new ErrorStatus(false, $"Workflow error - {e.Message}");
            }
        }

        /// <summary>
        /// Identical to the other overload except that the copy service is stored in UCS instead of
        /// RCS.
        /// </summary>
        public ResultStatus ExecuteAnalysis(long analysisId, CancellationToken cancellationToken, IModuleUniversalCopyService copyService)
        {
            try
            {
                Console.WriteLine("In ExecuteAnalysis");
                // Pull run and sample info from LIMS
                Logger.Debug(string.Format("Setup and configure workflow '{0}'", Name));

                // Acquire the remote data
                SetupAnalysisData(analysisId);

                // Perform internal execution
                Logger.Debug("Start internal execution");
                UCS = copyService;
                return InternalExecute(Run.RunFolder, cancellationToken);
            }
            catch (MapApiException e)
            {
                Console.WriteLine("API Error - " + e.Message);
                Console.WriteLine(e);
                Console.WriteLine(Connection.ApiUrl);
                Logger.Exception(e);
                if (e.InnerException is WebServiceException)
                {
                    return new ErrorStatus(false, $"API Error - {((WebServiceException)e.InnerException).ErrorMessage}");
                }

                // We have been unable to connect to the 'server', avoid setting analysis to error state
                return new ErrorStatus(true, $"API Error - {e.Message}");
            }
            catch (Exception e)
            {
                Console.WriteLine("Workflow Error - " + e.Message);
                Console.WriteLine(e);
                Logger.Exception(e);
                return new ErrorStatus(false, $"Workflow error - {e.Message}");
            }
        }


        /// <summary>
        /// Fills the protected properties in dependency order: analysis, then run, module and
        /// resources, then libraries. Each step needs a value from the one before it.
        /// </summary>
        private void SetupAnalysisData(long analysisId)
        {
            Analysis = Connection.GetAnalysis(analysisId);
            // In compatibility mode the run is fetched by numeric id parsed from the last segment
            // of the analysis's run href, so that segment must be a plain number.
            Run = CompatibilityMode ? Connection.GetRun(long.Parse(GetByHref(Analysis.HrefRun))) : Connection.GetRun(Analysis.HrefRun);
            Module = Connection.GetModule(Run.Module.Name, Run.Module.VersionName);

            // Fetch the resources with paging to have more cache reuse. 25 per request still fit within the LOH
            ModuleResources = Connection.GetAllResources(Run.Module, 25);

            if (Module.IsActive)
            {
                ExecutingModule = Module;
            }
            else
            {
                foreach (string version in Module.VersionsList)
                {
                    // The version already known to be inactive is skipped. Each other version
                    // costs one API call, and the first active one found wins.
                    if (version.Equals(Module.VersionName)) continue;
                    Module module = Connection.GetModule(Run.Module.Name, version);
                    if (module.IsActive)
                    {
                        ExecutingModule = module;
                        break;
                    }
                }
            }

            // Fetch the libraries with paging to have more cache reuse. 25 per request still fit within the LOH
            Libraries = Connection.GetAllLibraries(Analysis, 25);

            PreExecutionCheck();
        }

        /// <summary>
        /// Gets the genome install directory from the global admin settings.
        /// </summary>
        private string GetGenomeInstallDirectory()
        {
            var globalAdminSettings = new GlobalAdminSettings();
            // The GlobalAdmin setting's value is JSON that is deserialised into
            // GlobalAdminSettings before the directory is read.
            Serialization.DeSerializeObjectFromJsonString(Connection.GetSystemSetting("GlobalAdmin").Value, ref globalAdminSettings);

            return globalAdminSettings.GenomeInstallDirectory;
        }

        /// <summary>
        /// Parses the passed xml file string to find the run ID. Opens the passed file and reads the xml to break down config elements. 
        /// </summary>
        /// <returns> 
        ///     Returns false if file not found, true if found and able to return run ID.
        /// </returns> 
        protected bool GetRunParameters(string fileName, ref string runID)
        {
            // Unlike GetApplicationName, runID is only written on success. On false the caller's
            // value is left as passed.
            if (File.Exists(fileName))
            {
                try
                {
                    var xmldoc = new XmlDocument { XmlResolver = null };
                    lock (ConfigLock)
                    {
                        xmldoc.Load(fileName);
                    }
                    var elements = xmldoc.GetElementsByTagName("RunID");
                    // A readable file without a RunID element still returns true, with an empty
                    // id.
                    runID = elements.Count > 0 ? elements[0].InnerText : "";
                    return true;
                }
                // This will often be the 'File not found' exception (IOException)
                catch (IOException)
                {
                    Console.WriteLine("Unable to get run parameters");
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the skip copy parameter from analysis definition, if it exists
        /// </summary>
        protected virtual bool IsSkipCopy()
        {
            // Matched on the parameter Name, ignoring case. A missing parameter or a value that
            // bool.TryParse cannot read, such as "yes", gives false.
            AnalysisParameter skipCopyParam = Analysis.Parameters.FirstOrDefault(p => p.Name != null && p.Name.Equals("SkipCopy", StringComparison.OrdinalIgnoreCase));
            bool skipCopy = false;
            if (skipCopyParam != null)
                bool.TryParse(skipCopyParam.Value, out skipCopy);

            return skipCopy;
        }

        protected bool IsAnalysisLockingDisabled()
        {
            // This flag is matched on the parameter Type, not Name, ignoring case. Unparseable
            // values give false, the same as an absent parameter.
            AnalysisParameter analysisLockDisabledParam = Analysis.Parameters.FirstOrDefault(p => p.Type != null && p.Type.Equals("DisableAnalysisLocking", StringComparison.OrdinalIgnoreCase));
            bool analysisLockDisabled = false;
            if (analysisLockDisabledParam != null)
                Boolean.TryParse(analysisLockDisabledParam.Value, out analysisLockDisabled);

            return analysisLockDisabled;
        }

        public virtual ModuleFileResult ValidateModuleFileEx(string fileType, long fileId, long runId)
        {
            // Wraps the boolean result for callers that expect a ModuleFileResult; only Valid is
            // set.
            return new ModuleFileResult { Valid = ValidateModuleFile(fileType, fileId, runId) };
        }
        #endregion
    }
}
