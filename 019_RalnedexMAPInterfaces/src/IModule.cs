using System.Threading;
using Ralnedex.MAP.Interfaces.Infrastructure;
using System;
using Ralnedex.MAP.Interfaces.Interfaces;

namespace Ralnedex.MAP.Interfaces
{
    /// <summary>
    /// Base plug-in contract loaded by IModuleFactory. The host checks for IModule2 and IModule3 to
    /// reach the newer overloads.
    /// </summary>
    public interface IModule
    {
        string Name { get; }

        bool IsValidPartNumber(string partNumber, ConsumableType consumableType);

        void UpdateAnalysisResult(string resultsValue, string analysisFolder, long runId, long analysisId, string moduleName, string moduleVersion);

        /// <summary>
        /// Called with the host's API address and key before the module makes any call to the host
        /// API.
        /// </summary>
        void Configure(string apiUrl, string authKey);

        /// <summary>
        /// Files the analysis produces are queued through copyService rather than copied directly.
        /// </summary>
        ResultStatus ExecuteAnalysis(long analysisId, CancellationToken cancellationToken, IModuleCopyService copyService);

        void GenerateSampleSheet(long runId, long analysisId, string runFolder, string experimentName);
    }


    /// <summary>
    ///    This Interface is to support an upgraded Universal Copy Service
    /// </summary>
    public interface IModule2 : IModule
    {
        /// <summary>
        /// Same as the IModule overload, but copying goes through the universal copy service, whose
        /// Error and HasError are read after the run.
        /// </summary>
        ResultStatus ExecuteAnalysis(long analysisId, CancellationToken cancellationToken, IModuleUniversalCopyService copyService);

        /// <summary>
        /// resultValue is passed by ref, so the module may rewrite the stored result together with
        /// the e-signature details.
        /// </summary>
        void UpdateAnalysisResult(ref string resultValue,  string analysisFolder,  long runId,  long analysisId,  string moduleName,  string moduleVersion,  long analysisResultId, string eSignName, DateTime esignTime, String comments, string eSignUserName, IModuleUniversalCopyService copyService);
        
        void UpdateAnalysisResult(string resultsValue, string analysisFolder, long runId, long analysisId, string moduleName, string moduleVersion, IModuleUniversalCopyService copyService);

        //used to calculate disk space
        //maxClustersPerTile==K i.e. 29400 = 29.4K
        //totalNumberOfTiles==totalNumberOfTiles on Flowcell i.e. 42 = 2 surfaces*2 swaths*14 tiles per swath
        //totalNumberOfCycles==Cycles in a run i.e. 76
        long GetDiskSpace(long maxClustersPerTile, int totalNumberOfTiles, int totalNumberOfCycles);
    }


    /// <summary>
    /// This interface accommodates the calculation of DiskSpace Requirements of the other SOFTWARE Modules(Whole Genome, Resequencing, 16S Metagenomics etc) by using MiSeq Reporter plug-in-style architecture accordingly
    /// It also enables the other SOFTWARE Modules (Whole Genome, Resequencing, 16S Metagenomics) to trigger Sample-Sheet Generation process via the respective plug-ins
    /// The validation of the sample-sheet file created by a module (Whole Genome, Resequencing, 16S Metagenomics etc ) is delegated to this respective module for additional verification over MOS's existing validation of the sample-sheet file.
    /// </summary>
    public interface IModule3 : IModule2, IModule
    {
        /// <summary>
        /// Validates a sample sheet that has already been read into fileContentStr and creates the
        /// run. Problems come back in the result's error list.
        /// </summary>
        SampleSheetImportResult ValidateSampleSheetAndCreateRun(string fileName, string fileContentStr, string moduleName, string moduleVersion);

        bool ValidateModuleFile(string fileType,long fileId,long runId);

        /// <summary>
        /// Like ValidateModuleFile, but also returns data alongside the verdict.
        /// </summary>
        ModuleFileResult ValidateModuleFileEx(string fileType, long fileId, long runId);
    }
}
