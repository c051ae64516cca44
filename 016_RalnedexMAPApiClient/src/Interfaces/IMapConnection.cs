/*
 * Defines the disposable client contract for one MAP server session. A single object holds the API
 * URL and the session auth key, and exposes calls for login, system settings, jobs, analyses,
 * runs, modules, kits, samples, files and audit entries. The AuthKey remark says the key is meant
 * to come from LoginUser rather than be set by hand. Reads return model objects or ListResponse
 * pages with optional limit and offset, while many updates return nothing. IMapConnectionFactory
 * hands out instances of this contract.
 */
using System;
using System.Collections.Generic;
using Ralnedex.MAP.Api.Client.Api;
using Ralnedex.MAP.Api.Client.RequestResponse;
using Ralnedex.MAP.Api.Client.Types;
using Ralnedex.MAP.Api.Model.Model;
using ServiceStack.Common.ServiceClient.Web;
using IndexSequence = Ralnedex.MAP.Api.Client.RequestResponse.IndexSequence;

namespace Ralnedex.MAP.Api.Client.Interfaces
{
    public interface IMapConnection : IDisposable
    {
        /// <summary>
        /// The auth key for the current session. Do not set manualy, call <see cref="LoginUser"/>
        /// </summary>
        string AuthKey { get; set; }

        /// <summary>
        /// URL to api to query
        /// </summary>
        string ApiUrl { get; }
        string GetMapVersion();
        SystemInfo GetSystemInfo();
        InstrumentType GetInstrumentInfo();

        AuthResponse LoginUser(string username, string password);
        void LogoutUser();
        int GetIdleTimeout();
        bool IsUserLogonEnabled();

        SystemSetting GetSystemSetting(string name);

        Job GetJob(string name);
        /// <summary>
        /// UpdateJobSettings and UpdateJobState both address a job by name; their arguments line up
        /// with UpdateJobRequest's Name and Value, and its State and StateDescription, where State
        /// is free text.
        /// </summary>
        void UpdateJobSettings(string name, string value);
        void UpdateJobState(string name, string state, string stateDescription);
        string GetPasswordExpiryWarning();

        Analysis GetAnalysis(long analysisId);
        /// <summary>
        /// Accepts any number of AnalysisState values in one call and returns compact analyses, not
        /// full Analysis objects.
        /// </summary>
        ListResponse<AnalysisCompact> GetAnalyses(IEnumerable<AnalysisState> states);
        /// <summary>
        /// Arguments line up with UpdateAnalysisStateRequest's Id, State and StateDescription, so
        /// the state is the AnalysisState enum rather than a string.
        /// </summary>
        void ReportStatus(long analysisId, AnalysisState state, string stateDescription);
        /// <summary>
        /// Arguments line up with UpdateAnalysisFolderRequest, with relativePath in the place of
        /// its AnalysisFolder field.
        /// </summary>
        void UpdateAnalysisFolder(long analysisId, string relativePath);
        /// <summary>
        /// The format, type, value and libraryId arguments line up with UpdateAnalysisRequest,
        /// whose notes say Value is Base64 encoded and a null library id marks a result that does
        /// not depend on a library.
        /// </summary>
        void UpdateAnalysisResult(long analysisResultId, string format, string type, string value, long? libraryId = null);

        ListResponse<ResourceCompact> ListModuleResources(string moduleName, string versionName, int? limit = null, int? offset = null);
        ListResponse<ModuleCompact> ListModules(int? limit = null, int? offset = null, bool includeInactive = false);
        /// <summary>
        /// Paging arguments on the list calls are nullable ints left null by default; here state
        /// and lockedState default to empty strings while sortBy and sortDir default to null.
        /// </summary>
        ListResponse<RunCompact> ListRuns(string state = "", string lockedState = "", int? limit = null,
            int? offset = null, string sortBy = null, string sortDir = null);
        ListResponse<Library> ListLibrariesForSample(long sampleId, int? limit = null, int? offset = null);
        ListResponse<Library> ListLibrariesForAnalysis(long analysisId, int? limit = null, int? offset = null);
        Resource GetResource(long resourceId);
        Run GetRun(long runId);

