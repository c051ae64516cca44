using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ProtoBuf;

namespace SequencingFiles
{
    /// <summary>
    /// A run's SampleSheet.csv: [Header], [Manifests], [Reads], [Settings] and [Data] sections, one
    /// comma-separated row per line (trailing empty cells, as spreadsheets add them, are ignored).
    /// Each [Data] row is one sample, numbered from 1 in sheet order. A sample is read from the
    /// run folder the sheet was read for, in the lane of its "Lane" column or else in every lane
    /// that folder's RunInfo.xml lists (1 without one).
    /// </summary>
    [ProtoContract]
    public class SampleSheet
    {
        public delegate void ErrorHandler(string message);

        /// <summary>
        /// One [Data] row. RunFoldersAndLanes keys are "runFolder|lane" and hold "index|index2"
        /// (index2 empty on a single-index sheet). Data holds every cell by its column name.
        /// Member numbers are the protobuf wire contract; 50 is taken by the workflow's subtype.
        /// </summary>
        [ProtoContract]
        public class Sample
        {
            [ProtoMember(1)]
            public string SampleID;
            [ProtoMember(2)]
            public string Name;
            /// <summary>1-based position of the sample in the sheet.</summary>
            [ProtoMember(3)]
            public int Index;
            [ProtoMember(4)]
            public string SampleProject;
            /// <summary>Full path of the sample's manifest, as listed in Manifests.</summary>
            [ProtoMember(5)]
            public string ManifestFileName;
            /// <summary>The GenomeFolder cell until the workflow sets the resolved folder.</summary>
            [ProtoMember(6)]
            public string GenomePath;
            /// <summary>1-based position of GenomePath among the sheet's genomes; 0 without one.</summary>
            [ProtoMember(7)]
            public int GenomeNumber;
            [ProtoMember(8)]
            public string WholeGenomeFastaPath;
            [ProtoMember(9)]
            public List<string> RunFolders = new List<string>();
            [ProtoMember(10)]
            public Dictionary<string, string> RunFoldersAndLanes = new Dictionary<string, string>();
            [ProtoMember(11)]
            public Dictionary<string, string> Data = new Dictionary<string, string>();

            public List<int> GetLanesForRunFolder(string runFolder)
            {
                var lanes = new List<int>();
                foreach (string key in RunFoldersAndLanes.Keys)
                {
                    int split = key.LastIndexOf('|');
                    if (key.Substring(0, split) == runFolder)
                        lanes.Add(int.Parse(key.Substring(split + 1)));
                }
                return lanes;
            }
        }

        /// <summary>[Settings] by key, ignoring case.</summary>
        [ProtoMember(1)]
        public Dictionary<string, string> Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        [ProtoMember(2)]
        public List<Sample> Samples = new List<Sample>();

        /// <summary>Full paths of the [Manifests] files, in sheet order.</summary>
        [ProtoMember(3)]
        public List<string> Manifests = new List<string>();

        /// <summary>Lower-case [Data] column name to its column number.</summary>
        [ProtoMember(4)]
        public Dictionary<string, int> SampleColumns = new Dictionary<string, int>();

        /// <summary>The [Header] Workflow.</summary>
        [ProtoMember(5)]
        public string WorkflowType;

        private Type _sampleType = typeof(Sample);
        private readonly List<string> _unknownManifests = new List<string>();

        /// <summary>Samples by GenomeNumber, for the samples that name a genome.</summary>
        public Dictionary<int, List<Sample>> SamplesByGenome
        {
            get
            {
                var byGenome = new Dictionary<int, List<Sample>>();
                foreach (Sample sample in Samples.Where(s => s.GenomeNumber > 0))
                {
                    if (!byGenome.ContainsKey(sample.GenomeNumber))
                        byGenome[sample.GenomeNumber] = new List<Sample>();
                    byGenome[sample.GenomeNumber].Add(sample);
                }
                return byGenome;
            }
        }

        public static SampleSheet LoadSampleSheetWithRename(string path, bool requireSample)
        {
            return LoadSampleSheetWithRename(path, typeof(Sample), requireSample, typeof(SampleSheet), null, null);
        }

        /// <summary>
        /// Reads the sheet into a new sheetType with samples of sampleType, for the run folder that
        /// holds it. Samples without a Sample_Name are renamed to their Sample_ID. Returns null,
        /// after telling onError, when requireSample is set and the sheet has no sample.
        /// </summary>
        public static SampleSheet LoadSampleSheetWithRename(string path, Type sampleType, bool requireSample, Type sheetType,
            ErrorHandler onError, ErrorHandler onLog)
        {
            var sheet = (SampleSheet)Activator.CreateInstance(sheetType);
            sheet._sampleType = sampleType;
            sheet.ReadSampleSheet(path, Path.GetDirectoryName(Path.GetFullPath(path)));
            if (onLog != null)
                onLog(string.Format("Loaded sample sheet {0}: {1} samples", path, sheet.Samples.Count));
            if (requireSample && sheet.Samples.Count == 0)
            {
                if (onError != null)
                    onError(string.Format("Error: no samples in the [Data] section of {0}", path));
                return null;
            }
            return sheet;
        }

