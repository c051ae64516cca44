/*
 * Runs the Amplicon DS workflow on top of IsisWorkflow. It collects manifest and sample-name
 * analysis parameters into lookups and copies the referenced manifest files into the run folder.
 * It writes SampleSheet.csv through AmpliconDSWorkflowSampleSheetLogic, validates manifest files
 * and sample sheet data, and uploads each sample's HTML report through the MAP connection. The
 * manifest lookups are filled only by CopyManifestsToRunFolder and the sample-name lookups only by
 * GetPairedSampleNames, so the sample sheet and report steps depend on those having run first.
 * Files already in the run folder are renamed with the start time rather than overwritten.
 */
namespace AmpliconDSWorkflow
{
    using IsisWorkflow;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.IO;
    using System.Text;
    using Ralnedex.MAP.Api.Client.Interfaces;
    using Ralnedex.MAP.Api.Model;
    using Ralnedex.MAP.Api.Model.Model;
    using Dalnero.Instr.UniversalCopyService.Contracts.Types;
    using ModuleCommon.SampleSheetHelper;
    using ModuleCommon.Extensions;
    using Ralnedex.MAP.Interfaces;

    public class AmpliconDSWorkflow : IsisWorkflow
    {
        #region Private Fields

        const string ManifestTypeName = "manifest";
        const string WorkflowName = "Amplicon - DS";
        
        /// <summary>
        /// Library id mapped to the manifest display name (the parameter Name, or its Value when
        /// Name is empty); one entry per library, filled in CopyManifestsToRunFolder.
        /// </summary>
        private readonly Dictionary<string, string> _manifestLookup;
        /// <summary>
        /// Library id mapped to sample name; filled with Add, so a library id seen twice throws
        /// ArgumentException.
        /// </summary>
        private Dictionary<string, string> _pairedSampleNameLookup;
        /// <summary>
        /// Sample name mapped to itself and used as a set, so the two libraries of a pair give one
        /// entry and one uploaded report.
        /// </summary>
        private readonly Dictionary<string, string> _uniqueSampleNameLookup;
        /// <summary>
        /// Manifest parameter Value, which is a file id in text form, mapped to its display name;
        /// one entry per distinct file, and its keys drive the manifest copy.
        /// </summary>
        private Dictionary<string, string> _manifestUniqueLookup;

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// This is the main constructor for this class
        /// </summary>
        public AmpliconDSWorkflow()
            : base("Amplicon DS Workflow", "AmpliconDS")
        {
            _manifestLookup = new Dictionary<string, string>();
            _pairedSampleNameLookup = new Dictionary<string, string>();
            _uniqueSampleNameLookup = new Dictionary<string, string>();
            _manifestUniqueLookup = new Dictionary<string, string>();
        }
        #endregion Constructors

        #region Public Methods and Operators

        /// <summary>
        /// Fills the sample-name lookups, moves any existing SampleSheet.csv aside, then writes a
        /// new sheet using the manifest lookups built by CopyManifestsToRunFolder.
        /// </summary>
        protected override void GenerateSampleSheetForIsis()
        {
            // ReportGenerationComplete relies on the lookup filled here and throws if it is empty;
            // a second call in one instance would throw on the repeated library ids.
            GetPairedSampleNames();

            var fileName = Path.Combine(RunFolder, @"SampleSheet.csv");

            if (System.IO.File.Exists(fileName))
            {
                // Keeps the earlier sheet as SampleSheet_<start time>.csv so FileMode.Create below
                // starts from an empty file.
                var fileName1 = Path.Combine(RunFolder, string.Format(@"SampleSheet_{0}.csv", GetStartTimeString()));
                System.IO.File.Move(fileName, fileName1);
            }

            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                AmpliconDSWorkflowSampleSheetLogic.WriteSampleSheet(
                    fs,
                    Analysis,
                    Run,
                    Libraries,
                    _manifestUniqueLookup,
                    _manifestLookup,
                    Connection,
                    WorkflowName,
                    Module);
            }
        }

        /// <summary>
        /// GetDiskSpaceEstimates - Gets the disk space estimates required in order to run
        /// </summary>
        /// <param name="maxClustersPerTile">Max clusters per tile.</param>
        /// <param name="totalNumberOfTiles">Total number of tiles.</param>
        /// <param name="totalNumberOfCycles">Total number of cycles.</param>
        /// <returns>
        /// A long int value in bytes for the estimated space required
        /// </returns>
        public override long GetDiskSpace(long maxClustersPerTile, int totalNumberOfTiles, int totalNumberOfCycles)
        {
            // These workflow-specific constants are passed unchanged to calculateDiskSpace, which
            // produces the byte estimate from them and the run dimensions.
            const int fixedsizeInGB = 5;
            const int baseClusterSizeIngB = 15;
            const int scaleByCycleCount = 25;

            return this.calculateDiskSpace(maxClustersPerTile, totalNumberOfTiles, totalNumberOfCycles, fixedsizeInGB, baseClusterSizeIngB, scaleByCycleCount);
        }
        #endregion Public Methods and Operators

