/*
 * Runs the external VariantStatsGenerator tool on a VCF file and reduces its tab-separated output
 * tables to variant count summaries. InitializeWrapper must be called first to set the shared
 * static log, error handler, configuration and paths. Each public Get*Stats method goes through
 * GenerateStats. Its constructor prepares a fresh output folder and reads the variant types from
 * the tool's own config file, and its Run call executes the tool and loads each expected output
 * file into Results. The Process methods then sum columns from those tables, and any exception
 * along the way is logged and an empty stats object is returned.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Xml.Serialization;
using Isis.Shared;

namespace Ralnedex.SecondaryAnalysis
{
    public class VariantStatsWrapper : ToolWrapper
    {
        private string VcfPath;

        private string LogFolder;

        private VariantClass VarClass;
        private string VariantClassString;

        private string VcfName;

        private string OutPath;

        private bool RetainTemps;

        private string Executable;
        private string StartCommand;

        /// <summary>
        /// Loaded output tables keyed by full file path; lookups match on part of the file name,
        /// not on the whole key.
        /// </summary>
        private Dictionary<string, DataTable> Results;

        /// <summary>
        /// Variant type names read from the tool's config. This stays null when the key is absent,
        /// and then Run loads no tables.
        /// </summary>
        private string[] VariantTypes;

        private enum VariantClass
        {
            SmallVariants,
            CNVs,
            SVs
        };


        /// <summary>
        /// Shared by every instance and by the static entry points; set through InitializeWrapper.
        /// </summary>
        private static ErrorHandler staticLog;
        private static ErrorHandler staticError;
        private static IsisConfiguration staticConfig;
        private static Dictionary<string, string> staticCustomPaths;

        public static void InitializeWrapper(ErrorHandler log, ErrorHandler error, IsisConfiguration config, Dictionary<string, string> customPaths)
        {
            staticLog = log;
            staticError = error;
            staticConfig = config;
            staticCustomPaths = customPaths;
        }

        /// <summary>
        /// Requires InitializeWrapper to have run. staticConfig is checked only after the base
        /// constructor has already been given the static values.
        /// </summary>
        private VariantStatsWrapper(string vcfPath, string logFolder, VariantClass vClass) : base(staticError, staticLog, staticCustomPaths, staticConfig)
        {

            if (staticConfig == null)
            {
                throw new Exception("Internal error: Call InitializeWrapper before constructing VariantStatsWrapper");
            }

            VarClass = vClass;
            VariantClassString = Enum.GetName(typeof(VariantClass), vClass);

            VcfName = Path.GetFileNameWithoutExtension(vcfPath);
            

            // For example, /data/s1.vcf gives the output folder /data/s1_VariantStats.
            OutPath = Path.Combine(Path.GetDirectoryName(vcfPath), VcfName + "_VariantStats");
            
            RetainTemps = staticConfig.RetainTempFiles;

            LogFolder = logFolder;

            VcfPath = vcfPath;

            Results = new Dictionary<string, DataTable>();

            // Removes any earlier output folder recursively, so stale tables from a previous run
            // cannot be loaded as results of this one.
            if (Directory.Exists(OutPath))
                Directory.Delete(OutPath,true);
            Directory.CreateDirectory(OutPath);

            Executable = Utilities.GetExecutablePath("VariantStatsGenerator.exe", CustomExecutablePaths);

            // Opens the .config file that sits beside the tool executable; the variant type list
            // comes from there, not from this program's config.
            Configuration libraryConfig = ConfigurationManager.OpenExeConfiguration(Executable);

            var libraryConfigKey = GetVariantClassKey(vClass);

            foreach (KeyValueConfigurationElement keyValueElement in libraryConfig.AppSettings.Settings)
            {
                if (keyValueElement.Key == libraryConfigKey)
                {
                    // Splits on commas, so a value such as A,B:C gives two types, A and B:C; Run
                    // later turns the colon into an underscore for file names.
                    VariantTypes = keyValueElement.Value.Split(',');
                    break;
                }
            }

            // Sets the tool's mode flag for each class; -w single is passed for every class.
            switch (vClass)
            {
                case VariantClass.SmallVariants: StartCommand ="-m smallVar -w single";break;
                case VariantClass.CNVs: StartCommand="-m copyNumber -w single";break;
                case VariantClass.SVs: StartCommand="-m structVar -w single";break;
                default:throw new ApplicationException(string.Format("Unknown variant class: {0}", vClass));
            }

        }

        /// <summary>
        /// On any exception, the default CNVStats built above is returned after the failure is
        /// written to both the log and the error handler.
        /// </summary>
        public static CNVStats GetCNVStats(string vcfPath, string logFolder)
        {
            var stats = new CNVStats();
            try
            {
                var toolWrapper = GenerateStats(vcfPath, logFolder, VariantClass.CNVs);
                stats = toolWrapper.ProcessCNVStats();
            }
            catch (Exception e)
            {
                staticLog.Invoke(string.Format("Failed to generate statistics for vcf file {0}. Statistics may be reported incorrectly", vcfPath));
                staticError.Invoke(string.Format("Variant statistics generation error: {0}", e.Message));
            }

            return stats;
        }

        /// <summary>
        /// Same pattern as GetCNVStats, for structural variants.
        /// </summary>
        public static SVStats GetSVStats(string vcfPath, string logFolder)
        {
            var stats = new SVStats();
            try
            {
                var toolWrapper = GenerateStats(vcfPath, logFolder, VariantClass.SVs);
                stats = toolWrapper.ProcessSVStats();
            }
            catch (Exception e)
            {
                staticLog.Invoke(string.Format("Failed to generate statistics for vcf file {0}. Statistics may be reported incorrectly", vcfPath));
                staticError.Invoke(string.Format("Variant statistics generation error: {0}", e.Message));
            }

            return stats;
        }

        /// <summary>
        /// Same pattern, for small variants. Here a missing table makes GetCountDetails throw, so
        /// that case also ends in the default stats.
        /// </summary>
        public static SmallVariantStats GetSmallVariantStats(string vcfPath, string logFolder)
        {
            var retainSetting = staticConfig.RetainTempFiles;

            var stats = new SmallVariantStats();

            try
            {
                var toolWrapper = GenerateStats(vcfPath, logFolder, VariantClass.SmallVariants);
                stats = toolWrapper.ProcessSmallVariantStats();
            }
            catch (Exception e)
            {
                staticLog.Invoke(string.Format("Failed to generate statistics for vcf file {0}. Statistics may be reported incorrectly", vcfPath));
                staticError.Invoke(string.Format("Variant statistics generation error: {0}", e.Message));
            }

            return stats;
        }

        private SmallVariantStats ProcessSmallVariantStats()
        {
            return new SmallVariantStats
            {
                SNVs = GetCountDetails("SMLVAR_SNV_POS_BASED.stats_pass.txt"),
                Insertions = GetCountDetails("SMLVAR_INS_POS_BASED.stats_pass.txt"),
                Deletions = GetCountDetails("SMLVAR_DEL_POS_BASED.stats_pass.txt")
            };
        }

        /// <summary>
        /// Sums one integer column. A column absent from the table counts as 0, which covers a
        /// missing output file since it yields a table with no columns; a non-integer column
        /// throws.
        /// </summary>
        private int GetColumnSum(DataTable table, string column)
        {
            if(table.Columns.Contains(column) == false) return 0;
            int idx = table.Columns.IndexOf(column);
            if (table.Columns[idx].DataType != typeof(int))
            {
                throw new ApplicationException("Error parsing variant stats: trying to sum column that doesn't contain integers");                
            }
            // The brackets quote the name in the DataTable expression, so names such as 5P_UTR
            // that start with a digit parse as columns.
            return Convert.ToInt32(table.Compute("Sum([" + column + "])", ""));
        }

        /// <summary>
        /// Adds the sums of several columns; names not present in the table contribute 0.
        /// </summary>
        private int GetColumnSum(DataTable table, string[] columns)
        {
            var toReturn = 0;
            foreach (string column in columns)
            {
                toReturn += GetColumnSum(table, column);
            }
            return toReturn;
        }

        /// <summary>
        /// Builds counts from the first loaded table whose file name contains the given name.
        /// Category totals add overlapping columns: Coding 5, 5P_UTR 2, 3P_UTR 1 and Intron 4 give
        /// Genic 12, Exonic 8 and UTR 3. Several alternative column names per category are summed,
        /// so whichever naming the table uses is counted.
        /// </summary>
        private VariantCountDetails GetCountDetails(string variant)
        {
            foreach (var path in Results.Keys)
            {
                var pathName = Path.GetFileName(path);
                if (pathName.Contains(variant))
                {
                    var table = Results[path];

                    return new VariantCountDetails
                    {
                        Total = GetColumnSum(table, "Total"),
                        Genic =
                            GetColumnSum(table,
                                new[]
                                {
                                    "Coding", "5P_UTR", "3P_UTR", "Intron"
                                }),
                        Exonic =
                            GetColumnSum(table,
                                new[]
                                {
                                    "Coding", "5P_UTR", "3P_UTR"
                                }),
                        Coding = GetColumnSum(table, "Coding"),
                        SpliceSite =
                            GetColumnSum(table,
                                new[]
                                {
                                    "splice_acceptor_variant", "splice_donor_variant",
                                    "splice_region_variant", "essential_splice_site", "splice_site"
                                }),
                        StopGained =
                            GetColumnSum(table,
                                new[]
                                {
                                    "stop_gained", "stop_codon_gained"
                                }),
                        StopLost =
                            GetColumnSum(table,
                                new[]
                                {
                                    "stop_lost", "stop_codon_lost"
                                }),
                        Frameshift =
                            GetColumnSum(table,
                                new[]
                                {
                                    "frameshift_variant", "frameshift_coding"
                                }),
                        NonSynonymous =
                            GetColumnSum(table,
                                new[]
                                {
                                    "initiator_codon_variant", "initiator_codon_change", "inframe_insertion",
                                    "inframe_codon_gain", "inframe_deletion", "inframe_codon_loss",
                                    "missense_variant", "non_synonymous_coding", "non_synonymous_codon"
                                }),
                        Synonymous =
                            GetColumnSum(table,
                                new[]
                                {
                                    "synonymous_variant", "synonymous_coding", "synonymous_codon", "stop_retained_variant"
                                }),
                        MatureMicroRNA = GetColumnSum(table, new[] {"within_mature_miRNA", "mature_miRNA_variant"}),
                        UTR = GetColumnSum(table, new[] {"5P_UTR", "3P_UTR"})
                    };
                }
            }
            // Reached when no loaded file name matches, including when VariantTypes was null and
            // nothing was loaded.
            throw new ApplicationException(string.Format("Did not find expected data table for {0}", variant));
        }

        private CNVStats ProcessCNVStats()
        {
            return new CNVStats
            {
                count = GetGenic("CNV.stats_pass")
            };
        }

        /// <summary>
        /// Unlike GetCountDetails, this matches against the file name without its extension and
        /// returns an empty GenicCount instead of throwing when nothing matches. GenicVariants is
        /// read from a column named Genetic.
        /// </summary>
        private GenicCount GetGenic(string variant)
        {
            foreach (var path in Results.Keys)
            {
                var pathName = Path.GetFileNameWithoutExtension(path);
                if (pathName.Contains(variant))
                {
                    return new GenicCount
                    {
                        TotalVariants = GetColumnSum(Results[path], "Total"),
                        GenicVariants = GetColumnSum(Results[path], "Genetic")
                    };
                }
            }
            return new GenicCount();
        }

        /// <summary>
        /// Each name must be contained in an output file name without its extension, such as
        /// s1.INS.stats_pass for a type INS.
        /// </summary>
        private SVStats ProcessSVStats()
        {
            return new SVStats()
            {
                Insertions = GetGenic("INS.stats_pass"),
                Deletions = GetGenic("DEL.stats_pass"),
                Inversions = GetGenic("INV.stats_pass"),
                TandemDuplications = GetGenic("DUP.stats_pass"),
                Breakends = GetGenic("BND.stats_pass")
            };
        }

        /// <summary>
        /// Maps the class to the appSettings key read from the tool's config, so these keys must
        /// match the ones in that file.
        /// </summary>
        private string GetVariantClassKey(VariantClass vClass)
        {
            switch (vClass)
            {
                case VariantClass.SmallVariants:
                    return "SmallVarTypes";
                case VariantClass.CNVs:
                    return "CNVarTypes";
                case VariantClass.SVs:
                    return "StructVarTypes";
                default:
                    throw new ApplicationException(string.Format("Unknown variant class: {0}", vClass));
            }
        }

        /// <summary>
        /// Construction deletes and recreates the output folder, so running a wrapper twice for the
        /// same VCF discards the first run's files.
        /// </summary>
        private static VariantStatsWrapper GenerateStats(string vcfPath, string logFolder, VariantClass type)
        {
            var stats = new VariantStatsWrapper(vcfPath, logFolder, type);
            staticLog(">>>VariantStatsGenerator " + stats.VariantClassString + " start...");
            stats.Run();
            staticLog(">>>VariantStatsGenerator " + stats.VariantClassString + " complete.");
            return stats;
        }

        /// <summary>
        /// Runs the tool once, loads the files it is expected to have written, then removes the
        /// output folder unless temp files are kept. Loading must come before the delete because
        /// the tables are read from that folder.
        /// </summary>
        private void Run()
        {
            var unit = new UnitOfWork
            {
                LoggingFolder = LogFolder,
                LoggingStub = VcfName + "_VariantStats"
            };
            // Under Mono the tool is launched through the Mono runtime with the executable path as
            // its first argument; otherwise the executable runs directly.
            if (Utilities.IsThisMono())
            {
                unit.CommandLine = String.Format("\"{0}\" {1} \"{2}\" \"{3}\"", Executable, StartCommand, VcfPath, OutPath);
                unit.ExecutablePath = Utilities.GetMonoPath();
            }
            else
            {
                unit.CommandLine = String.Format("{0} \"{1}\" \"{2}\"", StartCommand, VcfPath, OutPath);
                unit.ExecutablePath = Executable;
            }

            // Hands the unit to Utilities together with the log and error handlers from the base
            // class.
            Utilities.DoWorkSingleThread(staticConfig, Log, Error, unit);
            

            if (this.VariantTypes != null)
            {
                var loggingPath = new List<string>();
                // File names are built from each type and suffix. For a type A:B and VCF s1 this
                // gives s1.A_B.stats_pass.txt. Small variants also get
                // s1.A_B_POS_BASED.stats_pass.txt, plus the genes_pass and genes_nopass files in
                // both forms.
                foreach (var varType in VariantTypes)
                {
                    var pathString = varType.Replace(':', '_');

                    var vars = new List<string>();

                    vars.Add("lenDistr.txt");
                    vars.Add("stats_pass.txt");
                    vars.Add("stats_nopass.txt");
                    if (VarClass == VariantClass.SmallVariants)
                    {
                        vars.Add("genes_pass.txt");
                        vars.Add("genes_nopass.txt");
                    }

                    foreach (var var in vars)
                    {
                        loggingPath.Add(Path.Combine(OutPath,
                            string.Format("{0}.{1}.{2}", VcfName, pathString, var)));
                        if (VarClass == VariantClass.SmallVariants)
                        {

                            loggingPath.Add(Path.Combine(OutPath,
                                string.Format("{0}.{1}_POS_BASED.{2}", VcfName, pathString, var)));
                        }
                    }
                }

                foreach (var path in loggingPath)
                {
                    // Every expected path gets an entry even if the file is absent; in that case
                    // LoadData stores an empty table.
                    Results[path] = LoadData(path);
                }
            }

            if (!RetainTemps && Directory.Exists(OutPath))
                Directory.Delete(OutPath, true);

        }

        /// <summary>
        /// Reads a tab-separated file with a header row into a table named after the path. Chr and
        /// Gene_ID are string columns and every other column is an integer, so a non-numeric value
        /// in any other column fails when the row is filled.
        /// </summary>
        private DataTable LoadData(string path)
        {
            var toReturn = new DataTable(path);

            if (!File.Exists(path))
            {
                // A missing file yields a table with no columns, which GetColumnSum treats as all
                // zeros.
                return toReturn;
            }
            using (var streamReader = new StreamReader(path))
            {
                var line = streamReader.ReadLine();
                if (line == null)
                {
                    Log(string.Format("Warning, empty file at {0}. Variant statistics may be reported incorrectly",
                        path));
                    return toReturn;
                }
                var firstLine = line.Split('\t');
                foreach (var fragment in firstLine)
                {
                    switch (fragment)
                    {
                        case "Chr":
                        case "Gene_ID":
                            toReturn.Columns.Add(fragment, typeof(string));
                            break;
                        default:
                            toReturn.Columns.Add(fragment, typeof(int));
                            break;
                    }
                }
                var numCols = firstLine.Length;
                // Counts file lines from 1 for the header, so the warning below reports the line
                // number as it appears in the file.
                var lineNum = 1;
                while ((line = streamReader.ReadLine()) != null)
                {
                    lineNum++;
                    var cols = line.Split('\t');
                    // Rows whose field count differs from the header are skipped with a warning
                    // rather than partly filled.
                    if (cols.Length != toReturn.Columns.Count)
                    {
                        Log(string.Format("Warning, file at {0} had an unexpected number of tabs at line {1}.", path,
                            lineNum));
                        continue;
                    }
                    var newRow = toReturn.NewRow();
                    for (var i = 0; i < numCols; i++)
                    {
                        newRow[firstLine[i]] = cols[i];
                    }
                    toReturn.Rows.Add(newRow);
                }
            }
            return toReturn;
        }
    }
}