        public void ReadSampleSheet(string path, string runFolder)
        {
            string section = null;
            string[] columns = null;
            var manifestsByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var genomes = new List<string>();
            int laneCount = -1;
            int lineNumber = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                lineNumber++;
                List<string> cells = CSVReader.SplitLine(line);
                while (cells.Count > 0 && cells[cells.Count - 1].Trim().Length == 0)
                    cells.RemoveAt(cells.Count - 1);
                if (cells.Count == 0)
                    continue;
                string first = cells[0].Trim();
                if (first.StartsWith("[") && first.EndsWith("]"))
                {
                    section = first.ToLowerInvariant();
                    continue;
                }
                string value = cells.Count > 1 ? cells[1].Trim() : "";
                switch (section)
                {
                    case "[header]":
                        if (string.Equals(first, "Workflow", StringComparison.OrdinalIgnoreCase))
                            WorkflowType = value;
                        break;
                    case "[settings]":
                        Settings[first] = value;
                        break;
                    case "[manifests]":
                        string manifestPath = Path.Combine(runFolder, value);
                        manifestsByKey[first] = manifestPath;
                        if (!Manifests.Contains(manifestPath))
                            Manifests.Add(manifestPath);
                        break;
                    case "[data]":
                        if (columns == null)
                        {
                            columns = cells.Select(c => c.Trim()).ToArray();
                            for (int i = 0; i < columns.Length; i++)
                                SampleColumns[columns[i].ToLowerInvariant()] = i;
                            if (!SampleColumns.ContainsKey("sample_id"))
                                throw new ApplicationException(string.Format("Sample sheet {0}: the [Data] section has no Sample_ID column", path));
                            break;
                        }
                        if (laneCount < 0)
                            laneCount = GetLaneCount(runFolder);
                        AddSample(cells, columns, manifestsByKey, genomes, runFolder, laneCount, path, lineNumber);
                        break;
                }
            }
        }

        private static int GetLaneCount(string runFolder)
        {
            string runInfoPath = Path.Combine(runFolder, "RunInfo.xml");
            if (!File.Exists(runInfoPath))
                return 1;
            RunInfo runInfo = RunInfo.Load(runInfoPath);
            return runInfo.Run.FlowcellLayout != null ? Math.Max(1, runInfo.Run.FlowcellLayout.LaneCount) : 1;
        }

        private void AddSample(List<string> cells, string[] columns, Dictionary<string, string> manifestsByKey, List<string> genomes,
            string runFolder, int laneCount, string path, int lineNumber)
        {
            var sample = (Sample)Activator.CreateInstance(_sampleType);
            for (int i = 0; i < columns.Length; i++)
                sample.Data[columns[i]] = i < cells.Count ? cells[i].Trim() : "";
            Func<string, string> Cell = lowerCaseColumn =>
            {
                int column;
                return SampleColumns.TryGetValue(lowerCaseColumn, out column) && column < cells.Count ? cells[column].Trim() : "";
            };

            sample.SampleID = Cell("sample_id");
            if (string.IsNullOrEmpty(sample.SampleID))
                throw new ApplicationException(string.Format("Sample sheet {0} line {1}: missing Sample_ID", path, lineNumber));
            sample.Name = Cell("sample_name");
            if (string.IsNullOrEmpty(sample.Name))
                sample.Name = sample.SampleID;
            sample.SampleProject = Cell("sample_project");
            sample.Index = Samples.Count + 1;

            string manifest = Cell("manifest");
            if (!string.IsNullOrEmpty(manifest))
            {
                if (!manifestsByKey.TryGetValue(manifest, out sample.ManifestFileName))
                {
                    sample.ManifestFileName = Path.Combine(runFolder, manifest);
                    _unknownManifests.Add(manifest);
                }
            }

            sample.GenomePath = Cell("genomefolder");
            if (!string.IsNullOrEmpty(sample.GenomePath))
            {
                if (!genomes.Contains(sample.GenomePath))
                    genomes.Add(sample.GenomePath);
                sample.GenomeNumber = genomes.IndexOf(sample.GenomePath) + 1;
            }

            string indexes = string.Format("{0}|{1}", Cell("index"), Cell("index2"));
            string laneCell = Cell("lane");
            IEnumerable<int> lanes = string.IsNullOrEmpty(laneCell)
                ? Enumerable.Range(1, laneCount)
                : new[] { int.Parse(laneCell, CultureInfo.InvariantCulture) };
            sample.RunFolders.Add(runFolder);
            foreach (int lane in lanes)
                sample.RunFoldersAndLanes[string.Format("{0}|{1}", runFolder, lane)] = indexes;
            Samples.Add(sample);
        }