        /// <summary>
        /// GetRun, GetSample and GetModule each have an overload taking a Uri href besides their id
        /// or name lookups.
        /// </summary>
        Run GetRun(Uri href);

        Sample GetSample(long sampleId);

        Sample GetSample(Uri href);

        Sample GetSample(string sampleName, bool throwNotFoundExc = false);

        IEnumerable<GenomeCompact> GetInstalledGenomes();
        
        User GetUser(long userId);

        User GetSelf();

        /// <summary>
        /// Arguments line up with CreateModuleResourceRequest, whose notes say value is Base64
        /// encoded and only one resource per version can be the default for its type.
        /// </summary>
        Resource CreateResource(string moduleName, string versionName, string name, string type, string format,
            string value, bool isDefaultForType, bool isVersionSpecific);

        Results CreateResults(long analysisId, string name, string type, string value, long? libraryId = null);

        AuditTrail CreateAuditTrail(string eventName, string entityType, string description,
            AuditTrailIcon auditTrailIcon = AuditTrailIcon.System);

        void ValidateConsumables(string moduleName, string versionName, string partNumber,
            string consumableType);

        /// <summary>
        /// Takes the RunState enum, while UpdateRunStateRequest carries State as a string;
        /// stateDescription defaults to an empty string.
        /// </summary>
        void UpdateRunState(long id, RunState state, string stateDescription = "");
        /// <summary>
        /// Every metric is nullable, as in UpdateRunMetricsRequest, so a caller can pass null for a
        /// value it does not have.
        /// </summary>
        void UpdateRunMetrics(long id, long? clusterCount, long? clusterCountPF, int? lastQscoredCycle,
            float? percentQ30Read1, float? percentQ30Read2);
        /// <summary>
        /// Takes the QcState enum, while UpdateRunQcStateRequest holds QcState as a string next to
        /// its description.
        /// </summary>
        void UpdateRunQcState(long id, QcState state, string description);
        /// <summary>
        /// Arguments follow StartRunRequest field by field; the last five are optional, defaulting
        /// to empty folder strings, a null consumables list and zero for maxClustersPerTile and
        /// numberOfTiles. Expiration dates are DateTime here, whereas ConsumableDto keeps
        /// ExpirationDate as a string.
        /// </summary>
        void StartRun(long runId, string name, string flowcellBarcode, string flowcellPartNumber,
            string flowcellLotNumber, DateTime flowcellExpirationDate, string pr2Barcode, string pr2PartNumber,
            string pr2LotNumber, DateTime pr2ExpirationDate, string reagentBarcode, string reagentPartNumber,
            string reagentLotNumber, DateTime reagentExpirationDate, string instrumentName, string runFolder, short chemistryVersion,
             string outputFolder = "", List<ConsumableDto> consumables = null,
            string sampleSheetDirectory = "", long maxClustersPerTile = 0, int numberOfTiles = 0);

        /// <summary>
        /// A bare IndexSequence in this interface is the RequestResponse type chosen by the using
        /// alias, while GetModuleIndices and GetKitIndices return the distinct Model.IndexSequence
        /// type.
        /// </summary>
        Module CreateModule(string moduleName, string versionName, string displayName, string description,
            string rtaVersion, string chemistryType, string outputFolder, int defaultRead1Length,
            int defaultRead2Length, int defaultIndex1Length, int defaultIndex2Length, string directoryName, string dllfilepath,
            List<IndexSequence> sequences, string regulatoryMode, string instrumentTypes, List<string> supportedModules, bool allowImport);

        Module CreateModuleVersion(string moduleName, string versionName, string description, string rtaVersion, string chemistryType,
            string outputFolder, int defaultRead1Length, int defaultRead2Length, int defaultIndex1Length, int defaultIndex2Length,
            string dllfilepath, List<IndexSequence> sequences, List<string> supportedKits, bool allowImport);
        Kit CreateKit(string kitName, string description, string indexStrategy, string readType,
            int defaultReadLength1, int defaultReadLength2, List<string> supportedModules, List<IndexSequence> indices);

