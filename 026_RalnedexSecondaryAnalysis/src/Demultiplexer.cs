/*
 * Assigns sequencing clusters to samples by comparing the base calls at index cycles with each
 * sample's expected index, allowing a bounded number of mismatches. Base calls are loaded one
 * cycle at a time, either from per-cycle folders or from a lane folder of four-digit-numbered BCL
 * files. When ConvertMissingFilesToNoCalls is set, a cycle that fails to load becomes an all
 * no-call array. Each demultiplex call also tallies the most frequent first-index sequences,
 * second-index sequences and index pairs into dictionaries that persist until
 * ResetCommonSequences; AppendMostPopularSequences writes them out. A separate detection path,
 * DetectIndexSequences followed by FinalizeDetectedIndexList, counts joined index strings in the
 * first dictionary and reduces them to a list of distinct, abundant indexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// An instance keeps its popularity tallies between calls, so counts from several Demultiplex,
    /// DemultiplexBigBcl or DetectIndexSequences calls add up until ResetCommonSequences replaces
    /// the dictionaries.
    /// </summary>
    public class Demultiplexer
    {
        /// <summary>
        /// Cap on distinct keys in each tally dictionary: once a dictionary holds this many
        /// entries, unseen sequences are no longer added, but entries already present keep
        /// counting.
        /// </summary>
        private const int MaxListSize = 100000;
        /// <summary>
        /// Code stored for an 'N' in an expected index; positions holding it are skipped during
        /// matching, so they never add a mismatch. It lies outside the 0 to 3 range that a base
        /// call takes after masking with 3.
        /// </summary>
        private const byte MatchAnything = 64;

        /// <summary>
        /// One row per expected index and one byte per index cycle, coded A=0, C=1, G=2, T=3 or
        /// MatchAnything; for dual indexes a row spans the first index then the second, in the same
        /// order as the slots of the base call arrays.
        /// </summary>
        private readonly byte[][] _indexSequences;
        /// <summary>
        /// Mismatches allowed per index read; with two indexes each read is checked against this
        /// limit on its own, so up to twice this many can be tolerated in total.
        /// </summary>
        private readonly int _maxMismatches = 1;
        /// <summary>
        /// Parallel to _indexSequences: the value written for a cluster when row i matches. A
        /// result of zero also means no row matched, so a mapping of zero cannot be told apart from
        /// an unassigned cluster.
        /// </summary>
        private readonly ushort[] _indexToSampleMapping;
        /// <summary>
        /// Counts keyed by letter string, with '.' for a no-call: first-index sequences when
        /// demultiplexing, first and second index joined without a separator in the detection path.
        /// </summary>
        private Dictionary<string, int> _commonSequences = new Dictionary<string, int>();
        /// <summary>
        /// Second-index counts; filled only when the base calls include cycles beyond the first
        /// index.
        /// </summary>
        private Dictionary<string, int> _commonSequences2 = new Dictionary<string, int>();
        /// <summary>
        /// Counts of (first index, second index) pairs, filled in the same dual-index case as
        /// _commonSequences2.
        /// </summary>
        private Dictionary<Tuple<string, string>, int> _commonSequencePairs = new Dictionary<Tuple<string, string>, int>();
        /// <summary>
        /// Number of top sequences printed per list; after each call the tallies are trimmed to
        /// five times this. Zero or less turns off tallying in both demultiplex entry points.
        /// </summary>
        public Int32 MaxSequencesToReport = 100;
        /// <summary>
        /// Number of top pairs printed; the pair tally is trimmed to five times this after each
        /// call.
        /// </summary>
        public Int32 MaxSequencePairsToReport = 200;
        /// <summary>
        /// When true, a cycle file that can't be loaded yields null, which callers replace with all
        /// zeros (no-calls), so its clusters mismatch at that cycle instead of stopping the run.
        /// </summary>
        public Boolean ConvertMissingFilesToNoCalls;

        /// <summary>
        /// Index length comes from the first string, and every string is upper-cased first, so
        /// lowercase letters are accepted. Any character other than A, C, G, T or N throws.
        /// </summary>
        public Demultiplexer(string[] indexStrings, ushort[] indexToSampleMapping, int maxMismatchCount)
        {
            _maxMismatches = maxMismatchCount;
            _indexToSampleMapping = indexToSampleMapping;

            int indexLength = 0;
            if (indexStrings != null && indexStrings.Length > 0 && indexStrings[0] != null)
            {
                indexLength = indexStrings[0].Length;
            }
            int sampleCount = indexStrings.Length;
            _indexSequences = new byte[sampleCount][];
            for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
            {
                string currentIndexSequence = indexStrings[sampleIndex] != null ? indexStrings[sampleIndex].ToUpper() : "";
                // Each row is exactly as long as the first string; extra characters in a longer
                // string are ignored, and a shorter string throws on indexing.
                _indexSequences[sampleIndex] = new byte[indexLength];
                // Convert string index sequence into byte
                for (int position = 0; position < indexLength; position++)
                {
                    // For example 'acgn' becomes the bytes 0, 1, 2, 64.
                    switch (currentIndexSequence[position])
                    {
                        case 'A':
                            _indexSequences[sampleIndex][position] = 0;
                            break;
                        case 'C':
                            _indexSequences[sampleIndex][position] = 1;
                            break;
                        case 'G':
                            _indexSequences[sampleIndex][position] = 2;
                            break;
                        case 'T':
                            _indexSequences[sampleIndex][position] = 3;
                            break;
                        case 'N':
                            _indexSequences[sampleIndex][position] = MatchAnything;
                            break;
                        default:
                            throw new Exception(String.Format("Invalid character '{0}' in index string", currentIndexSequence[position]));
                    }
                }
            }
        }

        /// <summary>
        /// Replaces, rather than clears, all three tally dictionaries; call this between runs whose
        /// counts must not be combined.
        /// </summary>
        public void ResetCommonSequences()
        {
            _commonSequences = new Dictionary<string, Int32>();
            _commonSequences2 = new Dictionary<string, Int32>();
            _commonSequencePairs = new Dictionary<Tuple<string, string>, Int32>();
        }

        /// <summary>
        /// Per-cycle-folder loader that prefers a '.gz' sibling over the plain file. Only
        /// ApplicationException is caught, such as the one raised below when neither file exists;
        /// it becomes null when ConvertMissingFilesToNoCalls is set and is rethrown otherwise.
        /// </summary>
        private byte[] LoadBaseCalls(String filePath)
        {
            var filePathCompressed = filePath + ".gz";
            try
            {
                if (File.Exists(filePathCompressed))
                {
                    // Only element 0 of the loader's result is kept; the rest is discarded.
                    return FileHelper.LoadCompressedCallsAndScores(filePathCompressed)[0];
                }
                else if (File.Exists(filePath))
                {
                    return FileHelper.LoadCallsAndScores(filePath)[0];
                }
                else
                {
                    throw new ApplicationException("Missing .bcl file at " + filePath);
                }
            }
            catch (ApplicationException)
            {
                if (ConvertMissingFilesToNoCalls)
                {
                    // The message names the uncompressed path even when the '.gz' file was the one
                    // tried.
                    Console.WriteLine(String.Format("Error: Missing or invalid .bcl file at {0}; using no-calls in FASTQ file", filePath));
                    return null;
                }
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <param name="ClusterCount">If set to >= 0, don't load information beyond clusterCount</param>
        private byte[] LoadBaseCalls(String filePath, Int32 ClusterCount)
        {
            // A path already ending in '.bgzf' is itself the compressed file; any other path gets
            // '.gz' appended, so '0007.bcl' is tried as '0007.bcl.gz' first.
            string filePathCompressed = filePath + ".gz";
            if (Path.GetExtension(filePath) == ".bgzf")
            {
                filePathCompressed = filePath;
            }
            try
            {
                if (File.Exists(filePathCompressed))
                {
                    // Compressed .bcl.gz
                    // if ClusterCount >= 0, will stop loading all content after the number of Clusters
                    return FileHelper.LoadCompressedCallsAndScores(filePathCompressed, ClusterCount)[0];
                }
                else
                {
                    // Not compressed .bcl
                    // if ClusterCount >= 0, will stop loading all content after the number of Clusters
                    return FileHelper.LoadCallsAndScores(filePath, ClusterCount)[0];
                }
            }
            catch
            {
                // Unlike the single-argument overload, every exception is caught here, including
                // the one from opening a plain file that the else branch reads without checking
                // that it exists.
                if (ConvertMissingFilesToNoCalls)
                {
                    Console.WriteLine(String.Format("Error: Missing or invalid .bcl file at {0}; using no-calls in FASTQ file", filePath));
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// Lane-folder layout with one file per cycle. First-index cycles fill slots 0 to
        /// indexCycleCount-1 and second-index cycles follow, so slot order matches the rows of
        /// _indexSequences. TotalClusters is passed to the loader as its cluster limit.
        /// </summary>
        public ushort[] DemultiplexBigBcl(string baseCallsLaneFolder, Int32 TotalClusters, int firstIndexCycle, int indexCycleCount,
            int secondIndexStartCycle, int secondIndexCycleCount, bool[] PassedFilters)
        {
            var totalCycles = indexCycleCount + secondIndexCycleCount;
            byte[][] baseCalls = new byte[totalCycles][];
            for (var cycle = firstIndexCycle; cycle < firstIndexCycle + indexCycleCount; cycle++)
            {
                string baseCallsFilePath = Path.Combine(baseCallsLaneFolder, String.Format("{0:D4}.bcl.bgzf", cycle));
                // Prefers "NNNN.bcl.bgzf" and falls back to "NNNN.bcl", which LoadBaseCalls reads
                // as "NNNN.bcl.gz" when that exists. For example, cycle 7 gives "0007.bcl.bgzf".
                if (!File.Exists(baseCallsFilePath))
                {
                    baseCallsFilePath = Path.Combine(baseCallsLaneFolder, String.Format("{0:D4}.bcl", cycle));
                }
                baseCalls[cycle - firstIndexCycle] =
                    LoadBaseCalls(baseCallsFilePath, TotalClusters);
            }

            for (var cycle = secondIndexStartCycle; cycle < secondIndexStartCycle + secondIndexCycleCount; cycle++)
            {
                string baseCallsFilePath = Path.Combine(baseCallsLaneFolder, String.Format("{0:D4}.bcl.bgzf", cycle));
                if (!File.Exists(baseCallsFilePath))
                {
                    baseCallsFilePath = Path.Combine(baseCallsLaneFolder, String.Format("{0:D4}.bcl", cycle));
                }
                // Second-index slots are offset by indexCycleCount; with indexCycleCount 8 and
                // secondIndexStartCycle 160, cycle 162 lands in slot 10.
                baseCalls[indexCycleCount + cycle - secondIndexStartCycle] =
                    LoadBaseCalls(baseCallsFilePath, TotalClusters);
            }

            // The cluster count comes from the last cycle that loaded; unlike the folder overload,
            // lengths are not compared across cycles here.
            int? numClusters = null;
            foreach (var bc in baseCalls)
            {
                if (bc != null)
                    numClusters = bc.Length;
            }
            // Every cycle failed and was turned into null, so there is no length to size the
            // no-call arrays by.
            if (numClusters == null)
            {
                throw new Exception(String.Format("Error: Unable to demultiplex; no base calls {0}", baseCallsLaneFolder));
            }

            // Failed cycles become all-zero arrays; zero is the no-call code, which counts as a
            // mismatch at every non-N position.
            for (var i = 0; i < baseCalls.Length; i++)
            {
                if (baseCalls[i] == null)
                    baseCalls[i] = new byte[(int)numClusters];
            }

            // Tallying runs before assignment and covers every passed-filter cluster, whether or
            // not it matches a sample.
            if (MaxSequencesToReport > 0)
            {
                ReportMostPopularIndexSequences(baseCalls, indexCycleCount, PassedFilters);
            }

            return Demultiplex(baseCalls, indexCycleCount);
        }

        /// <summary>
        /// Detection path: counts each passed-filter cluster's first and second index, joined into
        /// one string, in _commonSequences for FinalizeDetectedIndexList to filter later. The
        /// second-index and pair tallies are not touched.
        /// </summary>
        public void DetectIndexSequences(string baseCallsLaneFolder, int firstIndexCycle, int indexCycleCount,
            int secondIndexStartCycle, int secondIndexCycleCount, string bclName, bool[] passedFilters)
        {
            var baseCalls = LoadBaseCalls(baseCallsLaneFolder, firstIndexCycle, indexCycleCount,
                secondIndexStartCycle, secondIndexCycleCount, bclName);

            var cycleCount = baseCalls.GetLength(0);
            var clusterCount = baseCalls[0].Length;

            var bases = new char[4] { 'A', 'C', 'G', 'T' };
            var sb = new StringBuilder();

            for (int cluster = 0; cluster < clusterCount; cluster++)
            {
                // A cluster counts as passing when no filter array is given or when the array is
                // too short to cover it.
                if (passedFilters == null || cluster >= passedFilters.Length || passedFilters[cluster])
                {
                    // This cluster passed filter 

                    sb.Length = 0;

                    for (int cycle = 0; cycle < indexCycleCount + secondIndexCycleCount; cycle++)
                    {
                        byte bc = baseCalls[cycle][cluster];
                        // Zero is a no-call and prints as '.'; any other byte uses its low two
                        // bits as the base, so 0x42 gives 'G'.
                        sb.Append(bc == 0 ? '.' : bases[bc & 3]);
                    }

                    var sequence = sb.ToString();

                    // A sequence seen for the first time starts at 1, or is dropped when the
                    // dictionary is full; a known sequence is incremented.
                    if (!_commonSequences.ContainsKey(sequence))
                    {
                        if (_commonSequences.Keys.Count < MaxListSize)      // Limit size of dictionary to limit memory use
                        {
                            _commonSequences[sequence] = 1;
                        }
                        continue;
                    }
                    _commonSequences[sequence]++;
                }
            }

            var sortedList = from entry in _commonSequences orderby entry.Value descending select entry;
            int count = 0;
            List<string> todelete = new List<string>();
            foreach (KeyValuePair<string, int> item in sortedList)
            {
                count++;
                if (count > MaxSequencesToReport * 5)
                {
                    todelete.Add(item.Key);
                }
            }
        }

        /// <summary>
        /// Clean up index dictionary. Remove index that contain "." and index close to each other
        /// Called at the end of index detection.
        /// </summary>
        /// <param name="index2Cycles">Defines the number of characters being used by the second index</param>
        public List<string> FinalizeDetectedIndexList(int index2Cycles)
        {
            // Walks the counts from most to least frequent and keeps sequences that have no
            // no-call and differ in at least two positions from every sequence already kept.
            var sortedList = from entry in _commonSequences orderby entry.Value descending select entry;
            List<string> keepThese1 = new List<string>();
            int maxCount = -1;
            foreach (KeyValuePair<string, int> item in sortedList)
            {
                // Stops at the first sequence below 10% of the first kept count: if the first kept
                // has 1000 hits, scanning ends at the first entry with fewer than 100. maxCount is
                // -1 until something is kept, so skipped top entries don't set the threshold.
                if (maxCount >= 0 && item.Value < maxCount * 0.1f)
                {
                    break;
                }
                // Remove sequences that contain "."
                bool remove = false;
                string key = item.Key;
                for (int i = 0; i < key.Length; i++)
                {
                    char cc = key[i];
                    if (cc == '.')
                    {
                        remove = true;
                    }
                }
                // Remove sequences too close to higher count
                if (!remove)
                {
                    // Kept entries are visited in order of decreasing count, so a near duplicate
                    // is reported against the most abundant close match.
                    foreach (string item2 in keepThese1)
                    {
                        int mismatch = 0;
                        // Uses item.Key's length against kept entries. Once index2Cycles > 0, kept
                        // entries contain an extra '|', which is taken out before comparing.
                        string keptSequence = item2.Replace("|", "");
                        // Positions are taken from item.Key and read from keptSequence, so every
                        // key in the dictionary must have the same length.
                        for (var j = 0; j < item.Key.Length; j++)
                        {
                            if (item.Key[j] != keptSequence[j])
                            {
                                mismatch++;
                            }
                        }
                        // One mismatch or none marks a synonym: ACGTACGA is skipped once ACGTACGT
                        // has been kept.
                        if (mismatch < 2)
                        {
                            // Second sequence is too close to first sequence; remove
                            Console.WriteLine("Skip {0} as a synonym of {1}", item.Key, item2);
                            remove = true;
                            break;
                        }
                    }
                }
                if (!remove)
                {
                    Console.WriteLine("Add {0}={1}", item.Key, item.Value);
                    if (index2Cycles > 0)
                    {
                        // Splits off the last index2Cycles letters: with index2Cycles 4,
                        // 'ACGTTTGG' is stored as 'ACGT|TTGG'.
                        keepThese1.Add(string.Format("{0}|{1}", item.Key.Substring(0, item.Key.Length - index2Cycles), item.Key.Substring(item.Key.Length - index2Cycles)));
                    }
                    else
                    {
                        keepThese1.Add(item.Key);
                    }
                    // Only the first kept entry sets the 10% threshold.
                    if (maxCount <= 0)
                    {
                        maxCount = item.Value;
                    }
                }
            }
            Console.WriteLine("Identified a total of {0} indexes at reasonable abundance", keepThese1.Count);
            return keepThese1;
        }

        private static readonly object DebugFileLock = new object();

        /// <summary>
        /// Per-cycle-folder layout: reads bclName from the folder 'C{cycle}.1' of each index cycle,
        /// so cycle 7 reads C7.1 joined with bclName. Slots are filled in the same order as in
        /// DemultiplexBigBcl.
        /// </summary>
        private byte[][] LoadBaseCalls(string baseCallsLaneFolder, int firstIndexCycle, int indexCycleCount,
            int secondIndexStartCycle, int secondIndexCycleCount, string bclName)
        {
            var totalCycles = indexCycleCount + secondIndexCycleCount;
            byte[][] baseCalls = new byte[totalCycles][];
            for (var cycle = firstIndexCycle; cycle < firstIndexCycle + indexCycleCount; cycle++)
            {
                var cycleFile = Path.Combine(baseCallsLaneFolder, String.Format("C{0}.1", cycle));
                var bic = Path.Combine(cycleFile, bclName);
                baseCalls[cycle - firstIndexCycle] = LoadBaseCalls(bic);
            }

            for (var cycle = secondIndexStartCycle; cycle < secondIndexStartCycle + secondIndexCycleCount; cycle++)
            {
                var cycleFile = Path.Combine(baseCallsLaneFolder, String.Format("C{0}.1", cycle));
                var bic = Path.Combine(cycleFile, bclName);
                baseCalls[indexCycleCount + cycle - secondIndexStartCycle] = LoadBaseCalls(bic);
            }

            // Check for unequal number of clusters across cycles
            int? numClusters = null;
            // The first loaded cycle sets the expected count; a later cycle of a different length
            // is logged and discarded. Lengths 1000, 1000, 998 leave the third cycle as 1000
            // no-calls.
            for (var cycleIndex = 0; cycleIndex < baseCalls.Length; cycleIndex++)
            {
                if (baseCalls[cycleIndex] != null)
                {
                    if (numClusters == null)
                        numClusters = baseCalls[cycleIndex].Length;
                    else if (numClusters != baseCalls[cycleIndex].Length)
                    {
                        Console.Error.WriteLine("Unequal number of basecalls for different cycles: " + bclName);
                        baseCalls[cycleIndex] = null;
                    }
                }
            }

            // Even with ConvertMissingFilesToNoCalls set, a tile where no cycle loaded throws
            // rather than returning.
            if (numClusters == null)
            {
                throw new ApplicationException(String.Format("Error: Unable to demultiplex; no base calls {0}", bclName));
            }
            else
            {
                for (var i = 0; i < baseCalls.Length; i++)
                {
                    if (baseCalls[i] == null)
                        baseCalls[i] = new byte[(int)numClusters];
                }
            }

            return baseCalls;
        }

        /// <summary>
        /// Per-cycle-folder entry point: load, tally when MaxSequencesToReport is positive, then
        /// assign samples.
        /// </summary>
        public ushort[] Demultiplex(string baseCallsLaneFolder, int firstIndexCycle, int indexCycleCount,
            int secondIndexStartCycle, int secondIndexCycleCount, string bclName, bool[] passedFilters)
        {
            var baseCalls = LoadBaseCalls(baseCallsLaneFolder, firstIndexCycle, indexCycleCount,
                secondIndexStartCycle, secondIndexCycleCount, bclName);

            if (MaxSequencesToReport > 0)
            {
                ReportMostPopularIndexSequences(baseCalls, indexCycleCount, passedFilters);
            }

            return Demultiplex(baseCalls, indexCycleCount);
        }

        /// <summary>
        /// Returns one entry per cluster: the mapped sample of the first matching row, or 0 if none
        /// matches. baseCalls holds the first-index cycles then the second-index cycles, and more
        /// cycles than indexCycleCount selects dual-index matching.
        /// </summary>
        public ushort[] Demultiplex(byte[][] baseCalls, int indexCycleCount)
        {
            // GetLength(0) of a jagged array is its number of cycles; the cluster count is taken
            // from cycle 0.
            var cycleCount = baseCalls.GetLength(0);
            var clusterCount = baseCalls[0].Length;

            var sampleIndices = new ushort[clusterCount];

            int nIndexMismatches;
            int nCurrentSampleIndex;
            int nCurrentIndexCycle;

            for (var nCurrentCluster = 0; nCurrentCluster < clusterCount; nCurrentCluster++)
            {
                // If we are using two indexes per sample, we reorganize the loops so we go in finished sample order, checking
                // both indexes before going on to the next sample so we don't assign a sample if only one index is found.
                if (indexCycleCount < cycleCount)
                {
                    // For two indexes, the first sample whose first and second index both stay within the
                    // allowed number of mismatches is assigned to this cluster; otherwise it stays undetermined (zero).
                    for (var indexOrder = 0; indexOrder < _indexSequences.Length; indexOrder++)
                    {
                        // index 1st sequence first

                        nIndexMismatches = 0;

                        // The first index covers cycles 0 to indexCycleCount-1; the loop stops as
                        // soon as the limit is exceeded, since that already rejects this row.
                        for (nCurrentIndexCycle = 0; nCurrentIndexCycle < indexCycleCount; ++nCurrentIndexCycle)
                        {
                            // An 'N' position in the expected index never adds a mismatch.
                            if (_indexSequences[indexOrder][nCurrentIndexCycle] != MatchAnything)
                            {
                                byte baseCall = baseCalls[nCurrentIndexCycle][nCurrentCluster];
                                // A no-call (0) always counts as a mismatch; otherwise the low two
                                // bits give the called base.
                                if (baseCall == 0 || (baseCall & 3) != _indexSequences[indexOrder][nCurrentIndexCycle])
                                {
                                    nIndexMismatches++;
                                    if (nIndexMismatches > _maxMismatches)
                                        break;
                                }
                            }
                        }

                        // The count restarts at zero for the second index, so each index has its
                        // own budget: with _maxMismatches 1, one mismatch in each index still
                        // matches, but two in either one does not.
                        if (nIndexMismatches <= _maxMismatches)
                        {
                            nIndexMismatches = 0;
                            for (nCurrentIndexCycle = indexCycleCount; nCurrentIndexCycle < cycleCount; ++nCurrentIndexCycle)
                            {
                                if (_indexSequences[indexOrder][nCurrentIndexCycle] != MatchAnything)
                                {
                                    byte baseCall = baseCalls[nCurrentIndexCycle][nCurrentCluster];
                                    if (baseCall == 0 || (baseCall & 3) != _indexSequences[indexOrder][nCurrentIndexCycle])
                                    {
                                        nIndexMismatches++;
                                        if (nIndexMismatches > _maxMismatches)
                                            break;
                                    }
                                }
                            }

                            if (nIndexMismatches <= _maxMismatches)
                            {
                                // The first matching row wins, so when indexes overlap, the
                                // earlier row in constructor order takes the cluster.
                                sampleIndices[nCurrentCluster] = _indexToSampleMapping[indexOrder];
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Only one index per sample, or only one assigned index, non-paired-end.
                    for (nCurrentSampleIndex = 0; nCurrentSampleIndex < _indexSequences.Length; nCurrentSampleIndex++)
                    {
                        // Single index: all cycles are compared as one sequence against one
                        // mismatch budget.
                        nIndexMismatches = 0;
                        for (nCurrentIndexCycle = 0; nCurrentIndexCycle < cycleCount; ++nCurrentIndexCycle)
                        {
                            if (_indexSequences[nCurrentSampleIndex][nCurrentIndexCycle] != MatchAnything)
                            {
                                byte baseCall = baseCalls[nCurrentIndexCycle][nCurrentCluster];
                                if (baseCall == 0 || (baseCall & 3) != _indexSequences[nCurrentSampleIndex][nCurrentIndexCycle])
                                {
                                    nIndexMismatches++;
                                    if (nIndexMismatches > _maxMismatches)
                                        break;
                                }
                            }
                        }
                        // As in the dual case, the first row within the limit decides; an
                        // unmatched cluster keeps the default 0.
                        if (nIndexMismatches <= _maxMismatches)
                        {
                            sampleIndices[nCurrentCluster] = _indexToSampleMapping[nCurrentSampleIndex];
                            break;
                        }
                    }
                }
            }
            return sampleIndices;
        }

        /// <summary>
        /// Analyze basecalls to track common sequences.
        /// Find the most common sequence
        /// </summary>
        private void ReportMostPopularIndexSequences(byte[][] baseCalls, int indexCycleCount, bool[] passedFilters)
        {
            // Tallies passed-filter clusters into the persistent dictionaries, then trims each one
            // to its top entries, so memory stays bounded across calls.
            var cycleCount = baseCalls.GetLength(0);
            var clusterCount = baseCalls[0].Length;

            var bases = new char[4] { 'A', 'C', 'G', 'T' };

            var sb = new StringBuilder();

            for (int cluster = 0; cluster < clusterCount; cluster++)
            {
                if (passedFilters == null || cluster >= passedFilters.Length || passedFilters[cluster])
                {
                    // This cluster passed filter 

                    if (indexCycleCount < cycleCount)
                    {
                        // Dual index: the first index, the second index and the pair are each
                        // counted on their own, so a pair can be tallied even when one of its
                        // halves was dropped from its full dictionary.
                        sb.Length = 0;

                        for (int cycle = 0; cycle < indexCycleCount; cycle++)
                        {
                            byte bc = baseCalls[cycle][cluster];
                            sb.Append(bc == 0 ? '.' : bases[bc & 3]);
                        }

                        var sequence = sb.ToString();

                        if (!_commonSequences.ContainsKey(sequence))
                        {
                            if (_commonSequences.Keys.Count < MaxListSize)      // Limit size of dictionary to limit memory use
                            {
                                _commonSequences[sequence] = 1;
                            }
                        }
                        else
                        {
                            _commonSequences[sequence]++;
                        }

                        // The builder is reused for the second index, cycles indexCycleCount to
                        // cycleCount-1.
                        sb.Length = 0;

                        for (int cycle = indexCycleCount; cycle < cycleCount; cycle++)
                        {
                            byte bc = baseCalls[cycle][cluster];
                            sb.Append(bc == 0 ? '.' : bases[bc & 3]);
                        }

                        var sequence2 = sb.ToString();

                        if (!_commonSequences2.ContainsKey(sequence2))
                        {
                            if (_commonSequences2.Keys.Count < MaxListSize)      // Limit size of dictionary to limit memory use
                            {
                                _commonSequences2[sequence2] = 1;
                            }
                        }
                        else
                        {
                            _commonSequences2[sequence2]++;
                        }
                        // Tuple keys compare by value, so equal string pairs from different
                        // clusters share one count.
                        var pairKey = new Tuple<string, string>(sequence, sequence2);
                        if (!_commonSequencePairs.ContainsKey(pairKey))
                        {
                            if (_commonSequencePairs.Keys.Count < MaxListSize)      // Limit size of dictionary to limit memory use
                            {
                                _commonSequencePairs[pairKey] = 1;
                            }
                        }
                        else
                        {
                            _commonSequencePairs[pairKey]++;
                        }
                    }
                    else
                    {
                        sb.Length = 0;

                        for (int cycle = 0; cycle < indexCycleCount; cycle++)
                        {
                            // A cycle shorter than cycle 0 has no call for this cluster, so the
                            // whole tally fails instead of skipping it.
                            if (cluster >= baseCalls[cycle].Length)
                            {
                                // Not all index cycles have the same number of clusters, so no match is possible.
                                throw new ApplicationException("Unequal number of clusters between index cycles");
                            }
                            byte bc = baseCalls[cycle][cluster];
                            sb.Append(bc == 0 ? '.' : bases[bc & 3]);
                        }

                        var sequence = sb.ToString();

                        if (!_commonSequences.ContainsKey(sequence))
                        {
                            if (_commonSequences.Keys.Count < MaxListSize)      // Limit size of dictionary to limit memory use
                            {
                                _commonSequences[sequence] = 1;
                            }
                        }
                        else
                        {
                            _commonSequences[sequence]++;
                        }
                    }
                }
            }

            // Truncate the list of sequences
            var sortedList1 = from entry in _commonSequences orderby entry.Value descending select entry;
            {
                int count = 0;
                List<string> todelete = new List<string>();
                // Keeps the top MaxSequencesToReport*5 entries, 500 with the default of 100, which
                // is more than the report prints; a removed sequence restarts from 1 if it is seen
                // in a later call.
                foreach (KeyValuePair<string, int> item in sortedList1)
                {
                    count++;
                    if (count > MaxSequencesToReport * 5)
                    {
                        todelete.Add(item.Key);
                    }
                }
                // Keys are gathered first and removed afterwards because the dictionary can't
                // change while the query enumerates it.
                foreach (string key in todelete)
                {
                    _commonSequences.Remove(key);
                }
            }

            // Truncate the list of sequences
            var sortedList2 = from entry in _commonSequences2 orderby entry.Value descending select entry;
            {
                int count = 0;
                List<string> todelete = new List<string>();
                foreach (KeyValuePair<string, int> item in sortedList2)
                {
                    count++;
                    if (count > MaxSequencesToReport * 5)
                    {
                        todelete.Add(item.Key);
                    }
                }
                foreach (string key in todelete)
                {
                    _commonSequences2.Remove(key);
                }
            }

            // Truncate the list of sequences
            var sortedList3 = from entry in _commonSequencePairs orderby entry.Value descending select entry;
            {
                int count = 0;
                List<Tuple<string, string>> todelete = new List<Tuple<string, string>>();
                foreach (KeyValuePair<Tuple<string, string>, int> item in sortedList3)
                {
                    count++;
                    // Pairs keep MaxSequencePairsToReport*5 entries, 1000 by default.
                    if (count > MaxSequencePairsToReport * 5)
                    {
                        todelete.Add(item.Key);
                    }
                }
                foreach (Tuple<string, string> key in todelete)
                {
                    _commonSequencePairs.Remove(key);
                }
            }
        }

        /// <summary>
        /// Writes the tallies most frequent first as tab-separated lines, each holding the
        /// sequence, its reverse complement and its hit count: first index, second index, then
        /// pairs. A null writer writes nothing.
        /// </summary>
        public void AppendMostPopularSequences(StreamWriter writer)
        {
            if (writer != null)
            {
                writer.WriteLine("\n### Most Popular Index Sequences");
                writer.WriteLine("### Columns: Sequence ReverseComplement HitCount");
                // An index section is skipped when its tally is empty or reporting is off, but the
                // section headers above are always written.
                if (_commonSequences.Keys.Count > 0 && MaxSequencesToReport > 0)
                {
                    writer.WriteLine("Index");
                    int count = 0;
                    var sortedList = from entry in _commonSequences orderby entry.Value descending select entry;
                    foreach (KeyValuePair<string, int> item in sortedList)
                    {
                        count++;
                        // Prints at most MaxSequencesToReport lines, fewer than the trimmed
                        // tallies hold.
                        if (count > MaxSequencesToReport)
                        {
                            break;
                        }
                        writer.WriteLine(string.Format("{0}\t{1}\t{2}", item.Key, Utilities.GetReverseComplement(item.Key), item.Value));
                    }
                }
                if (_commonSequences2.Keys.Count > 0 && MaxSequencesToReport > 0)
                {
                    writer.WriteLine("Index2");
                    int count = 0;
                    var sortedList = from entry in _commonSequences2 orderby entry.Value descending select entry;
                    foreach (KeyValuePair<string, int> item in sortedList)
                    {
                        count++;
                        if (count > MaxSequencesToReport)
                        {
                            break;
                        }
                        writer.WriteLine(string.Format("{0}\t{1}\t{2}", item.Key, Utilities.GetReverseComplement(item.Key), item.Value));
                    }
                }
                writer.WriteLine("\n### Most Popular Index Pairs");
                writer.WriteLine("### Columns: Index1_Sequence\tIndex1_ReverseComplement\tIndex2_Sequence\tIndex2_ReverseComplement\tHitCount");
                // The pair section holds only its headers when no dual-index tally was made, as
                // after single-index runs or DetectIndexSequences.
                if (_commonSequencePairs.Keys.Count > 0 && MaxSequencePairsToReport > 0)
                {
                    int count = 0;
                    var sortedList = from entry in _commonSequencePairs orderby entry.Value descending select entry;
                    foreach (KeyValuePair<Tuple<string, string>, int> item in sortedList)
                    {
                        count++;
                        if (count > MaxSequencePairsToReport)
                        {
                            break;
                        }
                        writer.WriteLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}", 
                            item.Key.Item1, Utilities.GetReverseComplement(item.Key.Item1),
                            item.Key.Item2, Utilities.GetReverseComplement(item.Key.Item2), 
                            item.Value));
                    }
                }
            }
        }

    }
}
