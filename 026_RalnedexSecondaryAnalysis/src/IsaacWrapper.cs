/*
 * Builds and runs one isaac-align command per whole-genome reference from the sample sheet, then
 * moves each sample's sorted BAM into the output folder and can hand the BAMs to indel
 * realignment. Align is the entry point: it sets ISAAC_HOME, calls AlignToReferenceGenome once for
 * each distinct reference, and then queues realignment jobs. For each reference,
 * AlignToReferenceGenome writes sample sheets in the legacy format (for FASTQ input, soft links
 * plus a generated sheet) and finds or builds the sorted-reference.xml index. It then assembles
 * per-run-folder arguments from helper methods covering tiles, base-call format, bases mask and
 * barcode mismatches. The list of temporary soft links is instance state: GenerateIsaacFASTQFiles
 * fills it, and it is deleted once the aligner has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// The wrapper class for running isaac aligner. It will also run sort
    /// reference and sort bam tools if requested
    /// </summary>
    public class IsaacWrapper : ToolWrapper
    {
        /// <summary>
        /// Parameters for alignment
        /// </summary>
        private readonly AlignmentWrapper.IsaacAlignmentParameters _alignParameters;

        /// <summary>
        /// Indel realigner object
        /// </summary>
        private readonly IndelRealignmentWrapper _indelRealigner;

        /// <summary>
        /// Logging folder
        /// </summary>
        private readonly string _logFolder;

        /// <summary>
        /// Samtools executable
        /// </summary>
        private readonly string _samtoolsExecutable;

        /// <summary>
        /// Sample sheet
        /// </summary>
        private readonly SampleSheet _sheet;

        /// <summary>
        /// Whether to flag duplicate reads rather than filtering them
        /// </summary>
        private bool _flagDuplicates;

        /// <summary>
        /// The path to the isaac executable
        /// </summary>
        private string IsaacAlignPath;
        /// <summary>
        /// Soft links created in the BaseCalls folder for FASTQ input. GenerateIsaacFASTQFiles adds
        /// to this list, and AlignToReferenceGenome deletes the listed links after the aligner has
        /// run.
        /// </summary>
        private List<string> TemporarySoftLinks = new List<string>();

        /// <summary>
        /// The constructor for the wrapper class
        /// </summary>
        /// <param name="alignmentParameters">The sequencing file to align</param>
        /// <param name="flagDuplicates">Whether to flag duplicate fragments instead of filtering them</param>
        /// <param name="config">A loaded configuration object</param>
        /// <param name="sheet">The sample sheet</param>
        /// <param name="log">The logging delegate method</param>
        /// <param name="error">The error logging delegate method</param>
        public IsaacWrapper(AlignmentWrapper.IsaacAlignmentParameters alignmentParameters, bool flagDuplicates,
            IsisConfiguration config, SampleSheet sheet, ErrorHandler log, ErrorHandler error)
            : base(error, log, alignmentParameters.CustomPaths, config)
        {
            _alignParameters = alignmentParameters;
            _flagDuplicates = flagDuplicates;
            _sheet = sheet;
            // The third argument is true exactly when the configuration does not filter non-PF
            // reads.
            _indelRealigner = new IndelRealignmentWrapper(_alignParameters.Realignment,
                config.RetainTempFiles, !config.FilterNonPFReads, alignmentParameters.OutputFolder, alignmentParameters.MaximumThreadCount, config, log, error);
            // Every tool launched by this wrapper writes its logs here, so the folder is created
            // up front when it is absent.
            _logFolder = IsisFilePaths.GetLoggingFolder(alignmentParameters.OutputFolder);
            if (!Directory.Exists(_logFolder)) Directory.CreateDirectory(_logFolder);

            Utilities.GetAssemblyFolder(typeof(IsaacWrapper));
            // The k-uniqueness option picks the -k aligner. The same option picks the -k reference
            // sorter and the IsaacIndex2 folder name, so an index is looked up only where the
            // matching variant would have built it.
            var baseName = _alignParameters.UseKUniqueness ? "isaac-align-k" : "isaac-align";
            IsaacAlignPath = Utilities.GetExecutablePath(baseName, _alignParameters.CustomPaths);

            _samtoolsExecutable = Utilities.GetExecutablePath("samtools", _alignParameters.CustomPaths);
        }

        /// <summary>
        /// Try running isaac-sort-reference
        /// </summary>
        /// <param name="referenceFolder">Folder with whole genome FASTA reference</param>
        /// <param name="referenceXMLPath">Path to output sorted-reference.xml file</param>
        public void TryGeneratingIsaacReference(string referenceFolder, string referenceXMLPath)
        {
            OnLog(string.Format("Building Isaac index for reference {0} at {1}", referenceFolder, referenceXMLPath));
            // Exactly one FASTA file must be in the folder. It is rejected if it is too large;
            // otherwise the sorter runs once and the expected XML must exist afterwards.
            string faPath = null;
            foreach (var filePath in Directory.GetFiles(referenceFolder))
            {
                var extension = Path.GetExtension(filePath);  // includes the dot!
                // Only the exact lower-case extensions .fa and .fasta count, and any other file in
                // the folder is ignored.
                if (extension == ".fa" | extension == ".fasta")
                {
                    // Only one FASTA file should be in this folder
                    if (faPath != null)
                    {
                        throw new Exception(string.Format("Error: Multiple FASTA files found at {0}", referenceFolder));
                    }
                    faPath = filePath;
                }
            }
            // A folder with no matching file ends here with an exception, before any tool is
            // launched.
            if (faPath == null)
            {
                throw new Exception(string.Format("Error: No reference FASTA file found at {0}", referenceFolder));
            }
            var refBaseName = Path.GetFileNameWithoutExtension(faPath);
            var fileInfo = new FileInfo(faPath);
            // Size is counted in decimal megabases from the whole file's bytes, headers and line
            // breaks included, and the result is truncated. Example: a 3,100,000,000-byte file
            // gives 3100, and it is accepted only when 3100 is at most the configured maximum.
            var megabases = (int)(fileInfo.Length / 1000000);
            var isSmallGenome = megabases <= Config.MaximumMegabasesIsaacIndex;
            if (!isSmallGenome)
            {
                throw new Exception(
                    string.Format("Error: Unable to prepare large reference FASTA file {0}; maximum allowed size is {1} megabases",
                        faPath, Config.MaximumMegabasesIsaacIndex));
            }

            var tasks = new List<UnitOfWork>();
            // The sorter binary is taken from the folder holding this assembly, not resolved
            // through the custom paths used for isaac-align.
            var isaacExePath = Utilities.GetAssemblyFolder(typeof(IsaacWrapper));
            var executable = _alignParameters.UseKUniqueness ? "isaac-sort-reference-k" : "isaac-sort-reference";
            var binaryPath = Path.Combine(isaacExePath, executable);
            // The sorter's log files are named after the XML file name, for example
            // sorted-reference.xml.
            var task = new UnitOfWork
            {
                ExecutablePath = binaryPath,
                LoggingFolder = _logFolder,
                LoggingStub = Path.GetFileName(referenceXMLPath),
            };
            task.CommandLine += string.Format("-g \"{0}\" ", faPath);
            var outputFolder = Path.GetDirectoryName(referenceXMLPath);
            // A Temp folder already beside the requested XML is removed before sorting starts, so
            // the sorter does not find leftover files from an earlier run.
            var tempDir = Path.Combine(outputFolder, "Temp");
            RemoveDirectoryTree(tempDir);
            // The finished command line has the form -g "<fasta>" -o "<folder of the XML>". The
            // sorter must write sorted-reference.xml into that folder, because the check below
            // looks for the XML at the caller's exact path.
            task.CommandLine += string.Format("-o \"{0}\" ", outputFolder);
            tasks.Add(task);
            // The single task goes through the same parallel runner that is later used for the
            // aligner itself.
            Utilities.DoWorkParallelThreads(Config, Log, Error, tasks);

            // Temp is removed again unless temporary files are retained. This step comes before
            // the existence check, so the folder is removed even when sorting failed.
            if (!Config.RetainTempFiles) RemoveDirectoryTree(tempDir);
            if (!File.Exists(referenceXMLPath))
            {
                throw new Exception(string.Format("Error invoking isaac-sort-reference: Output .xml file not found at {0}", referenceXMLPath));
            }
        }

        /// <summary>
        /// Error method call
        /// </summary>
        /// <param name="message">The message to print to the error log</param>
        private void OnError(string message)
        {
            Error(message);
        }

        /// <summary>
        /// These two methods forward messages to the log and error delegates held by the base
        /// class. The helpers below report warnings through OnError even when they go on working.
        /// </summary>
        private void OnLog(string message)
        {
            Log(message);
        }

        /// <summary>
        /// Return the isaac --tiles argument, accounting for the possibility of excluded tiles (listed in the sample sheet)
        /// </summary>
        /// <param name="runFolderIndex">The zero-based index of the run folder</param>
        /// <param name="runFolder">The fully-qualified run folder path</param>
        /// <param name="wholeGenomeFASTA"></param>
        /// <param name="lanes">A list of lanes (e.g. from the sample sheet)</param>
        /// <returns></returns>
        private string GetTilesArgument(int runFolderIndex, string runFolder, string wholeGenomeFASTA, int[] lanes)
        {
            // Lanes added to this set are written tile by tile from the tile keys rather than as
            // whole lanes. With FASTQ input the sheet settings are not read, so every lane is
            // passed whole.
            HashSet<int> excludedLanes = new HashSet<int>();
            if (!_alignParameters.FastQInput)
            {
                foreach (string key in _sheet.Settings.Keys)
                {
                    // Setting names are matched without regard to case. ExcludeTiles excludes
                    // every lane, ExcludeTilesLaneN excludes lane N in every run folder, and
                    // ExcludeTilesLaneNFlowcellM excludes lane N only in run folder M, counted
                    // from 1.
                    string key2 = key.ToLowerInvariant();
                    if (key2 == "excludetiles")
                    {
                        foreach (int laneNumber in lanes)
                        {
                            excludedLanes.Add(laneNumber);
                        }
                    }
                    else if (key2.StartsWith("excludetileslane"))
                    {
                        // Example: excludetileslane3flowcell2 gives laneNumber 3 and flowCell 2,
                        // which matches only runFolderIndex 1. excludetileslane3 leaves flowCell
                        // at -1, which matches every run folder. A suffix that is not an integer
                        // makes int.Parse throw.
                        int index = key2.IndexOf("flowcell");
                        int laneNumber = -1;
                        int flowCell = -1;
                        if (index == -1)
                        {
                            laneNumber = int.Parse(key2.Substring("excludetileslane".Length));
                        }
                        else
                        {
                            int laneStart = "excludetileslane".Length;
                            laneNumber = int.Parse(key2.Substring(laneStart, index - laneStart));
                            flowCell = int.Parse(key2.Substring(index + "flowcell".Length));
                        }
                        if (flowCell == -1 || flowCell == runFolderIndex + 1)
                        {
                            excludedLanes.Add(laneNumber);
                        }
                    }
                }
            }

            // The argument is a comma-separated list in which a whole lane is s_<lane> and a
            // single tile is s_<lane>_<tile>. Example: lanes 1 and 2 with lane 2 excluded and tile
            // key "0 2 101" for run folder 0 give --tiles s_1,s_2_0101.
            StringBuilder tilesArgument = new StringBuilder("--tiles ");
            bool first = true;
            foreach (int laneNumber in lanes)
            {
                if (!excludedLanes.Contains(laneNumber))
                {
                    if (!first) tilesArgument.Append(',');
                    tilesArgument.AppendFormat("s_{0}", laneNumber);
                    first = false;
                }
                else
                {
                    // Tile keys are whitespace-separated triples of run folder index, lane and
                    // tile ID. Sorting them as strings sets the order in which tiles are written,
                    // and that order is textual rather than numeric.
                    string[] tileKeys = _alignParameters.TileKeys.ToArray();
                    Array.Sort(tileKeys);
                    foreach (string tileKey in tileKeys)
                    {
                        string[] components = tileKey.Split();
                        // Only tiles of this run folder and this lane are kept. The run folder
                        // index here is zero-based, unlike the flowcell suffix in the settings.
                        if (Int32.Parse(components[0]) != runFolderIndex || Int32.Parse(components[1]) != laneNumber)
                            continue;
                        // handle tile IDs deriving from RTA 1.X in which they had only 3 digits
                        if (!first) tilesArgument.Append(',');
                        string tileID = components[2];
                        var num = Int32.Parse(tileID);
                        // Example: tile 101 is written as 0101, while IDs of 1000 and above are
                        // used as written.
                        if (num < 1000)
                        {
                            tileID = String.Format("{0:D4}", num);
                        }
                        tilesArgument.AppendFormat("s_{0}_{1}", laneNumber, tileID);
                        first = false;
                    }
                }
            }
            return tilesArgument.ToString();
        }

        /// <summary>
        /// Find the lanes we're actually dealing with for a given flowcell, properly
        /// accounting for the possibility of having BCL tiles in SampleSheet lanes that
        /// aren't actually NextSeq-style lanes.
        /// </summary>
        /// <param name="runFolder"></param>
        /// <returns></returns>
        private int[] GetLanesForRunFolder(string runFolder, string wholeGenomeFASTA)
        {
            // RunFoldersAndLanes keys have the form "<run folder>|<lane>". Only samples aligned to
            // this reference contribute, and only keys whose folder part equals runFolder as an
            // exact string. Example: keys "RunA|1" and "RunA|2" spread over two samples give lanes
            // 1 and 2, each listed once.
            HashSet<int> lanes = new HashSet<int>();
            foreach (SampleSheet.Sample sample in _sheet.Samples)
            {
                if (sample.WholeGenomeFastaPath != wholeGenomeFASTA) continue;
                foreach (var runFolderAndLane in sample.RunFoldersAndLanes.Keys)
                {
                    var keys = runFolderAndLane.Split('|');
                    var runFolderTarget = keys[0];
                    if (runFolderTarget != runFolder) continue;
                    var lane = Int32.Parse(keys[1]);
                    if (!lanes.Contains(lane)) lanes.Add(lane);
                }
            }
            return lanes.ToArray();
        }

        /// <summary>
        /// Get a descriptive string that indicates the format of the input for a run folder, one of:
        /// bcl, bcl.gz, bcl.bgzf or fastq.gz
        /// </summary>
        /// <param name="baseCallsFolder"></param>
        /// <param name="lanes"></param>
        /// <returns></returns>
        private string GetInputFormat(string baseCallsFolder, int[] lanes)
        {
            // With FASTQ input, the first name in BaseCalls that contains .fastq.gz decides the
            // result, and uncompressed .fastq names are only reported as stray. If no compressed
            // file is present the result is fastq. The returned words use hyphens, such as
            // fastq-gz or bcl-bgzf, because they are passed directly to --base-calls-format.
            if (_alignParameters.FastQInput)
            {
                foreach (var file in Directory.GetFiles(baseCallsFolder))
                {
                    var fileName = Path.GetFileName(file);
                    if (fileName.IndexOf(".fastq.gz") != -1)
                    {
                        return "fastq-gz";
                    }
                    else if (fileName.IndexOf(".fastq") != -1)
                    {
                        OnError(String.Format("Warning: Ignoring stray file {0}", fileName));
                    }
                }
                return "fastq";
            }
            // Lanes are checked in the order given, and the first recognized file decides the
            // format for the whole run folder. Lane 3 maps to the folder L003.
            foreach (var lane in lanes)
            {
                string laneFolder = Path.Combine(baseCallsFolder, string.Format("L{0:D3}", lane));
                // For bcl.bgzf format where tiles are placed directly in L00X folder
                foreach (var file in Directory.GetFiles(laneFolder))
                {
                    var fileName = Path.GetFileName(file);
                    if (fileName.IndexOf(".bcl.bgzf") != -1)
                    {
                        return "bcl-bgzf";
                    }
                }

                // For bcl, bcl.gz formats, tiles will be placed in L00X/C{Cycle1.1|2.1|...}/<tile>.bcl.XZ, where
                // XZ = {gz, <no extension>}
                var cycleFolder = Path.Combine(laneFolder, "C1.1");
                if (!Directory.Exists(cycleFolder)) continue;  // This instrument config has cycle numbering off by default, e.g. NextSeq (or --legacy-cycle was passed to configureBclToFastq.pl)
                foreach (var file in Directory.GetFiles(cycleFolder))
                {
                    var fileName = Path.GetFileName(file);
                    // The .bcl.gz test must come before the .bcl test, because every .bcl.gz name
                    // also contains .bcl.
                    var index = fileName.IndexOf(".bcl.gz");
                    if (index != -1)
                    {
                        return "bcl-gz";
                    }
                    index = fileName.IndexOf(".bcl");
                    if (index != -1)
                    {
                        return "bcl";
                    }
                }
            }
            // Assume it's just plain vanilla BCL files
            return "bcl";
        }

        /// <summary>
        /// Get isaac --use-bases-mask string for one RunInfo.xml file given parsed metadata
        /// </summary>
        /// <param name="runInfoPath"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        private string GetUseBases(string runInfoPath, RunInfo info)
        {
            // runFolder is the folder holding RunInfo.xml. It is compared as an exact string with
            // the folder part of each sample's RunFoldersAndLanes key.
            string runFolder = Path.GetDirectoryName(runInfoPath);
            StringBuilder useBasesMask = new StringBuilder();
            int indexedReadNo = 0, readNo = 0;
            int index1Length = -1, index2Length = -1;
            if (!_alignParameters.FastQInput)
            {
                foreach (var sample in _sheet.Samples)
                {
                    foreach (var runFolderAndLane in sample.RunFoldersAndLanes.Keys)
                    {
                        var keys = runFolderAndLane.Split('|');
                        var runFolderTarget = keys[0];
                        if (runFolderTarget != runFolder) continue;
                        // Each value holds index1|index2. The lengths from the last matching entry
                        // are kept, and a length that differs from an earlier entry is only
                        // reported, not rejected.
                        var index = sample.RunFoldersAndLanes[runFolderAndLane].Split('|');
                        if (index1Length != -1 && index1Length != index[0].Length)
                        {
                            OnError(String.Format("Inconsistent index lengths {0} and {1} seen for run folder {2}", index1Length, index[0].Length, runFolder));
                        }
                        index1Length = index[0].Length;
                        if (index2Length != -1 && index2Length != index[1].Length)
                        {
                            OnError(String.Format("Inconsistent index2 lengths {0} and {1} seen for run folder {2}", index2Length, index[1].Length, runFolder));
                        }
                        index2Length = index[1].Length;
                    }
                }
            }
            foreach (var read in info.Run.Reads)
            {
                readNo++;
                if (_alignParameters.AlignReadNumbers.Contains(readNo))
                {
                    if (useBasesMask.Length > 0) useBasesMask.Append(",");
                    if (read.IsIndexedRead())
                    {
                        // Selecting an index read for alignment is treated as a configuration
                        // error and stops the build of the command line.
                        throw new Exception(String.Format("Error: Attempting to align read {0} from {1}", readNo, runInfoPath));
                    }
                    // Cycles trimmed off the end of an aligned read are masked with N. If nothing
                    // is trimmed but the read is longer than the seed length, one trailing cycle
                    // is still masked. Example: 151 cycles with EndWithCycle 151 and seed length
                    // 32 gives numNRight 1.
                    int numNRight = read.NumCycles - read.EndWithCycle;
                    if (numNRight == 0 && read.NumCycles > _alignParameters.SeedLength) numNRight = 1;
                    int numNLeft = read.StartFromCycle - 1;
                    if (numNLeft > 0) useBasesMask.AppendFormat("N{0}", numNLeft);
                    // The Y count covers the cycles left after the leading and trailing N runs.
                    // Example: 151 cycles, StartFromCycle 3 and numNRight 1 give N2Y148N1.
                    int numY = read.NumCycles - numNLeft - numNRight;
                    if (numY > 0) useBasesMask.AppendFormat("Y{0}", numY);
                    if (numNRight > 0) useBasesMask.AppendFormat("N{0}", numNRight);
                }
                else if (!_alignParameters.FastQInput)
                {
                    if (useBasesMask.Length > 0) useBasesMask.Append(",");

                    // Isaac only allows indexed read length to be conrolled from the sample sheet (and only if the
                    // sample sheet specifies a non-zero index length), i.e.  Isaac may turn these back into Y for
                    // purposes of actual processing.
                    int indexedReadLength = 0;

                    if (read.IsIndexedRead())
                    {
                        // Only the first two index reads get a length. A third index read, or an
                        // unselected read that is not an index read, keeps length 0 and is masked
                        // completely.
                        indexedReadNo++;
                        if (indexedReadNo == 1)
                        {
                            indexedReadLength = (index1Length == -1) ? read.NumCycles : index1Length;
                        }
                        else if (indexedReadNo == 2)
                        {
                            indexedReadLength = (index2Length == -1) ? read.NumCycles : index2Length;
                        }
                    }
                    // Example: a 10-cycle first index read with a sample-sheet index length of 8
                    // gives I8N2. An empty index in the sheet gives length 0 and N10. No matching
                    // sample leaves the length at -1 and gives I10, and an index longer than the
                    // read is capped at I10.
                    if (indexedReadLength == 0)
                    {
                        useBasesMask.AppendFormat("N{0}", read.NumCycles);
                    }
                    else if (indexedReadLength < read.NumCycles)
                    {
                        useBasesMask.AppendFormat("I{0}N{1}", indexedReadLength, read.NumCycles - indexedReadLength);
                    }
                    else
                    {
                        useBasesMask.AppendFormat("I{0}", read.NumCycles);
                    }
                }
            }
            return useBasesMask.ToString();
        }

        /// <summary>
        /// Commence the isaac alignment
        /// </summary>
        public void Align()
        {
            // ISAAC_HOME is set in this process's environment before any aligner run starts.
            SetIsaacHome();
            HashSet<string> referenceGenomes = new HashSet<string>();
            for (int i = 1; i < _alignParameters.SampleWholeGenomeReferencePaths.Length; i++) referenceGenomes.Add(_alignParameters.SampleWholeGenomeReferencePaths[i]);
            List<string> referenceGenomeList = referenceGenomes.ToList();
            // Each distinct reference gets its own isaac-align run. Its position in this list is
            // passed as genomeIndex, which names the temporary sample sheets and, for FASTQ input,
            // is compared with each sample's GenomeNumber minus one.
            for (int i = 0; i < referenceGenomeList.Count; i++)
            {
                AlignToReferenceGenome(referenceGenomeList[i], i);
            }
            
            // Realignment after alignment is queued only for the GATK, Manta and combined
            // settings. For those, every sample in the sheet gets a job keyed by its position as a
            // string. Its BAM path uses the same <friendly name>_S<index>.bam pattern that
            // AlignToReferenceGenome moves the aligned BAM to.
            if (_alignParameters.Realignment == IndelRealignment.Gatk ||
                _alignParameters.Realignment == IndelRealignment.Manta ||
                _alignParameters.Realignment == IndelRealignment.GatkAndManta)
            {
                Dictionary<string, PostAlignmentSet> realignmentQueueParams = new Dictionary<string, PostAlignmentSet>();
                for (int i = 0; i < _sheet.Samples.Count; i++)
                {
                    SampleSheet.Sample sample = _sheet.Samples[i];
                    var postAlignmentSet = new PostAlignmentSet
                    {
                        FinalBamPath = Path.Combine(_alignParameters.OutputFolder, String.Format("{0}_S{1}.bam", FileCommon.GetStrictFilenameFriendlyName(sample.Name), sample.Index)),
                        ReferencePath = sample.WholeGenomeFastaPath
                    };
                    realignmentQueueParams[i.ToString()] = postAlignmentSet;
                    // A job is built for each sample first, and then the whole dictionary goes to
                    // Realign in one call.
                    _indelRealigner.BuildIndelRealignmentJobs(postAlignmentSet);
                }
                _indelRealigner.Realign(realignmentQueueParams);
            }
        }

        /// <summary>
        /// Examine each flow cell's indices to see if any two of them differ by 2 or fewer bases.
        /// Indicate that no mismatch may be allowed if that's the case, and one mismatch otherwise.
        /// </summary>
        /// <param name="runFolder"></param>
        /// <returns></returns>
        private int GetAllowedMismatchCount(string runFolder)
        {
            // Collects each distinct run-folder-and-lane key for this folder. Then, within each
            // key, every pair of distinct index values is compared position by position.
            // Exceptions raised here are caught by the caller, which then keeps a tolerance of 1.
            HashSet<string> runFolderAndLanes = new HashSet<string>();
            foreach (var sample in _sheet.Samples)
            {
                foreach (var runFolderAndLane in sample.RunFoldersAndLanes.Keys)
                {
                    var keys = runFolderAndLane.Split('|');
                    var runFolderTarget = keys[0];
                    if (runFolderTarget != runFolder) continue;
                    runFolderAndLanes.Add(runFolderAndLane);
                }
            }
            foreach (string runFolderAndLane in runFolderAndLanes)
            {
                List<string> indices = new List<string>();
                foreach (var sample in _sheet.Samples)
                {
                    if (!sample.RunFoldersAndLanes.ContainsKey(runFolderAndLane)) continue;
                    string index = sample.RunFoldersAndLanes[runFolderAndLane];
                    if (!indices.Contains(index)) indices.Add(index);
                }
                for (int i = 0; i < indices.Count; i++)
                {
                    for (int j = i + 1; j < indices.Count; j++)
                    {
                        // The compared strings are the full values, so both indexes and the
                        // separator are included. Positions are counted over the first string's
                        // length. Example: ACGTACGT and ACGTACCA differ at two positions, so the
                        // result is 0. The result is 1 only if every pair in every lane differs at
                        // three or more positions.
                        int mismatches = 0;
                        for (int pos = 0; pos < indices[i].Length; pos++)
                        {
                            if (indices[i][pos] != indices[j][pos]) mismatches++;
                        }
                        if (mismatches <= 2) return 0;
                    }
                }
            }
            return 1;
        }

        /// <summary>
        /// Returns one ID per run folder, in the same order, read from that folder's RunInfo.xml. A
        /// load failure is reported as a warning and leaves the value "Dummy", and an empty flow
        /// cell value also leaves "Dummy".
        /// </summary>
        private string[] GetFlowCellIDs(string[] runFolders)
        {
            string[] flowCells = new string[runFolders.Length];
            for (int i = 0; i < runFolders.Length; i++)
            {
                flowCells[i] = "Dummy";
                try
                {
                    string runFolder = Path.Combine(runFolders[i], "RunInfo.xml");
                    RunInfo info = RunInfo.Load(runFolder);
                    string flowcell = info.Run.Flowcell;
                    if (!String.IsNullOrEmpty(flowcell))
                    {
                        flowCells[i] = flowcell;
                    }
                }
                catch
                {
                    OnError(string.Format("Warning: Unable to get flow cell ID from RunInfo.xml file for run folder {0}", runFolders[i]));
                }
            }
            return flowCells;
        }

        /// <summary>
        /// Removes lane&lt;N&gt;_read&lt;M&gt;.fastq and lane&lt;N&gt;_read&lt;M&gt;.fastq.gz files
        /// from BaseCalls, so GenerateIsaacFASTQFiles can create new links under the same names.
        /// Each file is tested against both patterns. A failed delete is reported and the loop
        /// moves on to the next file.
        /// </summary>
        private void PurgeOldSoftLinks(string runFolder)
        {
            Regex oldBclSoftLinkRegex = new Regex("^lane(\\d+)_read(\\d).fastq$");
            Regex oldBclGzSoftLinkRegex = new Regex("^lane(\\d+)_read(\\d).fastq.gz$");
            string baseCallsFolder = Path.Combine(runFolder, "Data", "Intensities", "BaseCalls");
            if (!Directory.Exists(baseCallsFolder)) return;  // We may also still have failed...
            foreach (var file in Directory.GetFiles(baseCallsFolder))
            {
                var fileName = Path.GetFileName(file);
                var oldBclMatch = oldBclSoftLinkRegex.Match(fileName);
                if (oldBclMatch.Success)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        OnError(String.Format("Error deleting old dummy FASTQ file: {0}", file));
                    }
                }
                oldBclMatch = oldBclGzSoftLinkRegex.Match(fileName);
                if (oldBclMatch.Success)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        OnError(String.Format("Error deleting old dummy FASTQ file: {0}", file));
                    }
                }
            }
        }

        /// <summary>
        /// If the FASTQInput option is passed, we expect to find e.g. FASTQ.GZ files in the $(ForwardFastqPath) folder
        /// with names like: <samplefriendlyname>_SN_LN_RN_NNN.fastq.gz, where SN is the sample number (counting from 1),
        /// LN is the lane number (no actual lanes are involved, it's just a number we can use to return more useful
        /// messages to the user), RN is the read number (always 1) and NNN is a number that's incremented for every output
        /// file, i.e. uniquifying it even when the same sample is split over multiple FASTQ files. 
        ///
        /// Since Isaac wants lanes ordered but read number leading, we'll wind up turning these into softlinks like
        /// lane1_read1.fastq, lane1_read1.fastq.gz, etc.
        /// </summary>
        /// <returns></returns>
        private List<int> GenerateIsaacFASTQFiles(string[] flowCells, string isaacSheetPath, string referenceFolder, int genomeIndex)
        {
            // Each matching R1 file becomes its own numbered pseudo-lane, counted from 1. Each
            // gets a row in the generated sheet and a lane<N>_read1.fastq.gz link. An R2 file with
            // the same name also gets a lane<N>_read2.fastq.gz link.
            List<int> directLanes = new List<int>();
            PurgeOldSoftLinks(_alignParameters.RunFolder);
            int laneIndex = 1;
            // Group 2 is the sample number and group 4 the trailing file counter. Example:
            // Tumor_S2_L001_R1_003.fastq.gz selects sample index 1 and flow cell index 2, falling
            // back to the first flow cell when there are fewer IDs. The match runs against the
            // full path returned by Directory.GetFiles, so group 1 also takes in the folder part.
            Regex fastqRegex = new Regex("^(.+)_S(\\d+)_L(\\d+)_R1_(\\d+).fastq.gz$");
            var runFolder = _alignParameters.RunFolder;
            var baseCallsFolder = Path.Combine(runFolder, "Data", "Intensities", "BaseCalls");
            if (!Directory.Exists(baseCallsFolder))
            {
                return null; // We're going to fail soon anyway.
            }
            using (StreamWriter writer = new StreamWriter(isaacSheetPath))
            {
                // Each row gives the flow cell, the pseudo-lane, the SampleID, the reference
                // folder, an empty index, the sample name as description and N for control.
                writer.WriteLine("FCID,Lane,SampleID,SampleRef,Index,Description,Control,Recipe,Operator,SampleProject");
                foreach (var file in Directory.GetFiles(baseCallsFolder))
                {
                    var match = fastqRegex.Match(file);
                    if (!match.Success) continue;
                    int sampleNumber = int.Parse(match.Groups[2].Value);
                    int flowCellNumber = int.Parse(match.Groups[4].Value) - 1;
                    var sampleIndex = sampleNumber - 1;
                    // Sample numbers outside the sheet are skipped, and so are samples of another
                    // reference. GenomeNumber counts from 1 while genomeIndex counts from 0.
                    if (sampleIndex < 0 || sampleIndex >= _sheet.Samples.Count) continue;
                    var sample = _sheet.Samples[sampleIndex];
                    if (sample.GenomeNumber != genomeIndex + 1) continue;
                    var flowCell = flowCellNumber < flowCells.Length ? flowCells[flowCellNumber] : flowCells[0];
                    writer.WriteLine("{4},{0},{1},{2},,{3},N,,,", laneIndex, sample.SampleID, referenceFolder, sample.Name, flowCell);
                    var softLinkTarget = Path.Combine(baseCallsFolder, String.Format("lane{0}_read{1}.fastq.gz", laneIndex, 1));
                    // file is already a full path, so Path.Combine returns it unchanged and the
                    // link points directly at the source file.
                    Utilities.CreateSymbolicLink(softLinkTarget, Path.Combine(baseCallsFolder, file));
                    TemporarySoftLinks.Add(softLinkTarget);
                    // The mate is found by replacing _R1_ with _R2_ in the path. When no such file
                    // exists, the pseudo-lane is single-ended.
                    string secondMate = Path.Combine(baseCallsFolder, file.Replace("_R1_", "_R2_"));
                    if (File.Exists(secondMate))
                    {
                        softLinkTarget = Path.Combine(baseCallsFolder, String.Format("lane{0}_read{1}.fastq.gz", laneIndex, 2));
                        Utilities.CreateSymbolicLink(softLinkTarget, secondMate);
                        TemporarySoftLinks.Add(softLinkTarget);
                    }
                    directLanes.Add(laneIndex);
                    laneIndex++;
                }
            }
            // When the shared link list is still empty, no file matched the naming pattern for a
            // sample of this reference, and alignment stops with an explanatory message.
            if (TemporarySoftLinks.Count == 0)
            {
                throw new Exception("Error: FASTQInput was specified, but no FASTQ files (with names we understand) were found.  Please verify that FASTQ files are present and rename them correctly.");
            }
            return directLanes;
        }
        private string GetIsaacReferenceXML(string wholeGenomeFASTA)
        {
            // The index is expected at <reference>/<IsaacIndex or
            // IsaacIndex2>/sorted-reference.xml, where <reference> is the parent of the folder
            // holding the FASTA. Example: Genome/WholeGenomeFasta/genome.fa leads to
            // Genome/IsaacIndex/sorted-reference.xml. If the file is missing, it is built from the
            // FASTA folder.
            var indexName = _alignParameters.UseKUniqueness ? "IsaacIndex2" : "IsaacIndex";
            var wholeGenomeFolder = Path.GetDirectoryName(wholeGenomeFASTA);
            var referenceFolder = Path.GetDirectoryName(wholeGenomeFolder);
            var referenceXMLPath = Path.Combine(referenceFolder, indexName, "sorted-reference.xml");
            if (!File.Exists(referenceXMLPath))
            {
                referenceXMLPath = Path.Combine(referenceFolder, indexName, "sorted-reference.xml");
                TryGeneratingIsaacReference(wholeGenomeFolder, referenceXMLPath);
            }
            // Problems found while repairing paths are written to the console and do not stop
            // alignment, and the XML path is returned in either case.
            try
            {
                SanityCheckIsaacReferencePaths(referenceXMLPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in SanityCheckIsaacReferencePaths: {0}", ex.ToString());
            }
            return referenceXMLPath;
        }

        /// <summary>
        /// Fix broken isaac index files by remapping their absolute paths around if necessary
        /// </summary>
        /// <param name="referenceXMLPath"></param>
        private void SanityCheckIsaacReferencePaths(string referenceXMLPath)
        {
            // Reads the XML line by line and rewrites only the <File> lines whose path no longer
            // exists. For each such line it looks for a file of the same name first in the
            // WholeGenomeFasta folder beside the index folder and then in the index folder itself.
            if (!File.Exists(referenceXMLPath)) return;
            var referenceFolder = Path.GetDirectoryName(referenceXMLPath);
            var projectFolder = Path.GetDirectoryName(referenceFolder);
            var wholeGenomeFolder = Path.Combine(projectFolder, "WholeGenomeFasta");
            bool referenceFixed = false;
            bool problemsRemain = false;
            bool sawSoftLinks = false;
            Regex regex = new Regex("<File>(.+)</File>");
            List<string> fileContents = new List<string>();
            using (StreamReader reader = new StreamReader(referenceXMLPath))
            {
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null) break;
                    var match = regex.Match(line);
                    if (!match.Success)
                    {
                        fileContents.Add(line);
                        continue;
                    }
                    string oldFilePath = match.Groups[1].Value;
                    var fileName = Path.GetFileName(oldFilePath);
                    // For .fa entries, a path that resolves to a target other than the expected
                    // WholeGenomeFasta file triggers one warning per call. The entry is still kept
                    // unchanged if its file exists.
                    if (Path.GetExtension(fileName) == ".fa")
                    {
                        var expectedFilePath = Path.Combine(wholeGenomeFolder, fileName);
                        expectedFilePath = Utilities.ReadLink(expectedFilePath);  // en masse filter workflow uses symlinks
                        if (Utilities.ReadLink(oldFilePath) != expectedFilePath)
                        {
                            if (!sawSoftLinks)
                            {
                                OnError(
                                    String.Format(
                                        "* Warning: Isaac index file at {0} points at {1} and not at the expected path {2}",
                                        referenceXMLPath, oldFilePath, expectedFilePath));
                                sawSoftLinks = true;
                            }
                        }
                    }
                    if (File.Exists(oldFilePath))
                    {
                        fileContents.Add(line);
                        continue;
                    }
                    var newFilePath = Path.Combine(wholeGenomeFolder, fileName);
                    if (File.Exists(newFilePath))
                    {
                        // A repaired line is replaced by the bare <File> element, so any
                        // indentation or other text on the original line is lost.
                        fileContents.Add(String.Format("<File>{0}</File>", newFilePath));
                        referenceFixed = true;
                        continue;
                    }
                    // Try also the index folder. RnD pipeline sometimes places gigantic .bin files there
                    newFilePath = Path.Combine(referenceFolder, fileName);
                    if (File.Exists(newFilePath))
                    {
                        fileContents.Add(String.Format("<File>{0}</File>", newFilePath));
                        referenceFixed = true;
                        continue;
                    }
                    fileContents.Add(line);
                    problemsRemain = true;
                }
            }
            // The file is rewritten only when at least one path was repaired and none remain
            // unresolved. If any path is still unresolved, nothing is written.
            if (problemsRemain)
            {
                OnError(
                    String.Format(
                        "Warning: Found non-existent file paths in Isaac index at {0}; alignment may not succeed",
                        referenceXMLPath));
                return;
            }
            if (!referenceFixed) return;
            OnLog(
                String.Format(
                    "Found non-existent file paths in Isaac index at {0}; attempting to update them", referenceXMLPath));
            // The current XML is first copied to <xml>.old, replacing any earlier backup, and the
            // rewritten file uses \n line endings on every platform.
            var archivePath = referenceXMLPath + ".old";
            if (File.Exists(archivePath)) File.Delete(archivePath);
            File.Copy(referenceXMLPath, archivePath);  // Will be overwritten by code below
            using (StreamWriter writer = new StreamWriter(referenceXMLPath))
            {
                writer.NewLine = "\n";
                foreach (string line in fileContents) writer.WriteLine(line);
            }
        }

        /// <summary>
        /// Don't use CMA tiled input with Isaac for tile names like 11101, they'll choke;
        /// we don't have a test case for max tile IDs upward of 9999, so just detect
        /// tile ids of 5 or more to be safe.
        /// </summary>
        /// <returns></returns>
        private bool CheckForNaughtyTileIDs()
        {
            foreach (string tileKey in _alignParameters.TileKeys)
            {
                // Each tile key splits on whitespace into run folder index, lane and tile ID, and
                // only the third field is tested.
                string[] components = tileKey.Split();
                string tileID = components[2];
                // Any tile ID shorter than 4 digits, or of 5 or more digits, switches every run folder to
                // --base-calls-directory input instead of RunInfo input.
                if (tileID.Length < 4 || tileID.Length >= 5) return true;
            }
            return false;
        }

        /// <summary>
        /// Align the given genome
        /// </summary>
        /// <param name="wholeGenomeFASTA">The whole genome FASTA to align to</param>
        /// <param name="genomeIndex">index of wholeGenomeFASTA on SampleSheet.SampleWholeGenomeFastaPaths</param>
        public void AlignToReferenceGenome(string wholeGenomeFASTA, int genomeIndex)
        {
            // All arguments go into one task, so one isaac-align process handles every run folder
            // of this reference.
            List<UnitOfWork> tasks = new List<UnitOfWork>();
            UnitOfWork task = new UnitOfWork();
            StringBuilder args = new StringBuilder();

            task.ExecutablePath = IsaacAlignPath;
            task.LoggingFolder = _logFolder;
            task.LoggingStub = "Isaac";

            var wholeGenomeFolder = Path.GetDirectoryName(wholeGenomeFASTA);

            // Run folders are collected only from samples of this reference, and each folder is
            // listed once.
            HashSet<string> runFolders = new HashSet<string>();
            HashSet<string> flowCellsAndLanes = new HashSet<string>();
            foreach (SampleSheet.Sample sample in _sheet.Samples)
            {
                if (sample.WholeGenomeFastaPath == wholeGenomeFASTA)
                {
                    foreach (string runFolder in sample.RunFolders)
                    {
                        runFolders.Add(runFolder);
                    }
                    foreach (string flowCellAndLane in sample.RunFoldersAndLanes.Keys)
                    {
                        flowCellsAndLanes.Add(flowCellAndLane);
                    }
                }
            }
            string[] runFolderArray = runFolders.ToArray();
            // Generate custom sample sheets. We need one per run folder.
            List<string> customSampleSheets = new List<string>();
            for (int x = 0; x < runFolderArray.Length; x++)
            {
                // Sheet names combine the run folder position with the genome index. Example:
                // tmp.0.1.dat is the first run folder of the second reference, so sheets for
                // different references do not collide in the output folder.
                string customSheetName = Path.Combine(_alignParameters.OutputFolder, string.Format("tmp.{0}.{1}.dat", x, genomeIndex));
                customSampleSheets.Add(customSheetName);
            }
            List<int> directLanes = null;
            // Flow cell IDs are looked up before the FASTQ branch because the generated FASTQ
            // sheet takes its FCID values from them.
            string[] flowCells = GetFlowCellIDs(runFolderArray);
            if (_alignParameters.FastQInput)
            {
                // With FASTQ input, one generated sheet and the single configured run folder
                // replace the per-run-folder set, and only the first sheet name is used.
                directLanes = GenerateIsaacFASTQFiles(flowCells, customSampleSheets[0], wholeGenomeFolder, genomeIndex);
                runFolderArray = new string[] { _alignParameters.RunFolder };
            }
            else
            {
                for (int x = 0; x < runFolderArray.Length; x++)
                {
                    string customSheetName = customSampleSheets[x];
                    // Otherwise each run folder gets a legacy-format sheet for that folder and its
                    // flow cell ID, at the matching position in customSampleSheets.
                    SampleSheet.SaveLegacySampleSheet(_sheet, runFolderArray[x], flowCells[x],
                        wholeGenomeFolder, customSheetName, _alignParameters.FastQInput, wholeGenomeFASTA);
                }
            }
            // Create and set common options
            args.Append("--stop-at Bam");
            args.Append(" --bam-gzip-level 6");
            args.Append(" --lane-number-max 2048");
            if (!String.IsNullOrEmpty(_alignParameters.BamHeaderTag))
            {
                args.AppendFormat(" --bam-header-tag \"{0}\" ", _alignParameters.BamHeaderTag);
            }
            var referenceXMLPath = GetIsaacReferenceXML(wholeGenomeFASTA);
            args.AppendFormat(" --reference-genome \"{0}\"", referenceXMLPath);
            args.AppendFormat(" --cleanup-intermediary 1");
            // The limit is the configured gigabytes per process, truncated to an integer, minus a
            // configured margin. Example: 32 GB with a margin of 2 gives --memory-limit 30.
            int isaacMemoryLimit = (int)(Config.MaximumGigabytesPerProcess);
            isaacMemoryLimit -= Config.IsaacMemoryLimitFudgeFactor; // Roughly compensate for Isaac memory overruns
            args.AppendFormat(" --memory-limit {0}", isaacMemoryLimit);

            string isaacOutputFolder = Path.Combine(_alignParameters.OutputFolder, "IsaacAlignment");
            string isaacTempFolder = Path.Combine(_alignParameters.OutputFolder, "IsaacTemp");
            // Old output and temp folders are removed first, so the BAM lookup after the run
            // cannot pick up files from an earlier run.
            RemoveDirectoryTree(isaacTempFolder);
            RemoveDirectoryTree(isaacOutputFolder);
            args.AppendFormat(" --output-directory \"{0}\"", isaacOutputFolder);
            args.AppendFormat(" --temp-directory \"{0}\"", isaacTempFolder);
            args.AppendFormat(" --base-quality-cutoff {0}", _alignParameters.QualityTrimLevel);

            // Don't output tons of images to the intensities folder
            args.AppendFormat(" --stats-image-format none");
            args.AppendFormat(" --variable-read-length yes");
            if (!_flagDuplicates) args.AppendFormat(" --mark-duplicates 0");
            if (Config.ConvertMissingBCLsToNoCalls)
            {
                args.AppendFormat(" --ignore-missing-bcls 1");
                args.AppendFormat(" --ignore-missing-filters 1");
            }
            if (_alignParameters.UseKUniqueness)
            {
                args.AppendFormat(" --split-gap-length 10000");
            }
            else
            {
                args.AppendFormat(" --per-tile-tls 1");
            }
            // Isaac's own gap realignment is turned off for None, Gatk and GatkAndManta. For any
            // other setting the aligner's default applies.
            if (_alignParameters.Realignment == IndelRealignment.None ||
                _alignParameters.Realignment == IndelRealignment.Gatk ||
                _alignParameters.Realignment == IndelRealignment.GatkAndManta)
            {
                args.AppendFormat(" --realign-gaps no");
            }
            args.AppendFormat(" --seed-length {0}", _alignParameters.SeedLength);

            // Add arguments for each flow cell to the command
            for (int x = 0; x < runFolderArray.Length; x++)
            {
                string runFolder = runFolderArray[x];
                string runInfoPath = Path.Combine(runFolder, "RunInfo.xml");
                string baseCallsFolder = Path.Combine(runFolder, "Data");
                baseCallsFolder = Path.Combine(baseCallsFolder, "Intensities");
                baseCallsFolder = Path.Combine(baseCallsFolder, "BaseCalls");

                // FASTQ input and unusual tile IDs use the BaseCalls directory as input. Otherwise
                // the run is described by its RunInfo.xml through -b.
                if (_alignParameters.FastQInput || CheckForNaughtyTileIDs())
                {
                    args.AppendFormat(" --base-calls-directory \"{0}\"", baseCallsFolder);
                }
                else
                {
                    args.AppendFormat(" -b \"{0}\"", runInfoPath);
                }
                // Compute allowable barcode mismatches here (0 if any indices differ by 2 or fewer bases, 1 otherwise)
                int allowableMismatchCount = 1;
                try
                {
                    allowableMismatchCount = GetAllowedMismatchCount(runFolder);
                }
                catch (Exception ex)
                {
                    OnError(string.Format("Error with indexing on sample sheet; error computing mismatch tolerance: {0}", ex.ToString()));
                }
                args.AppendFormat(" --barcode-mismatches {0}", allowableMismatchCount);

                // For Mark2Seq unindexed reads, RunInfo.xml isn't provided
                if (!File.Exists(runInfoPath) && _alignParameters.FastQInput &&
                     runFolders.Any())
                {
                    runInfoPath = Path.Combine(runFolders.First(), "RunInfo.xml");
                }

                // A bases mask is added only when RunInfo.xml exists and parsed run information
                // exists for this position. Otherwise the aligner chooses the cycles itself.
                if (File.Exists(runInfoPath) && _alignParameters.RTARunInfo.Count > x)
                {
                    string useBases = GetUseBases(runInfoPath, _alignParameters.RTARunInfo[x]);
                    args.AppendFormat(" --use-bases-mask {0}", useBases);
                }

                    int[] lanes = null;
                    
                    // For FASTQ input the lanes are the pseudo-lanes numbered by
                    // GenerateIsaacFASTQFiles.
                    if (_alignParameters.FastQInput)
                    {
                        lanes = directLanes.ToArray();
                    }
                    else
                    {
                        lanes = GetLanesForRunFolder(runFolder, wholeGenomeFASTA);
                        // In the past, there was a new-ish feature to allow any arbitrary data layout to be used
                        // as original input with primary analysis/BCL conversion, and we accepted SampleSheets
                        // specifying any lane.  Many customers started using this feature to rewire the tiles
                        // in e.g. a MiSeq run folder so that they'd go through as many as 32 lanes (ugh).
                        // We'll instead take the set of all lanes actually specified on the sample sheet, and
                        // see which of these are indicated in the CMA header.  That'll give us just the lanes
                        // we're supposed to operate on.
                        HashSet<int> readableLanes = new HashSet<int>();
                        // Tile keys whose first field equals this run folder's position mark their
                        // lane as readable, and sheet lanes without such a tile are dropped.
                        // Example: sheet lanes 1 to 4 with tile keys only for lanes 1 and 2 leave
                        // lanes 1 and 2.
                        foreach (string tileKey in _alignParameters.TileKeys)
                        {
                            var parts = tileKey.Split();
                            if (int.Parse(parts[0]) == x)
                            {
                                readableLanes.Add(int.Parse(parts[1]));
                            }
                        }
                        var actualLanes = new List<int>();
                        foreach (var lane in lanes)
                        {
                            if (readableLanes.Contains(lane))
                            {
                                actualLanes.Add(lane);
                            }
                        }
                        lanes = actualLanes.ToArray();
                    }
                    // The tiles argument and the format both come from the filtered lane list. An
                    // empty list therefore gives a bare --tiles and the plain bcl fallback.
                    args.AppendFormat(" {0}", GetTilesArgument(x, runFolder, wholeGenomeFASTA, lanes));
                    args.AppendFormat(" --base-calls-format {0}", GetInputFormat(baseCallsFolder, lanes));
                
                // Adapters are written for every run folder. Each adapter contributes the sequence
                // followed by *, then * followed by its reverse complement, and the adapters are
                // separated by commas.
                if (_alignParameters.AdapterSequences.Count > 0)
                {
                    args.AppendFormat(" --default-adapters ");
                    for (int adapter = 0; adapter < _alignParameters.AdapterSequences.Count; adapter++)
                    {
                        if (adapter > 0) args.Append(",");
                        args.AppendFormat("{0}*,*{1}", _alignParameters.AdapterSequences[adapter],
                            Utilities.GetReverseComplement(_alignParameters.AdapterSequences[adapter]));
                    }
                }

                args.AppendFormat(" -s \"{0}\" ", customSampleSheets[x]);
            }
            // Extra user options are merged into the assembled command line before the single task
            // runs.
            task.CommandLine = Utilities.MergeCommandLineOptions(args.ToString(), _alignParameters.AdditionalIsaacOptions);
            Benchmark benchmark = new Benchmark();
            tasks.Add(task);
            Utilities.DoWorkParallelThreads(Config, Log, Error, tasks);
            OnLog(">>>isaac-align call complete!");
            OnLog(">>>Total alignment time: " + benchmark.GetElapsedTime());
            // For each sample of this reference, sorted.bam is looked for under default/<SampleID>
            // and then under Projects/default/<SampleID>. It is moved with its index to <friendly
            // name>_S<index>.bam in the output folder, replacing any existing files.
            foreach (SampleSheet.Sample sample in _sheet.Samples)
            {
                if (sample.WholeGenomeFastaPath != wholeGenomeFASTA) continue;
                string isaacProjectOutputFolder = Path.Combine(isaacOutputFolder, "default", sample.SampleID);
                string isaacBamPath = Path.Combine(isaacProjectOutputFolder, "sorted.bam");
                string finalBamName = String.Format("{0}_S{1}.bam", FileCommon.GetStrictFilenameFriendlyName(sample.Name), sample.Index);
                string finalBamPath = Path.Combine(_alignParameters.OutputFolder, finalBamName);
                if (!File.Exists(isaacBamPath))
                {
                    // try projects folder instead
                    isaacProjectOutputFolder = Path.Combine(isaacOutputFolder, "Projects", "default", sample.SampleID);
                    string betterIsaacBamPath = Path.Combine(isaacProjectOutputFolder, "sorted.bam");
                    if (File.Exists(betterIsaacBamPath)) isaacBamPath = betterIsaacBamPath;
                }

                OnLog(string.Format("Move '{0}' to '{1}'", isaacBamPath, finalBamPath));
                // A missing BAM for any sample throws. Later samples are then left unmoved, and
                // temp files and soft links stay in place.
                if (!File.Exists(isaacBamPath))
                    throw new Exception(string.Format("Output .bam file not found at '{0}'", isaacBamPath));
                if (File.Exists(finalBamPath))
                    File.Delete(finalBamPath);
                File.Move(isaacBamPath, finalBamPath);
                if (File.Exists(finalBamPath + ".bai"))
                    File.Delete(finalBamPath + ".bai");
                // The .bai index is moved together with the BAM. The .md5 file is optional and,
                // when present, is renamed with the .md5sum extension.
                File.Move(isaacBamPath + ".bai", finalBamPath + ".bai");
                if (File.Exists(isaacBamPath + ".md5"))
                {
                    if (File.Exists(finalBamPath + ".md5sum"))
                        File.Delete(finalBamPath + ".md5sum");
                    File.Move(isaacBamPath + ".md5", finalBamPath + ".md5sum");
                }
            }
            // The temp folder, the generated sheets and the aligner output folder are removed
            // unless temporary files are retained. The moved BAMs are already outside these
            // folders.
            if (!Config.RetainTempFiles)
            {
                RemoveDirectoryTree(isaacTempFolder);
                foreach (var customSheetName in customSampleSheets)
                {
                    Utilities.SafeDelete(customSheetName);
                }
                RemoveDirectoryTree(isaacOutputFolder);
            }
            // Soft links are deleted even when temporary files are retained.
            Utilities.SafeDelete(TemporarySoftLinks);
        }


        /// <summary>
        /// Deletes as much as it can: first the files directly inside, then each subdirectory
        /// recursively, then the folder itself. Each failure is reported and the remaining deletes
        /// go on, and a missing folder is left alone.
        /// </summary>
        private void RemoveDirectoryTree(string folder)
        {
            if (!Directory.Exists(folder)) return;
            DirectoryInfo root = new DirectoryInfo(folder);
            foreach (var file in root.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                    OnError(string.Format("Error deleting file '{0}'", file.FullName));
                }
            }
            foreach (var dir in root.GetDirectories())
            {
                try
                {
                    dir.Delete(true);
                }
                catch
                {
                    OnError(string.Format("Error deleting directory '{0}'", dir.FullName));
                }
            }
            try
            {
                Directory.Delete(folder);
            }
            catch
            {
                OnError(string.Format("Error deleting directory '{0}'", folder));
            }
        }

        /// <summary>
        /// ISAAC_HOME is taken as the folder two levels above the real aligner binary. If reading
        /// the link fails, a warning is logged and the variable is not set.
        /// </summary>
        private void SetIsaacHome()
        {
            string realPath;
            try
            {
                realPath = Utilities.ReadLink(IsaacAlignPath);
            }
            catch (Exception ex)
            {
                Log(String.Format("Warning: Failed to set ISAAC_HOME environment variable: Could not read isaac-align symlink.  Details: {0}", ex.ToString()));
                return;
            }
            // Traverse up to check for the ISAAC_HOME
            if (realPath.Length == 0)
            {
                Log("Warning: failed to set ISAAC_HOME environment variable. Could not read isaac-align symlink");
                return;
            }
            // A target not starting with '/' is resolved against the aligner's own folder.
            // Example: a relative target ../isaac/bin/isaac-align from a binary in /usr/bin gives
            // /usr/isaac. An absolute target /opt/isaac/bin/isaac-align gives /opt/isaac.
            if (realPath[0] != '/')
            {
                var pointee = Path.Combine(Path.GetDirectoryName(IsaacAlignPath), Path.GetDirectoryName(realPath), "..");
                realPath = Path.GetFullPath(pointee);
            }
            else
            {
                realPath = Path.GetDirectoryName(Path.GetDirectoryName(realPath));
            }

            Environment.SetEnvironmentVariable("ISAAC_HOME", realPath);
            Log("Set ISAAC_HOME environment variable to: " + realPath);
        }
    }
}
