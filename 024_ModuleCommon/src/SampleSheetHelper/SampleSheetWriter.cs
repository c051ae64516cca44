/*
 * Builds a comma-separated sample sheet for an analysis and writes it to a stream in sections:
 * [Header], an optional [Manifests], [Reads], [Settings] and [Data], each followed by a blank
 * line. WriteSampleSheet gathers values from the analysis, the run, the libraries and dictionaries
 * passed in by the caller. It asks the connection for instrument info, manifest files and each
 * library's sample, and deserializes JSON analysis parameters into extra header lines, setting
 * overrides and extra data columns. The [Data] column line is built from flags computed once, and
 * each library row then writes its values in that same order, so the two must change together.
 * FormatAdditionalDataColumns supplies per-sample extra values, and WriteKeyValue writes every
 * "key,value" line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Api.Model.Model;
using ModuleCommon.Extensions;

namespace ModuleCommon.SampleSheetHelper
{
    /// <summary>
    /// Stateless apart from the read-only key list below, so its methods can be called from any
    /// caller without setup.
    /// </summary>
    public static class SampleSheetWriter
    {
        /// <summary>
        /// Lower-case header keys that WriteSampleSheet writes itself; entries with these keys in
        /// "Header Section Info" are skipped so they do not appear twice. The match is exact, so a
        /// key such as "Date" is not skipped.
        /// </summary>
        private static readonly List<string> _defaultHeaderKeys;

        static SampleSheetWriter()
        {
            _defaultHeaderKeys = new List<string>
            {
                "local run manager analysis id",
                "date",
                "experiment name",
                "workflow",
                "description",
                "chemistry",
                "assay",
                "library prep kit",
                "module"
            };
        }

        /// <summary>
        ///     Writes the sample sheet.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="analysis">The analysis.</param>
        /// <param name="run">The run.</param>
        /// <param name="libraries">The libraries.</param>
        /// <param name="uniqueManifests">The unique manifests.</param>
        /// <param name="manifests">The manifests.</param>
        /// <param name="connection">The connection.</param>
        /// <param name="hasGenome">if set to <c>true</c> [has genome].</param>
        /// <param name="workflowName">Name of the workflow.</param>
        /// <param name="moduleSettings"></param>
        /// <param name="useRNAGenomeFolders"></param>
        /// <param name="hasSampleName"></param>
        /// <param name="module"></param>
        /// <param name="moduleSpecificHeaders"></param>
        /// <exception cref="System.Exception">
        ///     No manifests available
        ///     or
        ///     No libraries in analysis
        /// </exception>
        public static void WriteSampleSheet(Stream stream, Analysis analysis, Run run, List<Library> libraries,
            Dictionary<string, string> uniqueManifests, Dictionary<string, string> manifests, IMapConnection connection, bool hasGenome, string workflowName, Dictionary<string,string> moduleSettings, bool useRNAGenomeFolders = false, bool hasSampleName = false, Module module = null, Dictionary<string, string> moduleSpecificHeaders = null)
        {
            // Every exception raised below, including the ones thrown deliberately, is caught at
            // the end and rethrown with the prefix "Unable to generate sample sheet:" and the
            // original kept as the inner exception.
            try
            {
                // Disposing the StreamWriter also closes the caller's stream, so the stream cannot
                // be used after this method returns.
                using (var file = new StreamWriter(stream))
                {
                   

                    // The instrument name decides later how custom index primer settings are
                    // written: one combined key for "MiSeq", or separate keys for everything else.
                    string instrumentType = connection.GetInstrumentInfo().Name;

                    var j = new JavaScriptSerializer();

                    // A missing kit parameter, or one with a null value, is written as "Custom".
                    var libraryPrepKit = analysis.GetParameter("KitName", "string");
                    var libraryKitValue = libraryPrepKit != null && libraryPrepKit.Value != null
                        ? libraryPrepKit.Value
                        : "Custom";
                    // Optional JSON object of string pairs; it supplies the date and any extra
                    // header lines. When absent, headerDictionary stays null.
                    var headerSectionInfo = analysis.GetParameter("Header Section Info", "json");
                    Dictionary<string, string> headerDictionary =
                        headerSectionInfo != null
                            ? j.Deserialize<Dictionary<string, string>>(headerSectionInfo.Value)
                            : null;

                    bool hasGeneNormalization = analysis.HasGeneNormalization();

                    file.WriteLine("[Header]");
                    file.WriteKeyValue("Local Run Manager Analysis Id", analysis.Id.ToString());
                    file.WriteKeyValue("Experiment Name", run.ExperimentName);
                    // Passes today's date in yyyy-MM-dd form as the fallback when the header info
                    // gives no "date" entry.
                    file.WriteKeyValue("Date", headerDictionary.GetValueOrDefault("date", DateTime.Now.ToString("yyyy-MM-dd")));

                    if (module != null)
                    {
                        // Remove(5) keeps only the first five characters of the version name, so
                        // "1.2.3.4567" is written as "1.2.3".
                        file.WriteKeyValue("Module", String.Format("{0} - {1}", module.DisplayName, module.VersionName.Remove(5)));
                    }

                    file.WriteKeyValue("Workflow", workflowName);
                    file.WriteKeyValue("Library Prep Kit", libraryKitValue);

                    if (!String.IsNullOrWhiteSpace(run.Description))
                    {
                        file.WriteKeyValue("Description", run.Description);
                    }
                    // Chemistry is written even when empty, unlike Description, which is written
                    // only when it has non-whitespace text.
                    file.WriteKeyValue("Chemistry", run.ChemistryType);


                    // write additional AnalysisParameters
                    if (headerDictionary != null)
                        foreach (var info in headerDictionary)
                        {
                            // Extra header lines keep the dictionary's own key spelling and order,
                            // and are written after all fixed header lines.
                            if (!_defaultHeaderKeys.Contains(info.Key))
                            {
                                file.WriteKeyValue(info.Key, info.Value);
                            }
                        }

                    file.WriteLine();

                    // The [Manifests] section and the Manifest data column appear only when the
                    // per-library manifest map has entries; the same test is repeated for the
                    // column header and for each row.
                    if (manifests.Any())
                    {
                        if (manifests.Count == 0)
                        {
                            throw new Exception("No manifests available");
                        }

                        file.WriteLine("[Manifests]");
                        // Keys of uniqueManifests must parse as 64-bit file ids, or
                        // Convert.ToInt64 throws. Each line pairs the dictionary value with the
                        // file name returned by the connection.
                        foreach (var id in uniqueManifests.Keys)
                        {
                            var fileInfo = connection.GetFile(Convert.ToInt64(id));
                            file.WriteKeyValue(uniqueManifests[id], fileInfo.Name);
                        }
                        file.WriteLine();
                    }

                    file.WriteLine("[Reads]");
                    // Read 1 cycles are always written. The second read line is written only when
                    // it has a non-zero cycle count, so a single-read run gives one line.
                    file.WriteLine(run.Read1Cycles);

                    if (run.Read2Cycles != 0)
                    {
                        file.WriteLine(run.Read2Cycles);
                    }

                    file.WriteLine();

                    // Settings are written in three groups: the caller's module settings, then
                    // overrides from "isissettingsoverride", then custom primer keys taken from
                    // the run flags.
                    file.WriteLine("[Settings]");
                    //Write out all the module generated settings at the top of the settings list
                    foreach (var parameter in moduleSettings)
                    {
                        file.WriteKeyValue(parameter.Key, parameter.Value);
                    }

                    // The override parameter is optional; when present, its value must be a JSON
                    // object of string pairs.
                    var isisSettingsOverride = analysis.GetParameter("isissettingsoverride", "json", false);

                    if (isisSettingsOverride != null)
                    {
                        var isisJsonDict = j.Deserialize<Dictionary<string, string>>(isisSettingsOverride.Value);

                        // Lower-case names of the custom primer keys. Overrides with these names
                        // are dropped because the run flags below decide those settings.
                        var filteredSettings = new List<string>
                        {
                            "customindexprimermix",
                            "customindex1primermix",
                            "customindex2primermix",
                            "customread1primermix",
                            "customread2primermix"
                        };
                        foreach (var settingName in isisJsonDict.Keys)
                        {
                            // FirstOrDefault on a KeyValuePair sequence returns a default pair
                            // whose Key is null, which is how "no matching module setting" is
                            // detected. The match ignores case, so an override "ReadType" is
                            // skipped when module settings already hold "readtype".
                            var moduleKeyValuePair =
                                moduleSettings.Where(x => x.Key.ToLower() == settingName.ToLower())
                                    .FirstOrDefault();

                            //check to see if the setting trying to be written is in settings already, if so, ignore.
                            if (moduleKeyValuePair.Key == null &&
                                !filteredSettings.Contains(settingName.ToLower()))
                            {
                                file.WriteKeyValue(settingName, isisJsonDict[settingName]);
                            }
                        }
                    }
                        
                    if (run.HasRead1CustomPrimer)
                        file.WriteKeyValue("CustomRead1PrimerMix", "c1");
                    if (run.HasRead2CustomPrimer)
                        file.WriteKeyValue("CustomRead2PrimerMix", "c3");
                    // MiSeq takes one CustomIndexPrimerMix line if either index has a custom
                    // primer. Other instruments get a separate line per index, both set to "c2".
                    if (instrumentType == "MiSeq")
                    {
                        if (run.HasIndex1CustomPrimer || run.HasIndex2CustomPrimer)
                        {
                            file.WriteKeyValue("CustomIndexPrimerMix", "c2");
                        }
                    }
                    else
                    {
                        if (run.HasIndex1CustomPrimer)
                            file.WriteKeyValue("CustomIndex1PrimerMix", "c2");
                        if (run.HasIndex2CustomPrimer)
                            file.WriteKeyValue("CustomIndex2PrimerMix", "c2");
                    }
                    file.WriteLine();

                    //write data
                    if (libraries == null || libraries.Count == 0)
                    {
                        // The check happens after the header and settings sections have already
                        // been written to the stream, so a failure here leaves a partly written
                        // sheet behind.
                        throw new Exception("No libraries in analysis");
                    }

                    // Write required columns
                    bool hasIndex1 = false;
                    bool hasIndex2 = false;
                    // An index column pair is added for the whole sheet if any one library has
                    // that index, either as an index object or as a non-empty sequence string. The
                    // loop stops early once both are found.
                    foreach (var library in libraries)
                    {
                        if (library.Index1 != null)
                            hasIndex1 = true;
                        if (library.Index2 != null)
                            hasIndex2 = true;
                        if (hasIndex1 && hasIndex2)
                            break;
                        if (!String.IsNullOrEmpty(library.Index1.GetSequenceString(analysis, library, "I7IndexSeq")))
                            hasIndex1 = true;
                        if (!String.IsNullOrEmpty(library.Index2.GetSequenceString(analysis, library, "I5IndexSeq")))
                            hasIndex2 = true;
                        if (hasIndex2 && hasIndex1)
                            break;
                    }

                    // A caller-supplied true for hasSampleName is kept. Otherwise the column is
                    // added when any SampleName parameter has a non-empty value.
                    if (analysis.Parameters.Where(x => x.Type == "SampleName" && x.Value != "").ToList().Any())
                        hasSampleName = true;

                    bool hasSampleGroup =
                        analysis.Parameters.Where(x => x.Type == "SampleGroup").ToList().Any();

                    // The column order built here must match the write order in the row loop
                    // below. Example: a sheet with sample names, index 1 only and no manifests or
                    // genome gives
                    // "Sample_ID,Sample_Name,Description,index,I7_Index_ID,Sample_Project".
                    var output = "Sample_ID";
                    if (hasSampleName)
                        output += ",Sample_Name";
                    if (hasSampleGroup)
                        output += ",Sample_Group";
                    output += ",Description";

                    //We ran into an issue regarding plate wells not being set in a run so this is a boolean to tell us if we need to set the right values for them in it.
                    bool hasIndexPlateWell =
                        analysis.Parameters.Where(p => p.Type == "PlateWell").ToList().Any();

                    if (hasIndexPlateWell)
                        output += ",Index_Plate_Well";

                    bool hasIndexPlate =
                        analysis.Parameters.Where(p => p.Type == "IndexPlate").ToList().Any();
                    if (hasIndexPlate)
                        output += ",Index_Plate";

                    // Each index adds two columns: the sequence and an ID column holding the index
                    // name.
                    if (hasIndex1)
                        output += ",index,I7_Index_ID";
                    if (hasIndex2)
                        output += ",index2,I5_Index_ID";

                    output += ",Sample_Project";

                    if (manifests.Any())
                        output += ",Manifest";

                    // hasGenome wins over useRNAGenomeFolders. The RNA option adds five
                    // reference-folder columns, filled per row from analysis parameters of the
                    // same names.
                    if (hasGenome)
                        output += ",GenomeFolder";
                    else if (useRNAGenomeFolders)
                        output += ",GenomeFolder,Abundant,RNA,miRNA,miRBase";

                    // Write additional data columns
                    if (moduleSpecificHeaders != null)
                    {
                        foreach (KeyValuePair<string, string> moduleSpecificHeader in moduleSpecificHeaders)
                        {
                            output += "," + moduleSpecificHeader.Key;
                        }
                    }
                    

                    // Lower-case names of columns the fixed header already covers, plus the
                    // module-specific header keys. Extra data keys matching any of these are left
                    // out of both the column line and the row values, so no column appears twice.
                    var tempkeyholder = new List<string>
                    {
                        "sample_name",
                        "sample_group",
                        "manifest",
                        "genomefolder",
                        "sample_project",
                        "index",
                        "index2",
                        "description",
                        "sample_description",
                        "normalization",
                        "gene normalization",
                        "normalize",
                        "index_plate",
                        "index_plate_well"
                    };

                    if (moduleSpecificHeaders != null)
                        tempkeyholder.AddRange(moduleSpecificHeaders.Keys);

                    // Optional JSON map from sample name to a map of column name and value. It
                    // feeds the extra trailing columns; without it the dictionary stays empty, and
                    // rows get no extra values.
                    var extraDataAnalysisParam = analysis.GetParameter("Data Section Info", "json");
                    var extraValuesDictionary = new Dictionary<string, Dictionary<string, string>>();
                    if (extraDataAnalysisParam != null)
                    {
                        extraValuesDictionary =
                            j.Deserialize<Dictionary<string, Dictionary<string, string>>>(extraDataAnalysisParam.Value);

                        // Column names come only from the first sample's entry, because of the
                        // break below. Each sample's entry is expected to carry the same keys in
                        // the same order for its values to line up under these names.
                        foreach (KeyValuePair<string, Dictionary<string, string>> extraDataRows in
                            extraValuesDictionary)
                        {
                            foreach (KeyValuePair<string, string> valuePair in extraDataRows.Value)
                            {
                                if (!tempkeyholder.Contains(valuePair.Key.ToLower()))
                                {
                                    output += string.Format(",{0}", valuePair.Key);
                                }
                            }
                            break;
                        }
                    }

                    if (hasGeneNormalization)
                        output += ",Normalize";

                    file.WriteLine("[Data]");
                    file.WriteLine(output);

                    // One row per library, with the sample fetched from the connection. Sample_ID
                    // is the sample name, which is also the key used to find that row's extra data
                    // values.
                    foreach (Library library in libraries)
                    {
                        Sample s = connection.GetSample(library.HrefSample);
                        string additionalDataRows;
                        // Computed before the row is written so that a sample with no entry, or
                        // only duplicate keys, simply adds no extra values.
                        bool hasAdditionalDataRows = FormatAdditionalDataColumns(s.Name, extraValuesDictionary,
                            out additionalDataRows, tempkeyholder);

                        var sampleProject = analysis.GetLibraryParameter(library, "SampleProject", "string", false);
                        string project = sampleProject != null ? sampleProject.Value : string.Empty;

                        string manifest = null;
                        // Manifests are keyed by library id as a string. When the map is
                        // non-empty, a library missing from it stops the whole sheet with an error
                        // naming that id.
                        string manifestName = library != null ? library.Id.ToString() : null;
                        if (manifests.Any())
                        {
                            if ((manifestName == null) || !manifests.ContainsKey(manifestName))
                            {
                                throw new Exception(String.Format("No manifest parameter associated with library {0}",
                                    manifestName));
                            }
                            manifest = manifests[manifestName];
                        }

                        string genomeFolder = null;
                        // A missing lookup or an empty genome folder both raise the same error
                        // naming the library, so every row in a genome sheet is guaranteed a
                        // folder value.
                        if (hasGenome)
                        {
                            try
                            {
                                genomeFolder = analysis.GetLibraryParameter(library, "Genome","GenomeFolder",true).Value;
                            }
                            catch (Exception)
                            {
                                throw new Exception(String.Format(
                                    "No genome parameter associated with library {0}",
                                    library.Id));
                            }
                            if (String.IsNullOrEmpty(genomeFolder))
                            {
                                throw new Exception(String.Format("No genome parameter associated with library {0}",
                                    library.Id));
                            }
                        }
                        else if (useRNAGenomeFolders)
                        {
                            // Only checks that the analysis has a non-empty GenomeFolder
                            // parameter; the RNA folder values written later come from
                            // GetAnalysisParameter.
                            string rNAGenomeFolder = null;
                            try
                            {
                                rNAGenomeFolder = analysis.GetParameter("GenomeFolder", "string", true).Value;
                            }
                            catch (Exception)
                            {
                                throw new Exception(String.Format(
                                    "No RNA genome folder parameter associated with analysis {0}",
                                    analysis.Id));
                            }
                            if (String.IsNullOrEmpty(rNAGenomeFolder))
                            {
                                throw new Exception(String.Format(
                                    "No RNA genome folder parameter associated with analysis {0}",
                                    analysis.Id));
                            }

                        }

                        // Row values are written in the same order as the column line: name,
                        // optional sample name and group, description, plate well, plate, then the
                        // index pairs.
                        file.Write("{0}", s.Name);
                        if (hasSampleName)
                        {
                            var sampleName = analysis.GetLibraryParameter(library, "SampleName", "string", false);
                            file.Write(",{0}", sampleName == null ? "" : sampleName.Value);
                        }
                        if (hasSampleGroup)
                        {
                            var sampleGroup = analysis.GetLibraryParameter(library, "SampleGroup", "string", false);
                            file.Write(",{0}", sampleGroup == null ? "" : sampleGroup.Value);
                        }
                        file.Write(",{0}", s.Description);
                        if (hasIndexPlateWell)
                        {
                            var indexPlateWellParameter = analysis.GetLibraryParameter(library, "PlateWell", "string", true);
                            file.Write(",{0}", indexPlateWellParameter == null ? string.Empty : indexPlateWellParameter.Value);
                        }
                        if (hasIndexPlate)
                        {
                            var indexPlateParameter = analysis.GetLibraryParameter(library, "IndexPlate", "string", true);
                            file.Write(",{0}", indexPlateParameter == null ? string.Empty : indexPlateParameter.Value);
                        }
                            
                        // The sequence is read before the null check on the index. When there is
                        // no index object, the sequence is written in both the sequence and ID
                        // columns.
                        if (hasIndex1)
                        {
                            var index1Sequence = library.Index1.GetSequenceString(analysis, library, "I7IndexSeq");
                            if (library.Index1 != null)
                            {
                                file.Write(",{0},{1}", index1Sequence, library.Index1.GetSequenceName());
                            }
                            else
                            {
                                file.Write(",{0},{1}", index1Sequence, index1Sequence);
                            }
                        }
                        if (hasIndex2)
                        {
                            var index2Sequence = library.Index2.GetSequenceString(analysis, library, "I5IndexSeq");
                            // When the run asks for it, the I5 sequence is replaced by the result
                            // of Utilities.GetReverseComplimentSeqString before being written to
                            // the row.
                            if ((run.ReverseComplementIndexI5))
                                index2Sequence = Utilities.GetReverseComplimentSeqString(index2Sequence);
                            if (library.Index2 != null)
                            {
                                file.Write(",{0},{1}", index2Sequence, library.Index2.GetSequenceName());
                            }
                            else
                            {
                                file.Write(",{0},{1}", index2Sequence, index2Sequence);
                            }

                        }
                        file.Write(",{0}", project);
                        if (manifests.Any())
                            file.Write(",{0}", manifest);
                        // The per-row genome folder comes from the library parameter checked
                        // above; the RNA columns take analysis-level values, so every row repeats
                        // the same five values.
                        if (hasGenome)
                        {
                            file.Write(",{0}", genomeFolder);
                        }
                        else if (useRNAGenomeFolders)
                        {
                            // Write paths of group of RNA reference files
                            file.Write(",{0},{1},{2},{3},{4}",
                                analysis.GetAnalysisParameter( "GenomeFolder"),
                                analysis.GetAnalysisParameter( "Abundant"),
                                analysis.GetAnalysisParameter( "RNA"),
                                analysis.GetAnalysisParameter( "miRNA"),
                                analysis.GetAnalysisParameter( "miRBase"));
                        }

                        if (moduleSpecificHeaders != null)
                        {
                            foreach (KeyValuePair<string, string> moduleSpecificHeader in moduleSpecificHeaders)
                            {
                                // A module-specific header with an empty value is filled from the
                                // analysis parameter named by its key; otherwise the given value
                                // is written unchanged on every row.
                                if (string.IsNullOrEmpty(moduleSpecificHeader.Value))
                                {
                                    file.Write(",{0}", analysis.GetAnalysisParameter(moduleSpecificHeader.Key));
                                }
                                else
                                {
                                    file.Write(",{0}", moduleSpecificHeader.Value);
                                }
                            }
                        }

                        // The extra values arrive already prefixed with commas, so they are
                        // written directly after the module-specific columns.
                        if (hasAdditionalDataRows)
                        {
                            file.Write(additionalDataRows);
                        }

                        // The Normalize column is last in both the column line and each row, with
                        // its value looked up per library.
                        if (hasGeneNormalization)
                            file.Write(String.Format(",{0}",
                                (analysis.GetAnalysisParameter("GeneNormalization", library))));
                        file.WriteLine();
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message of the caught exception is copied into the new one; the full
                // exception stays available as the inner exception.
                throw new Exception("Unable to generate sample sheet: " + e.Message, e);
            }
        }

        /// <summary>
        /// Builds the extra data values for one sample as a comma-prefixed string, skipping keys
        /// whose lower-cased form is in duplicateheaders. Example: for
        /// {"Sample_Name":"x","Lane":"1","Cond":"A"} the result is ",1,A".
        /// </summary>
        private static bool FormatAdditionalDataColumns(string sample,
            Dictionary<string, Dictionary<string, string>> extraValuesDictionary, out string additionalDataRows,
            List<string> duplicateheaders)
        {
            additionalDataRows = null;
            // A sample with no entry leaves the output null, so the method returns false and the
            // caller writes nothing.
            if (extraValuesDictionary.ContainsKey(sample))
                foreach (KeyValuePair<string, string> valuePair in extraValuesDictionary[sample])
                {
                    if (!duplicateheaders.Contains(valuePair.Key.ToLower()))
                    {
                        // Concatenating onto null gives an empty string in C#, so the first value
                        // yields ",1" rather than a leading null.
                        additionalDataRows = additionalDataRows + "," + valuePair.Value;
                    }
                }

            // Also false when every key was a duplicate, since nothing was appended.
            return additionalDataRows != null;
        }


        /// <summary>
        /// Writes one "key,value" line. Neither part is quoted or escaped, so a comma inside a
        /// value becomes an extra field in the sheet.
        /// </summary>
        private static void WriteKeyValue(this StreamWriter writer, string key, string value)
        {
            writer.WriteLine("{0},{1}", key, value);
        }
    }
}
