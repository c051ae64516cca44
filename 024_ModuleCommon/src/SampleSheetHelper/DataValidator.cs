/*
 * Validates the Data section of a sample sheet, passed in as a DataTable, and gathers per-sample
 * analysis parameters from it. The constructor loads the installed genomes and, for a non-custom
 * kit, the kit record, its resources and its index list from the connection. Validate then checks
 * sample IDs, names, projects, groups, descriptions, index sequences and, when the kit asks for
 * it, the plate layout, adding a message to a SampleSheetHelperResponse for each problem. As
 * values pass, it fills the DTO lists returned by the Get...DTO methods and a per-sample
 * dictionary that GetAnalysisParameters serializes to JSON. For kit indices it also rewrites the
 * index cells of the caller's table with kit index IDs. The cycle properties and the chemistry are
 * set by Validate, so read them after it runs; the lists and dictionary are never cleared between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Api.Model.Model;
using Ralnedex.MAP.Interfaces.Infrastructure;
using log4net;
using File = System.IO.File;

namespace ModuleCommon.SampleSheetHelper
{
    /// <summary>
    /// Holds per-run state: the DTO lists and the parameter dictionary only grow during Validate,
    /// and the getters hand out these same list objects, so callers see later additions.
    /// </summary>
    public class DataValidator : IValidate
    {
        /// <summary>
        /// One list per kind of per-sample value, each entry carrying the Sample_ID as LibraryName.
        /// The i7/i5 lists only receive sequences that were not matched to a kit index, or every
        /// sequence when the kit is custom.
        /// </summary>
        private List<AnalysisParameterDto> _index5CustomDtos;
        private List<AnalysisParameterDto> _index7CustomDtos;
        private List<AnalysisParameterDto> _sampleNameDtos;
        private List<AnalysisParameterDto> _sampleProjectDtos;
        private List<AnalysisParameterDto> _sampleGroupDtos;
        private List<AnalysisParameterDto> _indexPlateDtos;
        private List<AnalysisParameterDto> _indexPlateWellDtos;

        //chemistry
        private string _chemistry = "Amplicon";

        // Cycle lengths
        public int Index1Cycles { get; private set; }

        /// <summary>
        /// Both cycle counts start at 0 and are set by Validate to the expected index length. They
        /// stay 0 when Validate returns before the cycle checks, for example when there is no index
        /// column or the kit strategy is "NoIndex". Index2Cycles also stays 0 when there is no
        /// index2 column.
        /// </summary>
        public int Index2Cycles { get; private set; }

        //Data validation
        private const int MaxSampleLength = 40;
        /// <summary>
        /// The 40-character limit above applies to Sample_ID and Sample_Name, 50 applies to
        /// Description, and 100 applies to both Sample_Project and Sample_Group.
        /// </summary>
        private const int MaxDescLength = 50;
        private const int MaxProjLength = 100;

        /// <summary>
        /// Set only for non-custom kits, as are _kitResources and _kitIndices. For custom kits all
        /// three stay null, so each read of them sits behind an _isCustomKit check or, for
        /// _kitResources, a null check.
        /// </summary>
        private readonly IEnumerable<KitCompact> _kitInfoEnum;
        private readonly IMapConnection _connection;

        /// <summary>
        /// Snapshot taken once in the constructor; isValidGenome and GetGenomeFullPath compare
        /// paths against this list.
        /// </summary>
        private IEnumerable<GenomeCompact> _installedGenomes;
        /// <summary>
        /// Name/value pairs for the kit. Validate reads the "FixedLayout" and "Multiplate" flags
        /// here, and validateIndexLayout reads entries named by a plate position whose value is an
        /// i7 index name or an "i7-i5" name pair.
        /// </summary>
        private IList<KitResources> _kitResources;
        /// <summary>
        /// Kit index sequences, with IndexReadNumber 1 for i7 and 2 for i5. Validate uses them to
        /// map sheet sequences to kit index Ids and names and to set the expected cycle lengths.
        /// </summary>
        private readonly IList<IndexSequence> _kitIndices;
        private readonly bool _isCustomKit;
        /// <summary>
        /// Column names treated as known. Any DataTable column not in this list is copied per
        /// sample into _parameterDictionary, but only when no error has been found by that point.
        /// </summary>
        private readonly List<string> cols;

        /// <summary>
        /// Maps Sample_ID to (column name → value). AddSSCustomIdex fills it and
        /// GetAnalysisParameters serializes it.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _parameterDictionary = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// For a non-custom kit, the kit is looked up by name and only the first returned item is
        /// used. Its Id drives the resource and index queries. If the lookup returns no items,
        /// ElementAt(0) throws.
        /// </summary>
        public DataValidator(IMapConnection connection, string kitName, bool isCustomKit, List<string> colsParsed)
        {
            _connection = connection;
            _installedGenomes = _connection.GetInstalledGenomes();
            cols = colsParsed;
            _isCustomKit = isCustomKit;
            if (!_isCustomKit)
            {
                _kitInfoEnum = _connection.GetKitByName(kitName).Items;
                var kitId = _kitInfoEnum.ElementAt(0).Id.ToString();
                var kitResources = _connection.GetKitResource(kitId);

                // Keeps the returned collection when it already is an IList and only copies it
                // otherwise. The field can then be enumerated many times without repeating the
                // query.
                _kitResources = kitResources as IList<KitResources> ?? kitResources.ToList();
                var indices = _connection.GetKitIndices(kitId.ToString());
                _kitIndices = indices as IList<IndexSequence> ?? indices.ToList();
            }

            _index5CustomDtos = new List<AnalysisParameterDto>();
            _index7CustomDtos = new List<AnalysisParameterDto>();
            _sampleNameDtos = new List<AnalysisParameterDto>();
            _sampleProjectDtos = new List<AnalysisParameterDto>();
            _sampleGroupDtos = new List<AnalysisParameterDto>();
            _indexPlateDtos = new List<AnalysisParameterDto>();
            _indexPlateWellDtos = new List<AnalysisParameterDto>();
            Index1Cycles = 0;
            Index2Cycles = 0;
        }

        /// <summary>
        /// Each getter returns the live field itself, not a copy. Call them after Validate, and
        /// note that changes made by a caller go straight into this object's state.
        /// </summary>
        public List<AnalysisParameterDto> GetI7IndexDTO()
        {
            return _index7CustomDtos;
        }

        public List<AnalysisParameterDto> GetI5IndexDTO()
        {
            return _index5CustomDtos;
        }

        public List<AnalysisParameterDto> GetSampleNameDTO()
        {
            return _sampleNameDtos;
        }

        public List<AnalysisParameterDto> GetSampleProjectDTO()
        {
            return _sampleProjectDtos;
        }

        public List<AnalysisParameterDto> GetSampleGroupDTO()
        {
            return _sampleGroupDtos;
        }

        public List<AnalysisParameterDto> GetIndexPlateDTO()
        {
            return _indexPlateDtos;
        }

        public List<AnalysisParameterDto> GetIndexPlateWellDTO()
        {
            return _indexPlateWellDtos;
        }

        /// <summary>
        /// Returns "Amplicon" until Validate runs. After that it is "Amplicon" when both index and
        /// index2 columns exist and "Default" otherwise.
        /// </summary>
        public string GetChemistry()
        {
            return _chemistry;
        }

        /// <summary>
        /// A path is accepted when, after normalizePath, it equals an installed genome's relative
        /// or full path. For example, "Genomes/A/B" matches a RelativePath of "genomes\a\b".
        /// Otherwise it falls back to the filesystem.
        /// </summary>
        public bool isValidGenome(string path)
        {
            foreach (var device in _installedGenomes)
            {
                if (normalizePath(device.RelativePath) == normalizePath(path) ||
                    normalizePath(device.FullPath) == normalizePath(path))
                {
                    return true;
                }
            }

            // A folder missing from the installed list still counts when it exists on disk and
            // holds genome.fa. This check uses the raw path, not the normalized one.
            if (Directory.Exists(path) && File.Exists(Path.Combine(path, "genome.fa")))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the FullPath of the first installed genome whose relative or full path matches
        /// after normalization, or null when none does. Unlike isValidGenome, it has no filesystem
        /// fallback, so a path can be valid yet have no full path here.
        /// </summary>
        public string GetGenomeFullPath(string path)
        {
            _connection.GetInstalledGenomes();
            foreach (var device in _installedGenomes)
            {
                if (normalizePath(device.RelativePath) == normalizePath(path) ||
                    normalizePath(device.FullPath) == normalizePath(path))
                {
                    return device.FullPath;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up a module resource named exactly "Sample Limit". Without one there is no limit
        /// and the result is false. With one, the value is parsed by Convert.ToInt32, which throws
        /// on non-numeric text. A count equal to the limit passes: with limit "96", 96 samples give
        /// false and 97 give true plus a message.
        /// </summary>
        public bool IsSamplesCountOverSampleLimit(string moduleName, string moduleVersion, int samplesCount, out string errorMessage)
        {
            errorMessage = string.Empty;

            var fileSamplelimit = _connection.ListModuleResources(moduleName, moduleVersion).Items.FirstOrDefault(E => E.Name == "Sample Limit");

            if (fileSamplelimit != null)
            {
                var resourceValue = _connection.GetResource(fileSamplelimit.Id).Value;
                if (samplesCount > Convert.ToInt32(resourceValue))
                {
                    errorMessage = string.Format(@"Number of samples in the samplesheet file exceeds the limit allowed by the module: {0}", resourceValue);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lowercases and turns '/' into '\\', so "Genomes/Foo" and "genomes\\foo" compare equal. A
        /// null path throws on ToLower.
        /// </summary>
        public string normalizePath(string path)
        {
            return path.ToLower().Replace('/', '\\');
        }

        /// <summary>
        /// Runs the checks in a fixed order and collects every message it can, but returns early in
        /// these cases: no Sample_ID column, no rows, no index column, a kit strategy of "NoIndex",
        /// kit-level index errors, or any error before the layout step. The final step writes to
        /// the index columns of the passed table, so the caller's data changes.
        /// </summary>
        public virtual SampleSheetHelperResponse Validate<T>(object obj)
        {
            if (!(obj is DataTable))
            {
                // Any other argument type is rejected with an exception rather than an error
                // response.
                throw new ArgumentException("data type is not valid type");
            }
            var data = (DataTable)obj;

            // The response starts clean. Each failed check sets HasError and appends a message, so
            // one call reports many problems together.
            var ret = new SampleSheetHelperResponse { Section = Sections.Data, HasError = false };

            //make sure the Sample_ID column is present
            if (!data.Columns.Contains("Sample_ID"))
            {
                // Stops at once, because every later step reads Sample_ID.
                ret.HasError = true;
                ret.ErrorList.Add("Sample Sheet missing sample IDs");
                return ret;
            }

            //get all the sample ids
            var sampleIDs = data.AsEnumerable().Select(dr => dr.Field<string>("Sample_ID"));

            //make sure there are sample ID's
            if (!sampleIDs.Any())
            {
                // An empty table has no IDs, so nothing else is checked.
                ret.HasError = true;
                ret.ErrorList.Add("Sample Sheet has no sample IDs");
                return ret;
            }

            //validate sample IDs
            var rowCounter = 1;
            // Each ID gets the character rules of validateNamesAndID, the 40-character limit and a
            // blank check. rowCounter is the 1-based position of the row in the table.
            foreach (var val in sampleIDs)
            {
                var iVret = new List<string>();
                if (!validateNamesAndID(val, iVret))
                {
                    ret.HasError = true;
                    foreach (var err in iVret)
                    {
                        // Each rule message from validateNamesAndID starts with a space and is
                        // joined to the quoted ID to form a full sentence.
                        ret.ErrorList.Add(string.Format("Sample ID \"{0}\" {1}", val, err));
                    }
                }

                //length
                if (val.Length > MaxSampleLength)
                {
                    ret.HasError = true;
                    ret.ErrorList.Add(string.Format("Sample ID \"{0}\" length over max characters", val));
                }

                //blank
                if (val.Length == 0)
                {
                    ret.HasError = true;
                    ret.ErrorList.Add(string.Format("Sample ID is missing in row {0}", rowCounter));
                }
                rowCounter++;
            }

            //Run through sample ids and determine if there are any duplicates
            var q = from x in (from DataRow dr in data.AsEnumerable() select dr.Field<string>("Sample_ID")).ToList()
                    group x by x.ToLower()
                    into g
                    where g.Count() > 1
                    select g.Key;
            // Duplicates are grouped by lowercase ID, so "S1" and "s1" count as the same sample. A
            // single message is added, without naming the IDs.
            if (q.Any())
            {
                ret.HasError = true;
                ret.ErrorList.Add("Sample sheet contains duplicate sample IDs ");
            }

            // Names are checked only when the column exists and at least one name is non-empty.
            // Then every row is checked, so in a partly filled column each blank row is reported
            // by its 1-based number.
            if (data.Columns.Contains("Sample_Name"))
            {
                //make sure the sample names are correctly formatted
                var sampleNmae = data.AsEnumerable().Select(dr => dr.Field<string>("Sample_Name")).Where(dr => !string.IsNullOrEmpty(dr));
                if (sampleNmae.Any())
                {
                    var x = 1;
                    foreach (DataRow row in data.Rows)
                    {
                        // Reads the cell with ToString, so a DBNull cell becomes "" and is caught
                        // by the blank check.
                        var val = row["Sample_Name"].ToString();
                        var sampleId = row["Sample_ID"].ToString();
                        var iVret = new List<string>();
                        if (!validateNamesAndID(val, iVret))
                        {
                            ret.HasError = true;
                            foreach (var er in iVret)
                            {
                                ret.ErrorList.Add(string.Format("Sample Name \"{0}\" {1}", val, er));
                            }
                        }

                        //length
                        if (val.Length > MaxSampleLength)
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("Sample Name \"{0}\" length over max characters", val));
                        }

                        //blank
                        if (val.Length == 0)
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("Sample Name is missing in row {0}", x));
                        }
                        // Every row gets a SampleName DTO keyed by its Sample_ID, even when its
                        // checks failed or the name is blank.
                        var dto = new AnalysisParameterDto()
                        {
                            Format = "string",
                            Type = "SampleName",
                            Name = "SampleName",
                            LibraryName = sampleId,
                            Value = val
                        };
                        _sampleNameDtos.Add(dto);
                        x++;
                    }
                }
            }

            // 100 max, characters only: [a-zA-Z0-9_-]+
            var regexProjName = new Regex("^([a-zA-Z0-9_-]+)$");
            // Project values may be empty: the character check skips "" and no blank check exists.
            // Other values must match letters, digits, '_' or '-', so "Proj 1" fails on the space.
            // A DTO is kept for each non-empty value, whether or not it passed.
            if (data.Columns.Contains("Sample_Project"))
            {
                var proj = data.AsEnumerable().Select(dr => dr.Field<string>("Sample_Project"));
                if (proj.Any())
                {
                    foreach (DataRow row in data.Rows)
                    {
                        var val = row["Sample_Project"].ToString();
                        var sampleId = row["Sample_ID"].ToString();
                        //is alpha numeric only, length is less than 100 character
                        if (!regexProjName.IsMatch(val) && val.Length > 0)
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("Sample Project \"{0}\" contains illegal characters", val));
                        }

                        //length
                        if (val.Length > MaxProjLength)
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("Sample Project \"{0}\" length over max characters", val));
                        }

                        var dto = new AnalysisParameterDto()
                        {
                            Format = "string",
                            Type = "SampleProject",
                            Name = "SampleProject",
                            LibraryName = sampleId,
                            Value = val
                        };
                        if (!string.IsNullOrEmpty(val))
                        {
                            _sampleProjectDtos.Add(dto);
                        }
                    }
                }
            }

            // The group pattern also allows the characters `~!@#$%{}. as well as letters, digits,
            // '_' and '-'. Unlike projects, an empty group is an error.
            var regexGroupName = new Regex("^([a-zA-Z0-9`~!@#$%_{}.-]+)$");
            if (data.Columns.Contains("Sample_Group"))
            {
                var group = data.AsEnumerable().Select(dr => dr.Field<string>("Sample_Group"));
                if (group.Any())
                {
                    // 1-based row number used in the empty-group message. It is incremented before
                    // the checks.
                    int rowx = 0;
                    foreach (DataRow row in data.Rows)
                    {
                        rowx++;
                        bool error = false;
                        var val = row["Sample_Group"].ToString();
                        var sampleId = row["Sample_ID"].ToString();
                        if (!regexGroupName.IsMatch(val) && val.Length > 0)
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("Sample Group \"{0}\" contains illegal characters", val));
                            error = true;
                        }

                        //length
                        if (val.Length > MaxProjLength)
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("Sample Group \"{0}\" length over max characters", val));
                            error = true;
                        }

                        if (val.Length == 0)
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("Sample Group value in row {0} cannot be empty", rowx));
                            error = true;
                        }

                        // A SampleGroup DTO is only produced for rows with no group error.
                        if (!error)
                        {
                            var dto = new AnalysisParameterDto()
                            {
                                Format = "string",
                                Type = "SampleGroup",
                                Name = "SampleGroup",
                                LibraryName = sampleId,
                                Value = val
                            };
                            if (!string.IsNullOrEmpty(val))
                            {
                                _sampleGroupDtos.Add(dto);
                            }
                        }
                    }
                }
            }

            //description 50 max
            var regexDescName = new Regex("^([a-zA-Z0-9`~!@#$%_{}.-]+)$");
            // Descriptions use the same character set as groups, with a 50-character limit. Empty
            // values are allowed and no DTO is produced.
            if (data.Columns.Contains("Description"))
            {
                var desc = data.AsEnumerable().Select(dr => dr.Field<string>("Description") ?? string.Empty);
                if (desc.Any())
                {
                    // A null Description cell is read as an empty string, like a blank value.
                    foreach (var val in desc)
                    {
                        if (!regexDescName.IsMatch(val) && val.Length > 0)
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("Sample Description \"{0}\" contains illegal characters", val));
                        }

                        //length
                        if (val.Length > MaxDescLength)
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("Sample Description \"{0}\" length over max characters", val));
                        }
                    }
                }
            }

            // When nothing has failed so far, duplicate IDs are ruled out, since any duplicate set
            // HasError. Each sample therefore gets its own dictionary entry, filled with the
            // values of all unknown columns.
            var add_cols = data.Columns.Cast<DataColumn>().Where(col => !cols.Contains(col.ColumnName)).Select(col => col.ColumnName).ToList();
            if (!ret.HasError)
            {
                foreach (DataRow row in data.Rows)
                {
                    var sampleId = row["Sample_ID"].ToString();
                    foreach (var add_col in add_cols)
                    {
                        AddSSCustomIdex(sampleId, add_col, row[add_col].ToString());
                    }
                }
            }

            var hasindex1 = data.Columns.Contains("index");
            var hasindex2 = data.Columns.Contains("index2");

            // The chemistry is decided before the index checks and is kept even if those checks
            // later fail.
            _chemistry = hasindex1 && hasindex2 ? "Amplicon" : "Default";

            // A sheet without an index column is only valid with a single sample. The method
            // returns here, so the cycle counts stay 0 and no index DTOs are made.
            if (!hasindex1)
            {
                if (sampleIDs.Count() > 1)
                {
                    ret.HasError = true;
                    ret.ErrorList.Add("Only one sample entry permitted for 0 index read.");
                }

                return ret;
            }

            // Deferred LINQ query with one entry per row. Each Count, Max, Min or foreach reads
            // the table again.
            var indexSeq = data.AsEnumerable().Select(A =>
              new
              {
                  SampleId = A.Field<string>("Sample_ID"),
                  I7Seq = A.Field<string>("index"),
              });

            // Null when there is no index2 column. Every later use of index2Seq is reached only
            // when hasindex2 is true.
            var index2Seq = hasindex2 ?
                data.AsEnumerable().Select(A =>
              new
              {
                  SampleId = A.Field<string>("Sample_ID"),
                  I5Seq = A.Field<string>("index2"),
              }) :
              null;

            // For a custom kit there is no reference list. All i7 lengths must agree, and so must
            // all i5 lengths. A single-index sheet must not repeat an i7 sequence.
            if (_isCustomKit)
            {
                // verify that all indexes are the same length
                if (indexSeq.Count() > 1)
                {
                    if (indexSeq.Max(S => S.I7Seq.Length) != indexSeq.Min(S => S.I7Seq.Length))
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add("The length of I7 index sequences is not the same for all the samples in the samplesheet.");
                    }
                }
                if (hasindex2 && index2Seq.Count() > 1)
                {
                    if (index2Seq.Max(S => S.I5Seq.Length) != index2Seq.Min(S => S.I5Seq.Length))
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add("The length of I5 index sequences is not the same for all the samples in the samplesheet.");
                    }
                }

                //verify they are unique
                if (hasindex1 && !hasindex2)
                {
                    // This grouping is exact, so "ACGT" and "acgt" are not treated as duplicates
                    // here.
                    if (data.AsEnumerable().Select(dr => dr.Field<string>("index")).ToList().GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).Any())
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add("Sample sheet contains duplicate index Sequences ");
                    }
                }
            }

            if (!_isCustomKit)
            {
                // The kit's index strategy comes from the first kit item. The values tested below
                // are "NoIndex", "SingleOnly", "SingleAndDual", "All" and "DualOnly".
                var supportIndex = _kitInfoEnum.ElementAt(0).IndexStrategy;
                if (supportIndex == "NoIndex")
                {
                    // A "NoIndex" kit skips all sequence checks and mapping, even though an index
                    // column is present.
                    return ret;
                }

                //make sure the i7 index names and sequences are there
                if (!indexSeq.Any())
                {
                    if (supportIndex == "SingleOnly" || supportIndex == "SingleAndDual" || supportIndex == "All")
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add("Sample Sheet does not have index sequence values");
                    }
                    return ret;
                }

                if (indexSeq.Count() < 1)
                {
                    if (supportIndex == "SingleOnly" || supportIndex == "SingleAndDual")
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add("Sample sheet does not have index sequence values and at least one per sample is required");
                    }
                }

                if ((supportIndex == "DualOnly" || supportIndex == "SingleAndDual") && hasindex2 && indexSeq.Count() != index2Seq.Count())
                {
                    ret.HasError = true;
                    ret.ErrorList.Add("The counts of index1 and index2 sequence values are not matching.");
                }

                // Check for only things that are not fixed layout
                if (supportIndex == "SingleOnly" || !hasindex2)
                {
                    // Repeated i7 sequences are rejected for single-only kits or sheets without
                    // index2. For dual-index sheets, uniqueness is checked later per (index,
                    // index2) pair.
                    if (data.AsEnumerable().Select(dr => dr.Field<string>("index")).ToList().GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).Any())
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add("Sample sheet contains duplicate index sequences ");
                    }
                }

                // Kit-level index errors end validation before the cycle and layout checks.
                if (ret.HasError)
                {
                    return ret;
                }
            }

            // there are indices
            var illegalInd = new Regex("^[ACGTNactgn]*$");

            // (1) check for consistant cycle lengths
            int cycles = 0;
            // Starts from the longest i7 in the sheet, which is the expected length for a custom
            // kit. Example: lengths 8, 8 and 6 give cycles 8, so the 6-base row is reported.
            foreach (var each in indexSeq)
            {
                if (each.I7Seq.Length > cycles)
                {
                    cycles = each.I7Seq.Length;
                }
            }

            if (!_isCustomKit)
            {
                // For a kit, the expected length is the length of its first read-1 index. Without
                // one, it falls back to the first sheet row's length, then to 0. Example: a kit i7
                // of 8 bases makes every 10-base sheet index an error, even if all rows agree.
                var firstIndex = _kitIndices.FirstOrDefault(I => I.IndexReadNumber == 1);
                cycles = firstIndex == null ? indexSeq.Any() ? indexSeq.First().I7Seq.Length : 0 : firstIndex.Sequence.Length;
            }

            // With cycles 0 (all i7 cells empty), the character and length checks are skipped. The
            // pattern allows only A, C, G, T and N in either case, and it matches the empty
            // string.
            if (cycles > 0)
            {
                foreach (var each in indexSeq)
                {
                    // check for legal chars
                    if (!illegalInd.IsMatch(each.I7Seq))
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add(string.Format("index \"{0}\" contains illegal character", each));
                    }

                    // check against consistant cycle length
                    if (cycles != each.I7Seq.Length)
                    {
                        ret.HasError = true;
                        // {0} is the row's length, {1} the expected length and {2} the Sample ID.
                        ret.ErrorList.Add(string.Format("Index 1 contains different cycle lengths " + "for sample where Sample ID is \"{2}\"" + "." + "\n" + "Index 1 is {0} characters long. It must be {1} characters long.", each.I7Seq.Length.ToString(), cycles.ToString(), each.SampleId));
                    }
                }
            }

            // Stored even when the checks above added errors.
            Index1Cycles = cycles;

            if (hasindex2)
            {
                // (1) check for consistant cycle lengths
                cycles = 0;
                // Same steps as for i7, using index2 values and kit indices with IndexReadNumber
                // 2.
                foreach (var each in index2Seq)
                {
                    if (each.I5Seq.Length > cycles)
                    {
                        cycles = each.I5Seq.Length;
                    }
                }
                if (!_isCustomKit)
                {
                    var secondIndex = _kitIndices.FirstOrDefault(I => I.IndexReadNumber == 2);
                    // Falls back in the same way: kit read-2 length, then first sheet row's index2
                    // length, then 0.
                    cycles = secondIndex == null ? index2Seq.Any() ? index2Seq.First().I5Seq.Length : 0 : secondIndex.Sequence.Length;
                }

                if (cycles > 0)
                {
                    foreach (var each in index2Seq)
                    {
                        // check for legal chars
                        if (!illegalInd.IsMatch(each.I5Seq))
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("index2 \"{0}\" contains illegal character", each));
                        }

                        // check against consistant cycle length
                        if (cycles != each.I5Seq.Length)
                        {
                            ret.HasError = true;
                            ret.ErrorList.Add(string.Format("Index 2 contains different cycle lengths " + "for sample where Sample ID is \"{2}\"" + "." + "\n" + "Index 2 is {0} characters long. It must be {1} characters long.", each.I5Seq.Length.ToString(), cycles.ToString(), each.SampleId));
                        }
                    }
                }

                // Set only on this dual-index path.
                Index2Cycles = cycles;
            }

            // fixed layout checks
            if (hasindex2)
            {
                // check for not empty
                for (int i = 0; i < data.Rows.Count; i++)
                {
                    // For dual-index sheets, each row must have a non-empty i7. Its (index,
                    // index2) pair is then compared, ignoring case, with every row including
                    // itself, so a count above 1 means the pair is shared.
                    var idex = (string)data.Rows[i]["index"];
                    var idex1 = (string)data.Rows[i]["index2"];
                    var sampleId = (string)data.Rows[i]["Sample_ID"];
                    // Only the i7 cell is tested for emptiness here; an empty index2 is not an
                    // error at this step.
                    if (idex.Length == 0)
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add(string.Format("Index value cannot be empty in sample where Sample ID is \"{0}\"", sampleId));
                    }

                    // check index-index2 pairs are unique
                    if (data.AsEnumerable().Where(row => (row.Field<string>("index").ToUpper() == idex.ToUpper() && row.Field<string>("index2").ToUpper() == idex1.ToUpper())).Select(row => row.Field<string>("Sample_ID")).Count() > 1)
                    {
                        ret.HasError = true;
                        // Each row sharing a pair gets its own message, so a pair used by two
                        // samples produces two messages.
                        ret.ErrorList.Add(string.Format("Same index pair used for more than one sample. Sample ID is \"{0}\"", sampleId));
                    }
                }
            }

            // Any error so far skips the layout check and the mapping of sequences to kit indices.
            if (ret.HasError)
            {
                return ret;
            }

            // Only non-custom kits have resources, so the layout step never runs for a custom kit.
            if (_kitResources != null)
            {
                // "FixedLayout" turns on the layout check, while "Multiplate" decides whether the plate
                // is part of the position key.
                var assayFixedLayout = _kitResources.Where(x => x.Name == "FixedLayout" && x.Value == "true").ToList().Any();
                var kitMultiplate = _kitResources.Where(x => x.Name == "Multiplate" && x.Value == "true").ToList().Any();

                if (assayFixedLayout)
                {
                    // validateIndexLayout adds its own messages. HasError is also set here for the
                    // cases where it returns false.
                    if (!validateIndexLayout(ref ret, data))
                    {
                        ret.HasError = true;
                    }

                    //add Index_Plate_Well to output dtos
                    if (assayFixedLayout)
                    {
                        // A PlateWell DTO is kept for each non-empty well, even when the layout
                        // check just failed.
                        if (data.Columns.Contains("Index_Plate_Well"))
                        {
                            foreach (DataRow row in data.Rows)
                            {
                                var val = row["Index_Plate_Well"].ToString();
                                var sampleId = row["Sample_ID"].ToString();
                                var dto = new AnalysisParameterDto()
                                {
                                    Format = "string",
                                    Type = "PlateWell",
                                    Name = "PlateWell",
                                    LibraryName = sampleId,
                                    Value = val
                                };
                                if (!string.IsNullOrEmpty(val))
                                {
                                    _indexPlateWellDtos.Add(dto);
                                }
                            }
                        }

                        // Plate numbers become DTOs only for multiplate kits, matching their use
                        // in the position key.
                        if (kitMultiplate)
                        {
                            if (data.Columns.Contains("Index_Plate"))
                            {
                                foreach (DataRow row in data.Rows)
                                {
                                    var val = row["Index_Plate"].ToString();
                                    var sampleId = row["Sample_ID"].ToString();
                                    var dto = new AnalysisParameterDto()
                                    {
                                        Format = "string",
                                        Type = "IndexPlate",
                                        Name = "IndexPlate",
                                        LibraryName = sampleId,
                                        Value = val
                                    };
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        _indexPlateDtos.Add(dto);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Final step, run only when no error was found, including layout errors. It sorts each
            // row's sequences into kit indices and custom sequences.
            if (!ret.HasError)
            {
                foreach (DataRow row in data.Rows)
                {
                    List<IndexSequence> li1 = new List<IndexSequence>();
                    List<IndexSequence> li2 = new List<IndexSequence>();

                    // Read with "as string", so a DBNull cell becomes null. A blank or missing i7
                    // skips the row entirely, including its index2.
                    var seq = row["index"] as string;
                    var seq2 = string.Empty;
                    var sampleId = row["Sample_ID"] as string;

                    if (!string.IsNullOrWhiteSpace(seq))
                    {
                        if (!_isCustomKit)
                        {
                            // The sheet sequence is uppercased and compared exactly with kit
                            // read-1 sequences.
                            li1 = _kitIndices.Where(sid => sid.Sequence == seq.ToUpper() && sid.IndexReadNumber == 1).ToList();
                        }

                        // Unmatched or custom i7 sequences go into the dictionary and the I7 DTO
                        // list, and the cell is cleared. After this step the index column holds
                        // either "" or a kit index Id.
                        if (_isCustomKit || !li1.Any())
                        {
                            AddSSCustomIdex(sampleId, "index", seq);
                            var dto = new AnalysisParameterDto
                            {
                                Format = "string",
                                Type = "I7IndexSeq",
                                LibraryName = sampleId,
                                Value = seq.ToUpper()
                            };

                            _index7CustomDtos.Add(dto);
                            row["index"] = string.Empty;
                        }
                        else
                        {
                            // A matched sequence is replaced by the first match's Id, and
                            // I7_Index_ID is overwritten with the kit's name when it differs.
                            row["index"] = li1[0].Id.ToString();
                            if (row.Table.Columns.Contains("I7_Index_ID") && row["I7_Index_ID"].ToString() != li1[0].Name)
                            {
                                row["I7_Index_ID"] = li1[0].Name;
                            }
                        }

                        if (hasindex2)
                        {
                            seq2 = row["index2"] as string;
                            if (!string.IsNullOrWhiteSpace(seq2))
                            {
                                if (!_isCustomKit)
                                {
                                    // The i5 is first matched as written. If that finds nothing,
                                    // its reverse complement from
                                    // Utilities.GetReverseComplimentSeqString is tried.
                                    li2 = _kitIndices.Where(sid => sid.Sequence == seq2.ToUpper() && sid.IndexReadNumber == 2).ToList();
                                    if (!li2.Any())
                                    {
                                        li2 = _kitIndices.Where(sid => sid.Sequence == Utilities.GetReverseComplimentSeqString(seq2).ToUpper() && sid.IndexReadNumber == 2).ToList();
                                    }
                                }

                                // The i5 is also treated as custom when the i7 cell was just
                                // cleared. A custom i7 therefore always forces a custom i5, while
                                // a kit i7 may still pair with a custom i5.
                                if (_isCustomKit || !li2.Any() || string.IsNullOrEmpty(row["index"].ToString()))
                                {
                                    AddSSCustomIdex(sampleId, "index2", seq2);
                                    var dto = new AnalysisParameterDto
                                    {
                                        Format = "string",
                                        Type = "I5IndexSeq",
                                        LibraryName = sampleId,
                                        Value = seq2.ToUpper()
                                    };

                                    _index5CustomDtos.Add(dto);
                                    row["index2"] = string.Empty;
                                }
                                else
                                {
                                    // As for i7: the cell gets the first match's Id, and
                                    // I5_Index_ID is set to the kit name.
                                    row["index2"] = li2[0].Id.ToString();
                                    if (row.Table.Columns.Contains("I5_Index_ID") && row["I5_Index_ID"].ToString() != li2[0].Name)
                                    {
                                        row["I5_Index_ID"] = li2[0].Name;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Override point for module-specific parameters. The base class returns an empty array.
        /// </summary>
        public virtual IEnumerable<AnalysisParameterDto> GetModuleSpecificAnalysisParameters()
        {
            return new AnalysisParameterDto[0];
        }

        /// <summary>
        /// Returns false only for structural problems: missing columns, an unknown position or
        /// missing name columns. These stop at the first occurrence. Name and sequence mismatches
        /// add errors but the method still returns true, so the caller also checks HasError.
        /// </summary>
        private bool validateIndexLayout(ref SampleSheetHelperResponse ret, DataTable dataValues)
        {
            var assayMultiplate = _kitResources.Where(x => x.Name == "Multiplate" && x.Value == "true").ToList().Any();
            if (assayMultiplate)
            {
                if (!dataValues.Columns.Contains("Index_Plate") || !dataValues.Columns.Contains("Index_Plate_Well"))
                {
                    ret.HasError = true;
                    ret.ErrorList.Add("A valid index layout is required for this assay");
                    return false;
                }
            }
            if (!assayMultiplate)
            {
                if (!dataValues.Columns.Contains("Index_Plate_Well"))
                {
                    ret.HasError = true;
                    ret.ErrorList.Add("A valid index layout is required for this assay");
                    return false;
                }
            }

            foreach (DataRow row in dataValues.Rows)
            {
                // The position key is "Plate-Well" for multiplate kits and the well alone
                // otherwise, in upper case. Example: plate "a", well "a01" gives "A-A01", which
                // must be the Name of a kit resource.
                var position = assayMultiplate ? string.Format("{0}-{1}", row["Index_Plate"].ToString(), row["Index_Plate_Well"].ToString()).ToUpper() : row["Index_Plate_Well"].ToString().ToUpper();
                var temp = _kitResources.Where(x => x.Name == position).ToList();
                if (temp.Count == 0)
                {
                    ret.HasError = true;
                    ret.ErrorList.Add(string.Format("'{0}' is not a valid plate position for this assay", position));
                    return false;
                }
                // The resource value is split on '-'. One part is the expected i7 name; two parts
                // are the i7 and i5 names. Example: "N1-S2" expects I7_Index_ID "N1" and
                // I5_Index_ID "S2".
                var t = temp[0].Value.ToString().Split('-');

                if (!dataValues.Columns.Contains("I7_Index_ID"))
                {
                    ret.HasError = true;
                    ret.ErrorList.Add("i7 Index names are missing");
                    return false;
                }
                var seq = row["I7_Index_ID"].ToString();
                // Names are compared exactly, including case.
                if (t.Length == 1)
                {
                    if (t[0] != seq)
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add(string.Format("Index '{0}' is invalid at position '{1}' for this assay", seq, position));
                    }
                }
                var i7flip = row["index"].ToString();
                // Also checks that the row's i7 sequence really belongs to the named kit index,
                // not just that the name fits the position.
                if (!validateNameAndSequence(i7flip, seq, 1))
                {
                    ret.HasError = true;
                    ret.ErrorList.Add(string.Format("Index name '{0}' does not match sequence '{1}'", seq, i7flip));
                }

                if (t.Length == 2)
                {
                    if (!dataValues.Columns.Contains("I5_Index_ID"))
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add("i5 index names are missing");
                        return false;
                    }
                    var seq2 = row["I5_Index_ID"].ToString();
                    // With a pair, both names must match, so one combined message covers either
                    // mismatch.
                    if (t[1] != seq2 || t[0] != seq)
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add(string.Format("Index pair '{0}-{1}' is invalid at position '{2}' for this assay", seq, seq2, position));
                    }
                    var i5flip = row["index2"].ToString();
                    if (!validateNameAndSequence(i5flip, seq2, 2))
                    {
                        ret.HasError = true;
                        ret.ErrorList.Add(string.Format("Index name '{0}' does not match sequence '{1}'", seq2, i5flip));
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True when a kit index with the given read number has this sequence (sheet value
        /// uppercased) and this name (case-insensitive). For read 2 the reverse complement of the
        /// sequence is also accepted. The first parameter is the sequence and the second is the
        /// name.
        /// </summary>
        private bool validateNameAndSequence(string index, string name, int position)
        {
            List<IndexSequence> li = _kitIndices.Where(sid => sid.Sequence == index.ToUpper() && sid.IndexReadNumber == position && sid.Name.ToUpper() == name.ToUpper()).ToList();
            if (li.Any())
            {
                return true;
            }

            if (position == 2)
            {
                List<IndexSequence> lip = _kitIndices.Where(sid => sid.Sequence == Utilities.GetReverseComplimentSeqString(index).ToUpper() && sid.IndexReadNumber == position && sid.Name.ToUpper() == name.ToUpper()).ToList();
                if (lip.Any())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An empty value passes here, because callers report blanks separately. Each failed rule
        /// adds one message: for "_a--b", the start rule and the consecutive-character rule fail,
        /// giving two messages and false.
        /// </summary>
        private bool validateNamesAndID(string val, List<string> errorList)
        {
            var regexName = new Regex("^[a-zA-Z0-9_-]+$");
            var ret = true;
            short numErr = 0;
            if (val.Length > 0)
            {
                //is alpha numeric only
                if (!regexName.IsMatch(val))
                {
                    errorList.Add(" contains illegal characters - use characters a-z, A-Z,'-', '_'");
                    numErr++;
                }

                //does not start/end with underscore or dashes
                if (val.StartsWith("-") || val.StartsWith("_"))
                {
                    errorList.Add(" cannot start with a '-' or '_' character");
                    numErr++;
                }

                if (val.EndsWith("-") || val.EndsWith("_"))
                {
                    errorList.Add(" cannot end with a '-' or '_' character");
                    numErr++;
                }

                if (val.Contains("--") || val.Contains("__"))
                {
                    errorList.Add(" cannot contain consecutive '-' or '_' characters");
                    numErr++;
                }
            }

            if (numErr > 0)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Creates the inner dictionary on the first value for a sample. A second value with the
        /// same key for that sample makes Dictionary.Add throw.
        /// </summary>
        private void AddSSCustomIdex(string sampleID, string description, string data)
        {
            if (!_parameterDictionary.ContainsKey(sampleID))
            {
                _parameterDictionary.Add(sampleID, new Dictionary<string, string>());
            }
            _parameterDictionary[sampleID].Add(description, data);
        }

        /// <summary>
        /// Serializes the whole dictionary in one parameter, for example
        /// {"S1":{"index":"ACGT","Extra":"x"}}. Call it after Validate, since the dictionary is
        /// only filled there.
        /// </summary>
        public AnalysisParameterDto GetAnalysisParameters()
        {
            var js = new JavaScriptSerializer();
            var jsonOut = js.Serialize(_parameterDictionary);

            return new AnalysisParameterDto()
            {
                Format = "json",
                Type = "Data Section Info",
                Name = "DataSection",
                Value = jsonOut
            };
        }
    }
}