        public string GetStringSetting(string key)
        {
            string value;
            return Settings.TryGetValue(key, out value) ? value : null;
        }

        public bool GetIntegerSetting(string key, out int value)
        {
            value = 0;
            string text = GetStringSetting(key);
            if (text == null)
                return false;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                throw new ApplicationException(string.Format("Sample sheet setting {0}: '{1}' is not a whole number", key, text));
            return true;
        }

        public bool GetFloatSetting(string key, out float value)
        {
            value = 0;
            string text = GetStringSetting(key);
            if (text == null)
                return false;
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new ApplicationException(string.Format("Sample sheet setting {0}: '{1}' is not a number", key, text));
            return true;
        }

        public bool GetBooleanSetting(string key, out bool value)
        {
            value = false;
            string text = GetStringSetting(key);
            if (text == null)
                return false;
            if (TrueFalse.IsTrue(text))
                value = true;
            else if (!TrueFalse.IsFalse(text))
                throw new ApplicationException(string.Format("Sample sheet setting {0}: '{1}' is neither true nor false", key, text));
            return true;
        }

        /// <summary>
        /// The genome folders in GenomeNumber order; a relative folder is taken under genomeRoot.
        /// </summary>
        public string[] GetGenomes(string genomeRoot)
        {
            var genomes = new List<string>();
            foreach (Sample sample in Samples.Where(s => s.GenomeNumber > 0).OrderBy(s => s.GenomeNumber))
            {
                while (genomes.Count < sample.GenomeNumber)
                    genomes.Add(ResolveGenome(sample.GenomePath, genomeRoot));
            }
            return genomes.ToArray();
        }

        private static string ResolveGenome(string folder, string genomeRoot)
        {
            if (string.IsNullOrEmpty(genomeRoot) || Path.IsPathRooted(folder))
                return folder;
            return Path.Combine(genomeRoot, folder);
        }

        public List<string> GetSourceRunFolders()
        {
            return Samples.SelectMany(s => s.RunFolders).Distinct().ToList();
        }

        public List<Sample> GetSamples(string runFolder, int lane)
        {
            string key = string.Format("{0}|{1}", runFolder, lane);
            return Samples.Where(s => s.RunFoldersAndLanes.ContainsKey(key)).ToList();
        }

        /// <summary>Adds a line to errors for each manifest that is unlisted or missing.</summary>
        public void CheckManifestSettings(StringBuilder errors, string runFolder)
        {
            foreach (string key in _unknownManifests.Distinct())
                errors.AppendLine(string.Format("Manifest '{0}' named in [Data] is not listed in [Manifests]", key));
            foreach (string manifest in Manifests.Where(m => !File.Exists(m)))
                errors.AppendLine(string.Format("Manifest file {0} not found for run folder {1}", manifest, runFolder));
        }

        /// <summary>Adds a line to errors for each genome folder that does not exist.</summary>
        public void CheckGenomePaths(StringBuilder errors, string genomeRoot)
        {
            foreach (string genome in GetGenomes(genomeRoot).Where(g => !Directory.Exists(g)))
                errors.AppendLine(string.Format("Genome folder {0} not found", genome));
        }

        /// <summary>
        /// Writes the comma-separated sheet of the older aligner (FCID, Lane, SampleID, SampleRef,
        /// Index, ...): one row per lane of runFolder for each sample aligned to wholeGenomeFasta,
        /// dual indexes joined by '-'. With FASTQ input the reads are already split by sample, so
        /// the Index cell stays empty.
        /// </summary>
        public static void SaveLegacySampleSheet(SampleSheet sheet, string runFolder, string flowcell, string genomeFolder,
            string outputPath, bool fastqInput, string wholeGenomeFasta)
        {
            using (var writer = new StreamWriter(outputPath))
            {
                writer.WriteLine("FCID,Lane,SampleID,SampleRef,Index,Description,Control,Recipe,Operator,SampleProject");
                foreach (Sample sample in sheet.Samples.Where(s => s.WholeGenomeFastaPath == wholeGenomeFasta))
                {
                    foreach (int lane in sample.GetLanesForRunFolder(runFolder))
                    {
                        string[] indexes = sample.RunFoldersAndLanes[string.Format("{0}|{1}", runFolder, lane)].Split('|');
                        string index = fastqInput ? "" : string.Join("-", indexes.Where(i => i.Length > 0));
                        writer.WriteLine("{0},{1},{2},{3},{4},{5},N,,,", flowcell, lane, sample.SampleID, genomeFolder, index, sample.Name);
                    }
                }
            }
        }
    }
}
