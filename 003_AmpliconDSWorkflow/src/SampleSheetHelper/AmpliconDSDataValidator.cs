/*
 * Validates the Data section of an Amplicon DS sample sheet on top of the base DataValidator
 * checks, and builds Genome and Manifest analysis parameters for each sample as it goes. Validate
 * checks genome folders, then manifest values against the lookup given at construction, then calls
 * ValidatePools. ValidatePools requires samples to come in pairs on two different manifests with
 * one genome. GetModuleSpecificAnalysisParameters returns the list from the most recent Validate
 * call, which starts the list afresh, so it is meaningful only after Validate.
 */
namespace AmpliconDSWorkflow.SampleSheetHelper
{
    using Ralnedex.MAP.Api.Client.Interfaces;
    using Ralnedex.MAP.Api.Model;
    using Ralnedex.MAP.Interfaces.Infrastructure;
    using ModuleCommon.SampleSheetHelper;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    internal class AmpliconDSDataValidator : DataValidator
    {
        /// <summary>
        /// Holds one Genome entry per row with a genome folder and one Manifest entry per row whose
        /// manifest resolves.
        /// </summary>
        public List<AnalysisParameterDto> AmpliconAnalysisParameterDtos { get; private set; } = new List<AnalysisParameterDto>();

        /// <summary>
        /// Manifest-section lookup; keys are compared with lowercased Data values, so only
        /// lowercase keys can ever match.
        /// </summary>
        private Dictionary<string, string> _manifestData;
		
        public override IEnumerable<AnalysisParameterDto> GetModuleSpecificAnalysisParameters()
        {
            return this.AmpliconAnalysisParameterDtos;
        }
        
        public AmpliconDSDataValidator(IMapConnection connection, string kitName, bool isCustomKit, List<string> colsParsed, Dictionary<string, string> manifestData) : base(connection, kitName, isCustomKit, colsParsed)
        {
            this._manifestData = manifestData;
        }

        /// <summary>
        /// Turns a zero-based row index into the 1-based position used in messages; index 0 gives
        /// "1".
        /// </summary>
        private string getRowPosition(int rowIndex)
        {
            return (rowIndex + 1).ToString();
        }

        /// <summary>
        /// Checks rows with both a manifest and a sample name: at most two distinct manifests in
        /// the sheet, and each name on exactly two rows that differ in manifest but share a genome
        /// folder. Errors are appended to the given response, which is returned.
        /// </summary>
        private SampleSheetHelperResponse ValidatePools(SampleSheetHelperResponse response, DataTable dataValues)
        {
            bool foundPair = false;
            List<string> uniqueManifests = new List<string>();
            List<int> matchedRows = new List<int>();

            DataRow[] rows = dataValues.Rows.Cast<DataRow>().ToArray();
            for (int i = 0; i < rows.Length; i++)
            {
                string currentManifest = rows[i]["Manifest"].ToString();
                string currentGenome = rows[i]["GenomeFolder"].ToString();
                string currentSampleName = rows[i]["Sample_Name"].ToString();

                if (!string.IsNullOrEmpty(currentManifest) &&
                    !string.IsNullOrEmpty(currentSampleName))
                {
                    if (uniqueManifests.IndexOf(currentManifest) == -1)
                    {
                        // A third distinct manifest is reported at its own row; with manifests m1,
                        // m2, m3 on rows 1 to 3, row 3 is flagged.
                        if (uniqueManifests.Count < 2)
                        {
                            uniqueManifests.Add(currentManifest);
                        }
                        else
                        {
                            response.HasError = true;
                            response.ErrorList.Add("Errors occurred at Sample Row #" + this.getRowPosition(i) + ": Only two manifests allowed for a sample sheet.");
                        }
                    }

                    // Rows already claimed as a partner are not scanned again, and the scan looks
                    // only at later rows, so each pair is checked once.
                    if (matchedRows.IndexOf(i) == -1)
                    {
                        foundPair = false;
                        for (int j = i + 1; j < rows.Length; j++)
                        {
                            if ((j != i) && (currentSampleName == rows[j]["Sample_Name"].ToString()))
                            {
                                // A second match means the name appears three or more times; the
                                // extra row is flagged and still marked as matched.
                                if (foundPair)
                                {
                                    response.HasError = true;
                                    response.ErrorList.Add("Errors occurred at Sample Row #" + this.getRowPosition(j) + ": Sample name is repeated more than twice.");
                                }
                                else
                                {
                                    if (currentManifest == rows[j]["Manifest"].ToString())
                                    {
                                        response.HasError = true;
                                        response.ErrorList.Add("Errors occurred at Sample Row #" + this.getRowPosition(j) + ": Samples with the same sample name cannot have the same manifests.");
                                    }

                                    if (currentGenome != rows[j]["GenomeFolder"].ToString())
                                    {
                                        response.HasError = true;
                                        response.ErrorList.Add("Errors occurred at Sample Row #" + this.getRowPosition(j) + ": Samples with the same sample name must have the same genome.");
                                    }
                                }

                                foundPair = true;

                                // Marking j keeps it from being reported as unpaired when the
                                // outer loop reaches it.
                                matchedRows.Add(j);
                            }
                        }
                    }
                }

                // With names A, A, B, row 1 claims row 2, row 2 is skipped as matched, and row 3
                // finds nothing, so it is reported at position 3.
                if (!foundPair && matchedRows.IndexOf(i) == -1)
                {
                    response.HasError = true;
                    response.ErrorList.Add("Errors occurred at Sample Row #" + this.getRowPosition(i) + ": No matching pairs found.");
                }
            }

            return response;
        }

        public override SampleSheetHelperResponse Validate<T>(object obj)
        {
            // Cleared first so parameters from an earlier Validate call are not carried over.
            this.AmpliconAnalysisParameterDtos = new List<AnalysisParameterDto>();

            // The base checks always run as DataTable whatever T is; obj must be a DataTable or
            // the cast below throws InvalidCastException.
            SampleSheetHelperResponse response = base.Validate<DataTable>(obj);

            DataTable dataValues = (DataTable) obj;

            // Returning early skips all later checks, since every later step reads this column.
            if (!dataValues.Columns.Contains("GenomeFolder"))
            {
                response.HasError = true;
                response.ErrorList.Add("Sample Sheet Data section is missing GenomeFolder column");
                return response;
            }

            //validate all values for genome folder are populated
            foreach (DataRow row in dataValues.Rows.Cast<DataRow>().Where(row => string.IsNullOrEmpty(row["GenomeFolder"].ToString())))
            {
                response.HasError = true;
                response.ErrorList.Add($"Sample {row["Sample_ID"]} genome folder value is missing");
            }

            //cache
            foreach (DataRow row in dataValues.Rows.Cast<DataRow>().Where(row => !string.IsNullOrEmpty(row["GenomeFolder"].ToString())))
            {
                // The Genome parameter is added even when the folder is not found; only the error
                // marks it.
                if (!this.isValidGenome(row["GenomeFolder"].ToString()))
                {
                    response.HasError = true;
                    response.ErrorList.Add($"Sample {row["Sample_ID"]} genome folder cannot be found.");
                }
                
                AnalysisParameterDto AmpliconAnalysisParameterDto = new AnalysisParameterDto()
                {
                    Type = "Genome",
                    Name = "Genome",
                    Format = "GenomeFolder",
                    LibraryName = row["Sample_ID"].ToString(),
                    Value = row["GenomeFolder"].ToString()
                };

                this.AmpliconAnalysisParameterDtos.Add(AmpliconAnalysisParameterDto);
            }

            if (!dataValues.Columns.Contains("Manifest"))
            {
                response.HasError = true;
                response.ErrorList.Add("Sample Sheet Data section is missing Manifest column");
                return response;
            }

            // Lazy: the values are read only when the loop below enumerates them.
            var manifestsInData = dataValues.AsEnumerable().Select(dr => dr.Field<string>("Manifest"));

            // Stops at the first empty manifest, so only that sample is reported, and the loop
            // below never has to lowercase a missing value.
            foreach (DataRow row in dataValues.Rows.Cast<DataRow>().Where(row => string.IsNullOrEmpty(row["Manifest"].ToString())))
            {
                response.HasError = true;
                response.ErrorList.Add($"Manifest value is missing for sample '{row["Sample_ID"]}'");
                return response;
            }

            foreach (string row in manifestsInData)
            {
                // Lowercased before matching, so "Panel.txt" in the data matches the key
                // "panel.txt"; an unmatched value is reported and checking continues.
                if (!this._manifestData.Where(n => n.Key.Equals(row.ToLower())).Select(n => n.Value).Any())
                {
                    response.HasError = true;

                    response.ErrorList.Add($"Data manifest {row} not found in defined Manifest section");
                }
            }

            //map using manifest names
            int index = 0;
            // Gives each manifest a positional name in the lookup's enumeration order; keys
            // "a.txt" and "b.txt" become manifest1 and manifest2.
            Dictionary<string, string> manifestNameToCellValue = new Dictionary<string, string>();

            foreach (string key in this._manifestData.Keys)
            {
                index++;
                manifestNameToCellValue.Add(key, $"manifest{index}");
            }

            foreach (DataRow row in dataValues.Rows.Cast<DataRow>().Where(row => row["Manifest"] != null))
            {
				string currentRowManifest = row["Manifest"].ToString().ToLower();
                IEnumerable<string> resolvedManifestValue =
                    this._manifestData.Where(n => n.Key.Equals(row["Manifest"].ToString().ToLower()))
                        .Select(n => n.Value);

                // Rows whose manifest did not resolve, already reported above, get no Manifest
                // parameter. A match means the lowercased key exists, so the
                // manifestNameToCellValue lookup succeeds.
                if (!resolvedManifestValue.IsNullOrEmpty())
                {
                    AnalysisParameterDto AmpliconAnalysisParameterDto = new AnalysisParameterDto()
                    {
                        Type = "Manifest",
                        Name = manifestNameToCellValue[currentRowManifest],
                        Format = "string",
                        LibraryName = row["Sample_ID"].ToString(),
                        Value = resolvedManifestValue.First()
                    };

                    this.AmpliconAnalysisParameterDtos.Add(AmpliconAnalysisParameterDto);
                }
            }

            // Pairing is checked even when earlier errors were found, so all of them reach the
            // response together.
            response = this.ValidatePools(response, dataValues);

            return response;
        }
    }
}