        protected override void CopyManifestsToRunFolder()
        {
            foreach (var aParameter in this.Analysis.Parameters)
            {
                // ToLower makes the type match case-insensitive, so "Manifest" is also picked up.
                if (aParameter.Type.ToLower() == ManifestTypeName)
                {
                    // Add throws ArgumentException if two manifest parameters carry the same
                    // library id.
                    _manifestLookup.Add(aParameter.Library.Id.ToString(), 
                        !string.IsNullOrEmpty(aParameter.Name) ? aParameter.Name : aParameter.Value);

                    // The indexer rather than Add lets libraries that share a manifest collapse
                    // into one key; two libraries with Value "42" leave one key "42", so that file
                    // is copied once.
                    _manifestUniqueLookup[aParameter.Value] =
                        !string.IsNullOrEmpty(aParameter.Name) ? aParameter.Name : aParameter.Value;
                }
            }

            // Both lookups are built before this check, so the sample sheet still lists manifests
            // when copying is skipped.
            var skipManifestCopy = Analysis.HasParameter("skipmanifestcopy", null, "true");

            if (skipManifestCopy)
            {
                this.Logger.Debug("Skipping manifest copy");
                return;
            }

            this.Logger.Debug("Copy manifests");
            foreach (var manifest in _manifestUniqueLookup.Keys)
            {
                // Convert.ToInt64 throws FormatException if the key is not a number.
                Ralnedex.MAP.Api.Model.Model.File manifestFile = this.Connection.GetFile(Convert.ToInt64(manifest));
                string localpath = manifestFile.FullPath;
                string destFilePath = System.IO.Path.Combine(RunFolder, manifestFile.Name);
                if (System.IO.File.Exists(destFilePath))
                {
                    // For example "panel.txt" becomes "panel_<start time>.txt"; the rename is
                    // needed because File.Copy without overwrite throws when the destination
                    // exists.
                    string destFilePath1 = destFilePath.Replace(".txt", string.Format("_{0}.txt", GetStartTimeString()));
                    System.IO.File.Move(destFilePath, destFilePath1);
                }
                System.IO.File.Copy(localpath, destFilePath);
            }
        }

        protected override ModuleCommon.SampleSheetHelper.Sections SupportedSections
        {
            get
            {
                return ModuleCommon.SampleSheetHelper.Sections.Manifests |
                       ModuleCommon.SampleSheetHelper.Sections.Header |
                       ModuleCommon.SampleSheetHelper.Sections.Reads |
                       ModuleCommon.SampleSheetHelper.Sections.Settings |
                       ModuleCommon.SampleSheetHelper.Sections.Data;
            }
        }

        #region Validation
        protected override ModuleCommon.SampleSheetHelper.ManifestsValidator GetManifestsValidator()
        {
            return new ModuleCommon.SampleSheetHelper.ManifestsValidator();
        }

        /// <summary>
        /// The five column names are handed to the base DataValidator as its parsed columns.
        /// manifestResult becomes the lookup that each Data row's Manifest value is checked
        /// against.
        /// </summary>
        protected override DataValidator GetDataValidator(IMapConnection connection, string kitName, bool isCustomKit, Dictionary<string, string> manifestResult = null)
        {
            return new SampleSheetHelper.AmpliconDSDataValidator(this.Connection,
                                                kitName,
                                                isCustomKit,
                                                new List<string>
                                                    {
                                                        "Sample_ID",
                                                        "index",
                                                        "I7_Index_ID",
                                                        "index2",
                                                        "I5_Index_ID"
                                                    },
                                                manifestResult);
        }
        #endregion Validation