        /// <summary>
        /// UpdateKit takes the same kit fields as CreateKit plus a long id and a KitResource list,
        /// which KitSetup also takes.
        /// </summary>
        Kit UpdateKit(long id, string kitName, string description, string indexStrategy, string readType,
            int defaultReadLength1, int defaultReadLength2, List<string> supportedModules, List<IndexSequence> indices, List<KitResource> resources);

        Kit KitSetup(string kitName, string description, string indexStrategy, string readType,
            int defaultReadLength1, int defaultReadLength2, List<string> supportedModules, List<IndexSequence> indices, List<KitResource> resources);

        Resource CreateKitResource(long kitId, string resourceName, string type, string format, string value);

        /// <summary>
        /// Takes the kit id as a string, as GetKitIndices does, while CreateKitResource and
        /// UpdateKit take it as a long.
        /// </summary>
        IEnumerable<KitResources> GetKitResource(string kitId);

        Run UpdateRun(long id, int read1Cycles, int read2Cycles, int index1Cycles, int index2Cycles, string experimentName, string description,
            bool hasRead1CustomPrimer, bool hasRead2CustomPrimer, bool hasIndex1CustomPrimer, bool hasIndex2CustomPrimer);
        /// <summary>
        /// Arguments line up with the Id and OutputFolder fields of the SetOutputFolder request
        /// class.
        /// </summary>
        void SetOutputFolder(long id, string outputFolder);
        string LockRun(long id);
        /// <summary>
        /// Takes back the token string LockRun returned for the same run id, matching the UnlockRun
        /// request's Id and LockRunToken fields.
        /// </summary>
        void UnlockRun(long id, string lockToken);

        void UpdateActiveVersion(string moduleName, string versionName);
        Module DeleteModule(string moduleName, string versionName);
        Module ReinstallModule(string moduleName, string versionName, bool allowImport, List<KitSetup> kits = null);
        Module GetModule(Uri href);
        Module GetModule(string moduleName, string versionName);
        IEnumerable<Ralnedex.MAP.Api.Model.Model.IndexSequence> GetModuleIndices(string moduleName, string versionName);
        IEnumerable<AnalysisParameter> CreateParameters(long analysisId, List<ParameterDto> parameters);
        IEnumerable<Library> CreateLibraries(long analysisId, List<LibraryDto> libraries);
        Run CreateRun(string experimentName, string moduleName, string versionName, int read1Cycles, int read2Cycles, int index1Cycles, int index2Cycles,
             string chemistryType, bool hasRead1CustomPrimer = false,
            bool hasRead2CustomPrimer = false, bool hasIndex1CustomPrimer = false, bool hasIndex2CustomPrimer = false);
        /// <summary>
        /// RunSetup and StageRun share one argument list; they, EditRun and RequeueAnalysis all
        /// take a kit id, sample, library and parameter lists and the dontAppendAnalysisId flag.
        /// </summary>
        Run RunSetup(string experimentName, string moduleName, string versionName, int read1Cycles, int read2Cycles, int index1Cycles, int index2Cycles,
             string chemistryType, long kitId, List<SampleDto> samples, List<LibraryDto> libraries, List<AnalysisParameterDto> parameters, bool dontAppendAnalysisId);

        Run EditRun(long runId,int read1Cycles, int read2Cycles, int index1Cycles, int index2Cycles, string experimentName, string description,
            long kitId,
            bool hasRead1CustomPrimer, bool hasRead2CustomPrimer, bool hasIndex1CustomPrimer,
            bool hasIndex2CustomPrimer, List<SampleDto> samples, List<LibraryDto> libraries, List<AnalysisParameterDto> parameters,
            bool dontAppendAnalysisId);