        /// <summary>
        /// Accepts only the exact type "manifest" (no case folding here) and only content
        /// containing both a [Targets] and a [Probes] header, compared case-insensitively; the
        /// run's manifest analysis parameters are updated only when both are present.
        /// </summary>
        public override bool ValidateModuleFile(string fileType, Int64 fileId, Int64 runId)
        {
            if (fileType != ManifestTypeName)
            {
                return false;
            }
            
            var file = this.Connection.GetFile(fileId);

            //Validate TSCA Manifest
            if (file.Content.IndexOf(@"[Targets]", StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                return false;
            }

            if (file.Content.IndexOf(@"[Probes]", StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                return false;
            }

            this.UpdateManifestAnalysisParameters(runId, fileId, file.Name);

            return true;
        }
        

        protected override Dalnero.Instr.UniversalCopyService.Contracts.Types.UploadContract GetUploadDescription()
        {
            return this.GetDefaultUploadContract("Amplicon DS");
        }

        /// <summary>
        /// Uploads one report per unique sample name, numbered S1, S2 and so on in the lookup's
        /// enumeration order, plus the aggregate report when more than one sample was reported.
        /// </summary>
        protected override void ReportGenerationComplete()
        {
            // Empty when GenerateSampleSheetForIsis has not run or the analysis has no samplename
            // parameters.
            if (_uniqueSampleNameLookup == null || !_uniqueSampleNameLookup.Any())
            {
                throw new Exception("No Paired Sample Names in Analysis");
            }
            int count = 1;
            foreach (var sampleName in _uniqueSampleNameLookup)
            {
                var name = sampleName.Value;
                var reportFileLocation = Path.Combine(AnalysisFolder, name + ".report.html");

                if (!System.IO.File.Exists(reportFileLocation))
                {
                    // Fallback spelling with hyphens, e.g. "Tumor_1" is looked for as
                    // "Tumor-1.report.html"; when neither spelling exists the whole step fails.
                    name = sampleName.Value.Replace("_", "-");
                    reportFileLocation = Path.Combine(AnalysisFolder, name + ".report.html");

                    if (!System.IO.File.Exists(reportFileLocation))
                    {
                        throw new Exception("report.html for sample does not exist");
                    }
                }

                // Uses the spelling that was found, so the third sample in that example is
                // uploaded as "Tumor-1_S3.report.html".
                name = name + "_S" + count + ".report.html";

                CopyReportFiles(reportFileLocation, name);

                count++;
            }
            // count starts at 1 and rises after each sample, so count > 2 means at least two
            // reports were copied; a single-sample run gets no aggregate upload.
            if (count > 2)
            {
                var reportFileLocation = Path.Combine(AnalysisFolder, "aggregate.report.html");

                CopyReportFiles(reportFileLocation, "aggregate.report.html");
            }
        }

        /// <summary>
        /// Lookup the sample ID for the given name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string LookupSampleID(string name)
        {
            var s = this.Connection.GetSample(name, false);
            // Returns "0" when the connection finds no sample by that name.
            return s == null ? "0" : s.Id.ToString();
        }

        /// <summary>
        /// Lookup the description for the given row
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        private string LookupDescription(DataRow r)
        {
            // Returns an empty string for tables that have no Description column.
            return r.Table.Columns.Contains("Description") ? r["Description"].ToString() : "";
        }

        public override bool IsValidPartNumber(string partNumber, ConsumableType type)
        {
            // Every part number is accepted for every consumable type.
            return true;
        }

        public override void UpdateAnalysisResult(string resultsValue, string analysisFolder, Int64 runId, Int64 analysisId,
            string moduleName, string moduleVersion)
        {

        }

        /// <summary>
        /// Reads samplename parameters, matched case-insensitively, into the per-library and unique
        /// sample-name lookups.
        /// </summary>
        private void GetPairedSampleNames()
        {
            foreach (var aParameter in this.Analysis.Parameters)
            {
                if (aParameter.Type.ToLower() == "samplename")
                {
                    _pairedSampleNameLookup.Add(aParameter.Library.Id.ToString(),
                        aParameter.Value);

                    // The indexer lets both libraries of a pair, which share one Value, leave a
                    // single entry.
                    _uniqueSampleNameLookup[aParameter.Value] = aParameter.Value;
                }
            }
        }
        /// <summary>
        /// Uploads a local report to the MAP file store under reports/&lt;run id&gt;/&lt;analysis
        /// id&gt; in 1 MiB chunks. The first CreateFile call passes append false and each later
        /// chunk passes append true, so a 2.5 MiB report takes three calls.
        /// </summary>
        public void CopyReportFiles(string reportFilePath, string outPutFileName)
        {
            using (FileStream aDataFile = new FileStream(reportFilePath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[1024 * 1024];
                int bytesRead;
                bool append = false;
                while ((bytesRead = aDataFile.Read(buffer, 0, 1024 * 1024)) != 0)
                {
                    string data = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    Connection.CreateFile(outPutFileName, "reports/" + Run.Id + "/" + Analysis.Id, data, Run.Module.Name, Analysis.Module.VersionName, true, true, append);
                    append = true;
                }
            }
        }
    }
}