        Analysis RequeueAnalysis(long runId, string versionName, long kitId, List<SampleDto> samples,
            List<LibraryDto> libraries, List<AnalysisParameterDto> parameters, bool dontAppendAnalysisId);

        Run StageRun(string experimentName, string moduleName, string versionName, int read1Cycles,
            int read2Cycles, int index1Cycles, int index2Cycles, string chemistryType, long kitId, List<SampleDto> samples,
            List<LibraryDto> libraries, List<AnalysisParameterDto> parameters, bool dontAppendAnalysisId);

        void DeleteStagedRun(long runId);

        Sample CreateSample(string name, string description);

        /// <summary>
        /// The two CreateFile overloads differ only in content, string or byte array; both default
        /// appendToExistingFile to false and type to an empty string.
        /// </summary>
        FileCompact CreateFile(string name, string relativePath, string content,
            string moduleName, string versionName, bool forceOverwrite, bool isVersionSpecific,
            bool appendToExistingFile = false, string type = "");

        FileCompact CreateFile(string name, string relativePath, byte[] content,
            string moduleName, string versionName, bool forceOverwrite, bool isVersionSpecific,
            bool appendToExistingFile = false, string type = "");

        /// <summary>
        /// ValidateModuleFile yields only a bool, while ValidateModuleFileEx returns a
        /// ModuleFileResult for the same fileType, fileId and runId.
        /// </summary>
        bool ValidateModuleFile(string fileType, long fileId, long runId);
        ModuleFileResult ValidateModuleFileEx(string fileType, long fileId, long runId);
        User UpdatePassword(string username, string oldPassword, string newPassword);

        File GetFile(long fileId);
        /// <summary>
        /// Takes a long startPosition but an int size, so the position can exceed int.MaxValue
        /// while the requested size cannot.
        /// </summary>
        BinaryFile GetBinaryFile(long fileId, long startPosition, int size);
        ListResponse<FileCompact> GetFiles(string moduleName);

        ListResponse<KitCompact> GetKitByName(string kitName);
        IEnumerable<Ralnedex.MAP.Api.Model.Model.IndexSequence> GetKitIndices(string kitId);
        ListResponse<KitCompact> GetListKitsForModule(string moduleName);

        /// <summary>
        /// analysisId is nullable here, unlike the other analysis calls, which take a plain long.
        /// </summary>
        void UpdateAnalysisParameters(long? analysisId, List<AnalysisParameterDto> dtos);

        SampleSheetImportResult ImportSampleSheet(string fileName, string fileContent);

        ListResponse<Feature> GetFeatures(string featureName="", int? limit = null, int? offset = null, string sortBy = null, string sortDir = null);

        Run AddInteropMetricsToRun(long runId, List<InterOpMetric> metrics);

        long GetDiskSpace(string moduleName, string versionName, long maxClustersPerTile, int totalNumberOfTiles,
            int totalNumberOfCycles);
        GeneralInfo GetGeneralInfo();
        /// <summary>
        /// Takes CreateModuleVersion's core fields without supportedKits, then optional display
        /// name, directory, regulatory mode, instrument types, allowImport, kit setups and module
        /// resources, defaulting to empty strings, false or null.
        /// </summary>
        Module CreateModuleFullSetup(string moduleName, string versionName, string description, string rtaVersion, string chemistryType,
            string outputFolder, int defaultRead1Length, int defaultRead2Length, int defaultIndex1Length, int defaultIndex2Length,
            string dllfilepath, List<IndexSequence> sequences, string displayName = "", string directoryName = "",
            string regulatoryMode = "", string instrumentTypes = "", bool allowImport = false, List<KitSetup> kits = null,
            List<ResourceSetup> moduleResources = null);

        /// <summary>
        /// errorMessage lines up with SendAnalysisErrorRequest's single ErrorMessages string.
        /// </summary>
        void SendAnalysisErrors(long analysisId, string errorMessage);

        string GetLatestCopyErrors();

        RunCompact MarkRunFolderAsDeleted(long runId);

        bool SetLocale(string applicationName, string localeName, string userName);
    }
}
