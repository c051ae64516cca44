/*
 * Turns per-cycle base-call and quality arrays for one lane and one read into per-sample FASTQ
 * entries. GenerateSampleFastqFilesForLane must run first: it sets the read state, allocates the
 * writer array and histograms, and picks the tiles. It then calls GenerateFastqFilesForBigBcl when
 * a lane .bci index exists, or GenerateFastqFilesForTile for each tile otherwise. Both load calls
 * through a LoadCallsAndScoresAndTrim variant, which masks adapters and trims by quality. They
 * then join filter, location, control and demux arrays by cluster index and write each read to the
 * writer for its demux sample, stitching read pairs when a second cycle range is given. Counters
 * and writers live in instance fields shared by all these steps, and writers are closed in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SequencingFiles;
using System.IO;
using System.Text.RegularExpressions;
using Isis.Shared;
using Ralnedex.Common;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Holds state across calls, so one instance handles one lane and read at a time: the writer
    /// array, the read number and the index-read flag are reset on each
    /// GenerateSampleFastqFilesForLane call, while TotalBases, TotalBasesQ30, AdapterCounts and
    /// AdapterMaskingStats keep accumulating.
    /// </summary>
    public class FastqGenerator
    {
        /// <summary>
        /// Qualities are written as Phred+33 characters, so a score of 30 becomes '?' (30 + 33 =
        /// 63) and a score of 2 becomes '#' (35), the same character written for no-calls.
        /// </summary>
        private const int FASTQOffset = 33;

        /// <summary>
        /// Indexed by the low two bits of a call byte (0 = A, 1 = C, 2 = G, 3 = T); index 4 is used
        /// when the call byte is 0. This encoding also means 3 - x gives the complementary base.
        /// </summary>
        private static readonly char[] Bases = new char[] { 'A', 'C', 'G', 'T', 'N' };
        /// <summary>
        /// Histogram of where adapter masking started for each processed cluster, indexed by start
        /// cycle. It is sized CycleCount + 1, so the last slot counts reads with no adapter found;
        /// it is reallocated for every lane call.
        /// </summary>
        public long[] TrimmedLengths;

        private SequencingFiles.SampleSheet _sheet;
        private List<SequencingFiles.SampleSheet.Sample> _samples;
        /// <summary>
        /// Counts only bases actually written with a call; no-call cycles in the unstitched paths
        /// are written as 'N' but not counted. Nothing in this class resets these totals.
        /// </summary>
        public long TotalBases;
        /// <summary>
        /// Incremented alongside TotalBases whenever the written score is at least 30.
        /// </summary>
        public long TotalBasesQ30;
        /// <summary>
        /// Overwritten by every call to a loader that masks adapters, so it only ever holds the
        /// count from the most recent tile and cycle range.
        /// </summary>
        private long _basesMasked;
        /// <summary>
        /// Indexed by demux sample number: slot 0 is the undetermined sample, and slot n is
        /// samples[n - 1]. A slot stays null for samples not mapped to the current run folder and
        /// lane.
        /// </summary>
        private FastqWriter[] _fastqSampleWriters;

        /// <summary>
        /// True when ReadName starts with "I". Index reads skip both adapter masking and quality
        /// trimming.
        /// </summary>
        private bool _isIndexRead;
        /// <summary>
        /// Parsed from ReadName after its first character, so "R2" gives 2. It keys the masking
        /// stats, sets BoltRead.ReadNum, and decides whether the summary file is written.
        /// </summary>
        private int _readNumber;

        public delegate void LogHandler(string message);

        public event LogHandler OnLog;
        public event LogHandler OnError;

        private FastqConfig Config;

        /// <summary>
        /// Indexed by the overlap length in read-1 cycles for stitched pairs; slot 0 counts pairs
        /// written unstitched.
        /// </summary>
        private int[] OverlapHistogram;

        /// <summary>
        /// Key is "readNumber&lt;TAB&gt;bcl file or lane folder name"; the value is "masked
        /// bases&lt;TAB&gt;percent masked&lt;TAB&gt;". A repeated key replaces the earlier entry.
        /// </summary>
        public Dictionary<string, string> AdapterMaskingStats = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by demux sample number; counts clusters whose detected adapter length reaches the
        /// minimum adapter length, computed before filtering and control removal.
        /// </summary>
        public Dictionary<int, Int64> AdapterCounts = new Dictionary<int, Int64>();

        // Used for BCI-using runs
        private Dictionary<string, UInt64> FileBookmarks = new Dictionary<string, UInt64>();


        /// <summary>
        /// Parses and orders the "sample_tile" keys used in the summary dictionaries, so the
        /// summary file lists rows grouped by tile.
        /// </summary>
        public class SortedTileSample: IComparable<SortedTileSample>
        {
            public readonly string Key;
            public readonly int SampleNumber;
            public readonly int TileNumber;

            public SortedTileSample(string tileKey)
            {
                Key = tileKey;
                // The key needs at least two '_'-separated integer fields. Extra fields are
                // ignored, and a non-integer field makes Int32.Parse throw a FormatException.
                string[] fields = tileKey.Split( new char[]{'_'} );
                SampleNumber = Int32.Parse(fields[0]);
                TileNumber = Int32.Parse(fields[1]);
            }

            /// <summary>
            /// Orders by tile first, then by sample. For example, "2_1101" sorts before "1_1102"
            /// because tile 1101 is lower, and "1_1101" sorts before "2_1101".
            /// </summary>
            public int CompareTo(SortedTileSample other)
            {
                if (other.TileNumber < this.TileNumber) return 1;
                if (other.TileNumber > this.TileNumber) return -1;
                if (other.SampleNumber < this.SampleNumber) return 1;
                if (other.SampleNumber > this.SampleNumber) return -1;
                return 0;
            }

        }

        /// <summary>
        /// Only stores the handlers and config; no files are read until a lane is generated. The
        /// handlers are invoked directly later, so callers pass non-null delegates.
        /// </summary>
        public FastqGenerator(LogHandler log, LogHandler error, string intensityFolder,FastqConfig config)
        {
            OnError = error;
            OnLog = log;
            Config = config;
        }

        /// <summary>
        /// Reverses the bases and complements A, C, G and T (either case) to uppercase, leaving any
        /// other character such as 'N' as is. The quality string is reversed in step so each score
        /// stays with its base. For example, bases "ACGN" with qualities "ABCD" become "NCGT" and
        /// "DCBA".
        /// </summary>
        void ReverseComplementRead(ref BoltRead read)
        {
            StringBuilder strbBases = new StringBuilder();
            StringBuilder strbQ = new StringBuilder();

            for(int i = read.Bases.Length - 1; i >= 0; --i)
            {
                char base_ = read.Bases[i];
                switch (base_)
                {
                    case 'a':
                    case 'A':
                        strbBases.Append("T");
                        break;

                    case 'c':
                    case 'C':
                        strbBases.Append("G");
                        break;

                    case 'g':
                    case 'G':
                        strbBases.Append("C");
                        break;

                    case 't':
                    case 'T':
                        strbBases.Append("A");
                        break;

                    default:
                        strbBases.Append(base_);
                        break;

                }
                // The qualities are appended in the same reversed order as the bases; they are not
                // complemented.
                strbQ.Append(read.Qualities[i]);
            }

            read.Bases = strbBases.ToString();
            read.Qualities = strbQ.ToString();
        }

        /// <summary>
        /// Looks for locations in this order: a shared s.locs in the intensities folder, then a
        /// per-tile .locs in the lane folder, then a per-tile .clocs, then a per-tile _pos.txt text
        /// file. The first one found is loaded, and an exception is thrown only when none exists.
        /// </summary>
        private FloatPoint[] GetLocsForTile(string sourceIntensitiesFolder,int laneNumber,int tileNumber)
        {
            // Lane 1 gives "L001", the lane subfolder name.
            string laneStub = String.Format("L{0:D3}", laneNumber);

            string locationsFile = Path.Combine(sourceIntensitiesFolder, "s.locs");
            if (!File.Exists(locationsFile))
            {
                locationsFile = Path.Combine(Path.Combine(sourceIntensitiesFolder, laneStub), string.Format("s_{0}_{1}.locs", laneNumber, tileNumber));
            }

            FloatPoint[] locs;
            if (File.Exists(locationsFile))
                locs = FloatPoint.LoadLocations(locationsFile);
            else
            {
                string compressedLocsFile = Path.Combine(Path.Combine(sourceIntensitiesFolder, laneStub), string.Format("s_{0}_{1}.clocs", laneNumber, tileNumber));
                if (File.Exists(compressedLocsFile))
                    locs = FloatPoint.LoadAndConvertCompressedLocs(compressedLocsFile);
                else
                {
                    // This file name uses a four-digit tile, so tile 11 in lane 1 gives
                    // "s_1_0011_pos.txt". The exception raised when it is absent names the
                    // per-tile .locs path instead.
                    string posFile = Path.Combine(sourceIntensitiesFolder, string.Format("s_{0}_{1:D4}_pos.txt", laneNumber, tileNumber));
                    if (!File.Exists(posFile))
                        throw new Exception(string.Format("Locations file {0} not found", locationsFile));
                    else
                        locs = Utilities.LoadPosFile(posFile);
                }
            }

            return locs;
        }

        /// <summary>
        /// Places clusters on a grid of 10000 per row, divided by 10. For example, i = 12345 gives
        /// Y = (12345 / 10000) / 10 = 0.1 and X = 2345 / 10 = 234.5, which the writers later turn
        /// into the names 3345 and 1001.
        /// </summary>
        FloatPoint[] GenerateDummyLocs(int clusterCount)
        {
            FloatPoint[] locs = new FloatPoint[clusterCount];
            for (int i = 0; i < clusterCount; ++i)
            {
                locs[i].Y = (i / 10000) / 10.0f;
                locs[i].X = (i % 10000) / 10.0f;
            }

            return locs;
        }

        /// <summary>
        /// Loads one array per cycle, holding a call byte and a score byte for every cluster, from
        /// the C{cycle}.1 folders. A -1 clusterCount is filled in by the first file read, and every
        /// later file must match it. Paired tiles pass the same clusterCount to both calls, so read
        /// 2 must match read 1. It then masks adapters and trims by quality, producing per-cluster
        /// trimmed lengths, which start at CycleCount, and adapter lengths.
        /// </summary>
        void LoadCallsAndScoresAndTrim(int FirstCycle, int CycleCount, ref int clusterCount, string sourceLaneFolder, string bclFilename, GenerateFastqFilesArguments arguments, bool[] passedFilters, out byte[][] calls, out byte[][] scores, out int[] trimmedReadLengths, out int[] adapterLengths)
        {
            calls = new byte[CycleCount][];
            scores = new byte[CycleCount][];

            for (int cycle = 0; cycle < CycleCount; ++cycle)
            {
                // FirstCycle is the run-wide cycle number of the first cycle in this range; for
                // example, FirstCycle 101 reads C101.1, C102.1 and so on.
                int realCycle = cycle + FirstCycle;

                string baseCallsFolder = Path.Combine(sourceLaneFolder, string.Format("C{0}.1", realCycle));
                
                // This check is outside the try block, so a missing cycle folder always throws,
                // even when missing files are to become no-calls.
                if (!Directory.Exists(baseCallsFolder))
                {
                    throw new Exception(string.Format("Missing base calls directory: {0}",baseCallsFolder));
                }
                string baseCallsFile = Path.Combine(baseCallsFolder, bclFilename);
                string compressedBaseCallsFile = Path.Combine(baseCallsFolder, bclFilename + ".gz");

                try
                {
                    byte[][] v = null;
                    // A compressed .gz file takes precedence over a plain .bcl file when both are
                    // present.
                    if (File.Exists(compressedBaseCallsFile))
                    {

                        v = FileHelper.LoadCompressedCallsAndScores(compressedBaseCallsFile);

                    }
                    else if (File.Exists(baseCallsFile))
                    {

                        v = FileHelper.LoadCallsAndScores(baseCallsFile);

                    }
                    else
                        throw new ApplicationException("Missing bcl file at " + baseCallsFile);

                    calls[cycle] = v[0];
                    scores[cycle] = v[1];

                    // When clusterCount is -1 (no file loaded yet), this file sets it; a later
                    // file with a different length throws, and that is caught below like a missing
                    // file.
                    if (clusterCount != -1 && v[0].Length != clusterCount)
                    {
                        throw new ApplicationException(String.Format("bcl file at {0} has {1} entries, but we have {2} clusters", baseCallsFile, v[0].Length, clusterCount));
                    }
                    clusterCount = v[0].Length; 
                }
                catch(Exception)
                {
                    // Any failure inside the try block, including a cluster-count mismatch, leaves
                    // this cycle null when conversion is on. The null cycle is replaced with zero
                    // arrays once the cluster count is known.
                    if (arguments.ConvertMissingFilesToNoCalls)
                    {
                        OnError.Invoke(string.Format("Error: Missing or invalid .bcl file at {0}; using no-calls in FASTQ file",baseCallsFile));
                        calls[cycle] = null; scores[cycle] = null;
                    }
                    else
                        throw;
                }
            }

            // If no cycle loaded (all failed with conversion on), clusterCount is still -1 and no
            // arrays can be sized, so this throws.
            if (clusterCount <= 0)
                throw new Exception(string.Format("No valid bcl file for {0}",bclFilename));

            if (arguments.ConvertMissingFilesToNoCalls)
            {
                // A zero call byte is the no-call marker everywhere in this class, so a replaced
                // cycle becomes an N with score 0 for every cluster.
                for(int i=0; i < CycleCount; ++i)
                {
                    if (calls[i] == null || scores[i] == null)
                    {
                        calls[i] = new byte[clusterCount]; 
                        scores[i] = new byte[clusterCount];
                    }
                }
            }

            // A trimmed length of CycleCount means untrimmed; masking and quality trimming can
            // only lower it, except where masking raises it to the minimum read length.
            trimmedReadLengths = new int[clusterCount];
            adapterLengths = new int[clusterCount];
            for (int i = 0; i < clusterCount; ++i)
            {
                trimmedReadLengths[i] = CycleCount;
                adapterLengths[i] = 0;
            }

            // Index reads, or runs with no adapters configured, skip masking and leave the masking
            // stats untouched.
            if (_isIndexRead == false && arguments.Adapters.Count > 0)
            {
                // A null filter array makes MaskAdapterSequence scan every cluster and makes the
                // percentage below use all clusters as its base.
                if (arguments.RemoveFilteredReads == false)
                    passedFilters = null;// don't bother masking bad reads

                _basesMasked = MaskAdapterSequence(calls, arguments.MinimumTrimmedReadLength, arguments.Adapters, passedFilters, trimmedReadLengths, adapterLengths);
                string key = String.Format("{0}\t{1}", _readNumber, bclFilename);

                // Worked example: 1000 passing clusters × 150 cycles gives a base of 150000, so
                // 3000 masked bases is reported as 2%. The floor of 1 keeps a tile with no passing
                // clusters from dividing by zero.
                long filteredLength = 0;
                if (passedFilters == null)
                    filteredLength = calls[0].Length * CycleCount;
                else
                {
                    for (int i = 0; i < passedFilters.Length; ++i)
                        if (passedFilters[i])
                            filteredLength += CycleCount;
                    if (filteredLength < 1)
                        filteredLength = 1;
                }

                AdapterMaskingStats[key] = String.Format("{0}\t{1}\t",_basesMasked, (100.0f * _basesMasked)/filteredLength);
            }

            // Quality trimming runs after masking on the same trimmedReadLengths array and only
            // ever lowers a length, through Math.Min.
            if (_isIndexRead == false && arguments.ReadTrimQualityScoreLevel > 0)
                TrimReadsByQualityScores(calls, scores, arguments.MinimumTrimmedReadLength, arguments.ReadTrimQualityScoreLevel, trimmedReadLengths);
        }

        /// <summary>
        /// Combined-file variant: each cycle has one lane-wide .bcl.bgzf or .bcl.gz file with all
        /// tiles stored one after another. FileBookmarks records where the next tile starts, so
        /// this method must be called for tiles in index order. The cluster count comes from the
        /// .bci index instead of from the file.
        /// </summary>
        void LoadCallsAndScoresAndTrimBigBcl(int tileIndex, int FirstCycle, int CycleCount, int[] IndexTileNumbers, int[] IndexClusterCounts, string sourceLaneFolder, GenerateFastqFilesArguments arguments, bool[] passedFilters, out byte[][] calls, out byte[][] scores, out int[] trimmedReadLengths, out int[] adapterLengths)
        {
            calls = new byte[CycleCount][];
            scores = new byte[CycleCount][];

            int clusterCount = IndexClusterCounts[tileIndex];
            for (int cycle = 0; cycle < CycleCount; ++cycle)
            {
                int realCycle = cycle + FirstCycle;

                // Cycle 7 gives "0007.bcl.bgzf"; the .bcl.gz name is tried only when that file is
                // absent.
                string compressedBaseCallsFile = Path.Combine(sourceLaneFolder, string.Format("{0:D4}.bcl.bgzf", realCycle));
                if (!File.Exists(compressedBaseCallsFile))
                {
                    compressedBaseCallsFile = Path.Combine(sourceLaneFolder, string.Format("{0:D4}.bcl.gz", realCycle));
                }

                try
                {
                    byte[][] v = null;

                    // A file not yet seen starts from bookmark 0, the start of the file.
                    ulong fileBookmark = 0;
                    if (FileBookmarks.ContainsKey(compressedBaseCallsFile))
                        fileBookmark = FileBookmarks[compressedBaseCallsFile];

                    v = FileHelper.LoadBGZippedCallsAndScores(compressedBaseCallsFile, fileBookmark, clusterCount, out fileBookmark);

                    // Saving the position reached lets the next tile's load of this cycle resume
                    // right after this tile's clusters.
                    FileBookmarks[compressedBaseCallsFile] = fileBookmark;

                    calls[cycle] = v[0];
                    scores[cycle] = v[1];

                    // Here the count comes from the index, so a short read at the end of a file is
                    // caught as a mismatch.
                    if (v[0].Length != clusterCount)
                        throw new Exception(string.Format("Error: bcl file at {0} has {1} entries, but we have {2} clusters", compressedBaseCallsFile, v[0].Length, clusterCount));
                }
                catch (Exception)
                {
                    // With conversion on, a failed cycle becomes zero arrays at once, because the
                    // cluster count is already known from the index.
                    if (arguments.ConvertMissingFilesToNoCalls)
                    {
                        OnError.Invoke(string.Format("Error: Missing or invalid .bcl file at {0}; using no-calls in FASTQ file", compressedBaseCallsFile));
                        calls[cycle] = new byte[clusterCount];
                        scores[cycle] = new byte[clusterCount];
                    }
                    else
                        throw;
                }
            }

            trimmedReadLengths = new int[clusterCount];
            adapterLengths = new int[clusterCount];
            for (int i = 0; i < clusterCount; ++i)
            {
                trimmedReadLengths[i] = CycleCount;
                adapterLengths[i] = 0;
            }

            if (_isIndexRead == false && arguments.Adapters.Count > 0)
            {
                if (arguments.RemoveFilteredReads == false)
                    passedFilters = null;// don't bother masking bad reads

                _basesMasked = MaskAdapterSequence(calls, arguments.MinimumTrimmedReadLength, arguments.Adapters, passedFilters, trimmedReadLengths, adapterLengths);
                // The key uses the lane folder name, such as "L001", so all tiles of a lane share
                // one entry and each tile overwrites it.
                string key = String.Format("{0}\t{1}", _readNumber, Path.GetFileName(sourceLaneFolder));

                long filteredLength = 0;
                if (passedFilters == null)
                    filteredLength = calls[0].Length * CycleCount;
                else
                {
                    for (int i = 0; i < passedFilters.Length; ++i)
                        if (passedFilters[i])
                            filteredLength += CycleCount;
                    if (filteredLength < 1)
                        filteredLength = 1;
                }

                AdapterMaskingStats[key] = String.Format("{0}\t{1}\t", _basesMasked, (100.0f * _basesMasked) / filteredLength);
            }

            if (_isIndexRead == false && arguments.ReadTrimQualityScoreLevel > 0)
                TrimReadsByQualityScores(calls, scores, arguments.MinimumTrimmedReadLength, arguments.ReadTrimQualityScoreLevel, trimmedReadLengths);
        }

        /// <summary>
        /// Tries every read-1 start offset for overlap with the reversed read 2 and keeps the
        /// offset with the lowest mismatch fraction. Stitching needs at least 10 compared bases, a
        /// best fraction within 1 - ReadStitchMinimumMatch, and a runner-up more than 0.1 worse. A
        /// stitched pair is written as one merged read; otherwise read 1 and read 2 are written
        /// separately to the same sample writer.
        /// </summary>
        void StitchAndWriteRead(byte[][] calls, byte[][] scores, byte[][] calls2, byte[][] scores2, int clusterIndex,
            GenerateFastqFilesArguments arguments,
            int[] trimmedReadLengths, int[] trimmedReadLengths2,
            BoltRead read, int fastqSampleNumber, FloatPoint[] locs, bool [] passedFilters)
        {
            // Read stitching idea

            // At every starting offset from 0 to max(calls1.length,calls2.length)
            //  Compute read 1 / read 2 match rate
            //  If it meets criteria to be a match, compute similarity of call qualities
            // Keep track of best overlap start and total similarity of call qualities in overlapping bases

            int minimumOverlapForStitching = 10;
            // Margin between the best and the runner-up mismatch fractions. For example, a best of
            // 0.02 and a runner-up of 0.10 differ by only 0.08, so the pair is not stitched.
            float readOverlapFreedomFromRandomMatching = 0.1f;

            // Both ratios start at 1.0, so the first offset with enough compared bases becomes the
            // best. With only one such offset, the margin is 1.0 minus its fraction.
            int bestOverlapOffset = -1;
            float bestOverlapRatio = 1.0f;
            float runnerUpOverlapRatio = 1.0f;
            float bestOverlapScore = 0.0f;

            // Offset i is the read-1 cycle where the overlap begins. Read-1 cycle j is paired with
            // read-2 cycle k, counting back from read 2's last cycle.
            for (int i = 0; i < calls.Length; ++i)
            {
                int matchCount = 0;
                int mismatchCount = 0;
                int scoreSum = 0;

                int lengthOverlap = 0;

                // Example: two 150-cycle reads at i = 100 pair read-1 cycles 100..149 with read-2
                // cycles 149..100, giving up to 50 pairs.
                for (int j = i, k=calls2.Length-1; j < calls.Length && k>=0; ++j, --k)
                {
                    byte a = calls[j][clusterIndex];
                    // Only the low two bits select the base. A position counts only when each side
                    // has either nonzero base bits or a nonzero score, so zero-filled no-call
                    // cycles count as neither a match nor a mismatch.
                    a &= 0x3;
                    byte ab = calls2[k][clusterIndex];
                    ab &= 0x3;

                    byte sa, sb;
                    sa = scores[j][clusterIndex];
                    sb = scores2[k][clusterIndex];

                    if (a != 0 || sa != 0)
                    {
                        if (ab != 0 || sb != 0)
                        {
                            scoreSum += sa + sb;

                            // The bases match when they are complements, that is, when the 2-bit
                            // codes sum to 3 (A with T, C with G).
                            if ((a == 0 && ab == 3) || (a == 1 && ab == 2) || (a == 2 && ab == 1) || (a == 3 && ab == 0))
                                matchCount++;
                            else
                                mismatchCount++;

                            // Abandons this offset once mismatches exceed 3 and are more than
                            // twice the matches, for example 4 mismatches against 1 match.
                            if (mismatchCount > 3 && mismatchCount > matchCount * 2)
                                break;
                        }
                    }

                    ++lengthOverlap;
                }

                if (matchCount + mismatchCount >= minimumOverlapForStitching)
                {
                    // Example: 18 matches and 2 mismatches give mm = 0.1; a scoreSum of 1200 over
                    // 20 pairs gives ss = 1200 / 40 = 30, the mean score per base.
                    float mm = (float)mismatchCount / (float)(matchCount + mismatchCount);
                    float ss = (float)scoreSum / (float)(2 * (matchCount + mismatchCount));
                    // Ties on mismatch fraction go to the offset with the higher mean quality. The
                    // displaced best becomes the runner-up, so the runner-up is always the
                    // second-lowest fraction seen.
                    if (mm < bestOverlapRatio || (mm == bestOverlapRatio && ss > bestOverlapScore))
                    {
                        runnerUpOverlapRatio = bestOverlapRatio;
                        bestOverlapRatio = mm;
                        bestOverlapScore = ss;
                        bestOverlapOffset = i;
                    }
                    else if (mm < runnerUpOverlapRatio)
                        runnerUpOverlapRatio = mm;
                }
            }

            // With ReadStitchMinimumMatch at 0.9, a best mismatch fraction above 0.1 cancels
            // stitching.
            if (bestOverlapRatio > 1.0f - Config.ReadStitchMinimumMatch)
                bestOverlapOffset = -1;

            StringBuilder bases = new StringBuilder();
            StringBuilder quals = new StringBuilder();

            if (bestOverlapOffset != -1 && (runnerUpOverlapRatio - bestOverlapRatio) > readOverlapFreedomFromRandomMatching)
            {
                // The slot is the overlap length in read-1 cycles, at most calls.Length, which the
                // lane call's CycleCount + 1 sizing covers.
                OverlapHistogram[calls.Length - bestOverlapOffset]++; // record histogram

                // Read-1 cycles before the overlap are written unchanged; no-calls become 'N' with
                // '#'.
                for (int i = 0; i < bestOverlapOffset; ++i)
                {
                    int x = calls[i][clusterIndex];
                    char qc;

                    if (x == 0)
                    {
                        x = 4;
                        qc = '#';
                    }
                    else
                    {
                        x &= 0x3;
                        qc = (char)(scores[i][clusterIndex] + FASTQOffset);

                        TotalBases++;
                        if (scores[i][clusterIndex] >= 30)
                            TotalBasesQ30++;
                    }

                    bases.Append(Bases[x]);
                    quals.Append(qc);
                }

                // Overlap region: each read-1 cycle is merged with its mirrored read-2 cycle. When
                // the overlap is longer than read 2, index2 goes negative and only read 1 is used,
                // with q2 = 0.
                for (int i = bestOverlapOffset; i < calls.Length; ++i)
                {
                    int index2 = calls2.Length - 1 - (i - bestOverlapOffset);

                    int x = calls[i][clusterIndex];

                    x &= 0x3;
                    byte x2 = 0;
                    byte q2 = 0;

                    if (index2 >= 0)
                    {
                        x2 = calls2[index2][clusterIndex];
                        // Converts the read-2 base to its complement on the read-1 strand: 3 -
                        // code.
                        x2 = (byte)(0x3 - (x2 & 0x3));
                        q2 = scores2[index2][clusterIndex];
                    }

                    // we now have the first base and quality (x and qx) and the second base and quality (x2 and qx2)

                    byte qx = scores[i][clusterIndex];

                    // Stays 2 only when both scores are 0, giving an N with '#' (2 + 33).
                    byte qc = 2;

                    // Merge rules: both scores 0 give N. Agreeing bases, or one side with score 0,
                    // take the higher score and the base from the side with a score. A
                    // disagreement goes to the higher score, with ties to read 1.
                    if (qx == 0 && q2 == 0)
                    {
                        x = 4;
                    }
                    else if ((x & 0x3) == (x2 & 0x3) || qx == 0 || q2 == 0)
                    {
                        qc = Math.Max(qx, q2);
                        if (qx == 0)
                            x = x2;
                        x &= 0x3;
                    }
                    else
                    {
                        if (q2 > qx)
                        {
                            x = x2; qc = q2;
                        }
                        else
                            qc = qx;
                        x &= 0x3;
                    }

                    char qcc = (char)(qc + FASTQOffset);

                    // Every overlap base is counted here, including merged Ns, which can never
                    // reach Q30 with a score of 2.
                    TotalBases++;
                    if (qc >= 30)
                        TotalBasesQ30++;

                    bases.Append(Bases[x]);
                    quals.Append(qcc);
                }

                // Remaining read-2 cycles are written from the one just before the overlap down to
                // cycle 0, complemented. For example, 150/150 reads at offset 100 (overlap 50)
                // start at 150 - 51 = 99, giving 100 + 50 + 100 = 250 bases. An overlap longer
                // than read 2 makes the start negative, so nothing is added.
                for (int i = calls2.Length - (calls.Length - bestOverlapOffset + 1); i >= 0; --i)
                {
                    int x = calls2[i][clusterIndex];
                    char qc;

                    if (x == 0)
                    {
                        x = 4;
                        qc = '#';
                    }
                    else
                    {
                        x &= 0x3;
                        x = 0x3 - x;
                        qc = (char)(scores2[i][clusterIndex] + FASTQOffset);

                        TotalBases++;
                        if (scores2[i][clusterIndex] >= 30)
                            TotalBasesQ30++;
                    }

                    bases.Append(Bases[x]);
                    quals.Append(qc);
                }

                
                read.Bases = bases.ToString();
                // Index holds the demux sample number as text, not an index sequence.
                read.Index = fastqSampleNumber.ToString();
                read.IsFiltered = !passedFilters[clusterIndex];
                read.Qualities = quals.ToString();

                // Converts the location to an integer name. For example, X = 12.34 gives 123.4 +
                // 1000 + 0.5 = 1123.9, which truncates to 1123.
                int X0 = (int)(locs[clusterIndex].X * 10.0f + 1000.0f + 0.5);
                read.X = X0.ToString();
                int Y0 = (int)(locs[clusterIndex].Y * 10.0f + 1000.0f + 0.5);
                read.Y = Y0.ToString();

                // Reverse-complementing applies to the whole merged read, so stitched output
                // follows the same orientation option as single reads.
                if (arguments.ReverseComplement)
                    ReverseComplementRead(ref read);

                _fastqSampleWriters[fastqSampleNumber].WriteFastqEntry(read);
            }
            else
            {
                // just write both reads as-is
                OverlapHistogram[0]++; // record histogram

                // Unstitched pairs are written as two entries with ReadNum 1 and 2. Each is cut at
                // its own trimmed length when TrimAdapter is set; otherwise masked cycles show as
                // 'N'.
                read.ReadNum = 1;

                 for (int i = 0; i < calls.Length; ++i)
                 {
                     if (arguments.TrimAdapter)
                     {
                         if (trimmedReadLengths != null)
                         {
                             if (trimmedReadLengths[clusterIndex] <= i)
                                 break;
                         }
                     }

                    int x = calls[i][clusterIndex];
                    char qc;

                    if (x == 0)
                    {
                        x = 4;
                        qc = '#';
                    }
                    else
                    {
                        x &= 0x3;
                        qc = (char)(scores[i][clusterIndex] + FASTQOffset);

                        TotalBases++;
                        if (scores[i][clusterIndex] >= 30)
                            TotalBasesQ30++;
                    }

                    bases.Append(Bases[x]);
                    quals.Append(qc);
                }

                read.Bases = bases.ToString();
                read.Index = fastqSampleNumber.ToString();
                read.IsFiltered = !passedFilters[clusterIndex];
                read.Qualities = quals.ToString();
                int X1 = (int)(locs[clusterIndex].X * 10.0f + 1000.0f + 0.5);
                read.X = X1.ToString();
                int Y1 = (int)(locs[clusterIndex].Y * 10.0f + 1000.0f + 0.5);
                read.Y = Y1.ToString();

                if (arguments.ReverseComplement)
                    ReverseComplementRead(ref read);

                _fastqSampleWriters[fastqSampleNumber].WriteFastqEntry(read);

                // The builders are cleared so read 2 does not append to read 1's text.
                bases.Length = 0;
                quals.Length = 0;

                read.ReadNum = 2;

                // Read 2 is written in its sequenced orientation, not complemented, unlike its
                // role in the stitched path.
                for (int i = 0; i < calls2.Length; ++i)
                {
                     if (arguments.TrimAdapter)
                     {
                         if (trimmedReadLengths2 != null)
                         {
                             if (trimmedReadLengths2[clusterIndex] <= i)
                                 break;
                         }
                     }

                    int x = calls2[i][clusterIndex];
                    char qc;

                    if (x == 0)
                    {
                        x = 4;
                        qc = '#';
                    }
                    else
                    {
                        x &= 0x3;
                        qc = (char)(scores2[i][clusterIndex] + FASTQOffset);

                        TotalBases++;
                        if (scores2[i][clusterIndex] >= 30)
                            TotalBasesQ30++;
                    }

                    bases.Append(Bases[x]);
                    quals.Append(qc);
                }

                read.Bases = bases.ToString();
                read.Index = fastqSampleNumber.ToString();
                read.IsFiltered = !passedFilters[clusterIndex];
                read.Qualities = quals.ToString();
                int X2 = (int)(locs[clusterIndex].X * 10.0f + 1000.0f + 0.5);
                read.X = X2.ToString();
                int Y2 = (int)(locs[clusterIndex].Y * 10.0f + 1000.0f + 0.5);
                read.Y = Y2.ToString();

                if (arguments.ReverseComplement)
                    ReverseComplementRead(ref read);

                _fastqSampleWriters[fastqSampleNumber].WriteFastqEntry(read);
            }
        }

        /// <summary>
        /// Processes one tile in this order: filter flags, read-1 calls, optional read-2 calls,
        /// filter fix-ups, locations, control flags, demux assignments, adapter counts, and then
        /// writes in batches of 64 sample writers. All per-cluster arrays are indexed by the same
        /// cluster number, so every length check against clusterCount guards that alignment.
        /// </summary>
        void GenerateFastqFilesForTile(GenerateFastqFilesArguments arguments, string sourceIntensitiesFolder, string laneStub, int tileNumber,
            RunInfo rtaRunInfo, ushort oneSampleIndex, string baseCallsFolder, Dictionary<string,FastqSummary> fastqSummaries)
        {
            // Prints, for example, "GenerateFASTQ L001T1101R1".
            Console.WriteLine("GenerateFASTQ {0}T{1}R{2}", laneStub, tileNumber, _readNumber);

            string sourceLaneFolder = Path.Combine(sourceIntensitiesFolder, "BaseCalls");
            sourceLaneFolder = Path.Combine(sourceLaneFolder, laneStub);

            int runNumber = GetRunNumber(rtaRunInfo);

            // load reads
            string bclFilename = string.Format("s_{0}_{1}.bcl", arguments.LaneNumber, tileNumber);
            // -1 tells the first loader call to take the cluster count from its first bcl file.
            int clusterCount = -1;

            // load filter file

            bool[] filterLaneCounts = null;
            string filterFile = FileHelper.GetFilterFilePath(arguments.LaneNumber, tileNumber, sourceLaneFolder);
            if (File.Exists(filterFile))
                FileHelper.LoadFilterFile(filterFile, out filterLaneCounts);

            // This uses the config flag, while the bcl loader uses the arguments flag; a missing
            // filter is fatal unless the config flag is on.
            if (filterLaneCounts == null && !Config.ConvertMissingBCLsToNoCalls)
                throw new System.ApplicationException(string.Format("Error loading .filter file from {0} lane {1} tile {2}.", sourceIntensitiesFolder, arguments.LaneNumber, tileNumber));

            // load calls
            byte[][] calls;
            byte[][] scores;
            int[] trimmedReadLengths;
            int[] adapterLengths;

            LoadCallsAndScoresAndTrim(arguments.FirstCycle, arguments.CycleCount, ref clusterCount, sourceLaneFolder, bclFilename, arguments, filterLaneCounts,
                out calls, out scores, out trimmedReadLengths, out adapterLengths);

            // load read2 calls
            byte[][] calls2 = null;
            byte[][] scores2 = null;
            int[] trimmedReadLengths2 = null;
            int[] adapterLengths2;
            // FirstCycle2 of 0 means single-end, so calls2 stays null and the write loop uses the
            // single-read path.
            if (arguments.FirstCycle2 != 0)
                LoadCallsAndScoresAndTrim(arguments.FirstCycle2, arguments.CycleCount2, ref clusterCount, sourceLaneFolder, bclFilename, arguments, filterLaneCounts,
                    out calls2, out scores2, out trimmedReadLengths2, out adapterLengths2);

            // Done after loading calls because only then is clusterCount known for sizing the
            // all-pass array.
            if (filterLaneCounts == null)
            {
                OnError.Invoke(string.Format("Error loading .filter file from {0} lane {1} tile {2}; assuming all clusters passed filters",
                                        sourceIntensitiesFolder, arguments.LaneNumber, tileNumber));
                filterLaneCounts = new bool[clusterCount];
                for (int i = 0; i < filterLaneCounts.Length; ++i)
                    filterLaneCounts[i] = true;
            }

            // Filter flags that disagree with the cluster count are dropped, and all clusters are
            // then treated as passing.
            if (filterLaneCounts.Length != clusterCount)
            {
                OnError.Invoke(string.Format("Error: filter file at {0} has {1} entries, but we have {2} cluster locations.  Discarding filter information.",
                    filterFile, filterLaneCounts.Length, clusterCount));
                filterLaneCounts = new bool[clusterCount];
                for (int i = 0; i < filterLaneCounts.Length; ++i)
                    filterLaneCounts[i] = true;
            }

            FloatPoint[] locs = null;
            try
            {
                // Loaded after the calls because the fallback below needs clusterCount.
                locs = GetLocsForTile(sourceIntensitiesFolder, arguments.LaneNumber, tileNumber);
            }
            catch (Exception ex)
            {
                if (Config.ConvertMissingBCLsToNoCalls)
                {
                    OnError.Invoke(string.Format("Error loading cluster locations from {0} lane {1} tile {2}; using dummy locations to generate cluster names",
                                            sourceIntensitiesFolder, arguments.LaneNumber, tileNumber));
                    // Dummy locations are sized to the cluster count.
                    locs = GenerateDummyLocs(clusterCount);
                }
                else
                    throw new System.Exception(string.Format("Error loading cluster locations from {0} lane {1} tile {2}.", sourceIntensitiesFolder, arguments.LaneNumber, tileNumber), ex);
            }

            // Loaded files must match the bcl cluster count exactly; dummy locations always do.
            if (locs.Length != clusterCount)
                throw new Exception(string.Format("Error: cluster locations file for {0} lane {1} tile {2} has {3} entries, but we have {4} cluster locations",
                    sourceIntensitiesFolder, arguments.LaneNumber, tileNumber, locs.Length, clusterCount));

            // load control file

            ushort[] controlLane = null;

            // The control file name uses a four-digit tile, such as "s_1_0011.control"; a wrong
            // length is treated like a read failure.
            string controlFile = Path.Combine(sourceLaneFolder, string.Format("s_{0}_{1:D4}.control", arguments.LaneNumber, tileNumber));
            if (File.Exists(controlFile))
            {
                try
                {
                    controlLane = FileHelper.LoadControlFile(controlFile);
                    if (controlLane == null || controlLane.Length != clusterCount)
                        throw new ApplicationException("Wrong number of clusters in control file " + controlFile);
                }
                catch(Exception)
                {
                    if (Config.ConvertMissingBCLsToNoCalls)
                    {
                        // With the config flag set, a bad control file is dropped, so no reads are
                        // removed as controls for this tile.
                        OnError.Invoke("Failed reading control file: " + controlFile);
                        controlLane = null;
                    }
                    else
                        throw;
                }
            }

            // load/fixup demux file
            string demuxFile = IsisFilePaths.DemuxFilePath(arguments.WorkingRunFolder,arguments.LaneNumber,tileNumber, arguments.RunFolderNumber);

            ushort[] demuxLane = null;
            if (System.IO.File.Exists(demuxFile))
            {
                demuxLane = FileHelper.LoadDemultiplexFile(demuxFile);
                // A demux file of the wrong length is replaced by all zeros, sending every cluster
                // of the tile to the undetermined writer in slot 0.
                if (demuxLane.Length != clusterCount)
                {
                    OnError.Invoke(string.Format("Demux File {0} has {1} entries, but we have {2} clusters.",
                        demuxFile, demuxLane.Length, clusterCount));
                    demuxLane = new ushort[clusterCount];
                    for (int i = 0; i < clusterCount; ++i)
                        demuxLane[i] = 0;
                }
            }
            else
            {
                // Without a demux file, every cluster goes to oneSampleIndex, the first sample
                // mapped to this run folder and lane.
                demuxLane = new ushort[clusterCount];
                for (int i = 0; i < clusterCount; ++i)
                    demuxLane[i] = oneSampleIndex;
            }

            //write fastq out for this tile

            BoltRead read = new BoltRead();
            // A single BoltRead is reused for every cluster; only the per-cluster fields are
            // overwritten before each write.
            read.FlowcellID = rtaRunInfo.Run.Flowcell;
            read.InstrumentName = rtaRunInfo.Run.Instrument;
            read.Lane = arguments.LaneNumber.ToString();
            read.ReadNum = _readNumber;
            read.RunID = runNumber.ToString();
            read.Tile = tileNumber.ToString();

            // The threshold is the shorter of the shortest adapter and 12: adapters of 33 and 20
            // bases give 12, while a single 8-base adapter gives 8.
            int minAdapterLen = 0;

            if (arguments.Adapters != null && arguments.Adapters.Count > 0)
                minAdapterLen = Math.Min(arguments.Adapters.Select(x => x.Length).Min(), 12);

            // Runs before any filtering, so filtered and control clusters also count toward
            // AdapterCounts.
            for (int i = 0; i < clusterCount; ++i)
            {
                int sampleNumber = demuxLane[i];

                if (arguments.TrimAdapter && adapterLengths != null)
                {
                    if (adapterLengths[i] >= minAdapterLen)
                    {
                        if (!AdapterCounts.ContainsKey(sampleNumber))
                            AdapterCounts[sampleNumber] = 0;

                        AdapterCounts[sampleNumber]++;
                    }
                }
            }

            // Now loop over ranges of fastq files and write them out
            StringBuilder bases = new StringBuilder();
            StringBuilder quals = new StringBuilder();
            // Every cluster is scanned once per batch, but only the writers in that batch are
            // opened. For example, 150 samples give 151 writers, processed as 0–63, 64–127 and
            // 128–150 in three passes.
            for (int startSampleNumber = 0, sampleLen = _fastqSampleWriters.Length; startSampleNumber < sampleLen; startSampleNumber += 64)
            {
                int endSampleNumber = Math.Min(startSampleNumber + 64, sampleLen);

                // Open fastq files
                for (int sampleNumber = startSampleNumber; sampleNumber < endSampleNumber; ++sampleNumber)
                {
                    // Slot 0 is named after the undetermined sample. Any other sample is skipped,
                    // and its slot left null, when it has no entry for this run folder and lane.
                    if (_fastqSampleWriters[sampleNumber] == null)
                    {
                        string sampleName = AnalysisInfo.UndeterminedSample;
                        if (sampleNumber > 0)
                        {
                            SampleSheet.Sample s = _samples[sampleNumber - 1];
                            sampleName = FileCommon.GetStrictFilenameFriendlyName(s.Name);

                            string key = String.Format("{0}|{1}", arguments.SourceRunFolder, arguments.LaneNumber);
                            if (!s.RunFoldersAndLanes.ContainsKey(key))
                                continue;
                        }

                        // Example name: "SampleA_S3_L001_R1_001.fastq.gz" for sample 3, lane 1,
                        // read "R1" and run folder 1.
                        string fastqFilepath = Path.Combine(baseCallsFolder, string.Format("{0}_S{1}_L{2}_{3}_{4:D3}.fastq.gz",
                            sampleName, sampleNumber, arguments.LaneNumber.ToString("D3"),
                            arguments.ReadName, arguments.RunFolderNumber));

                        _fastqSampleWriters[sampleNumber] = new FastqWriter(fastqFilepath);
                    }
                }

                for (int i = 0; i < clusterCount; ++i)
                {
                    int sampleNumber = demuxLane[i];

                    // Summary entries are created for every cluster's sample and tile before the
                    // batch check, but NumberReadsRaw is incremented only within the cluster's own
                    // batch, so each cluster is counted once.
                    string summaryKey = string.Format("{0}_{1}", sampleNumber, tileNumber);
                    if (!fastqSummaries.ContainsKey(summaryKey))
                        fastqSummaries.Add(summaryKey, new FastqSummary());

                    if (sampleNumber < startSampleNumber || sampleNumber >= endSampleNumber)
                        continue;

                    fastqSummaries[summaryKey].NumberReadsRaw++;

                    // Filtered clusters are dropped only when RemoveFilteredReads is set. Control
                    // clusters are always dropped when a control file was loaded, and
                    // NumberReadsPF excludes them because it is counted after this check.
                    if (arguments.RemoveFilteredReads && filterLaneCounts[i] == false)
                        continue;

                    if (controlLane != null && controlLane[i] > 0) // remove control reads
                        continue;

                    if (filterLaneCounts[i])
                        fastqSummaries[summaryKey].NumberReadsPF++;

                    // make FASTQ entry for this read
                    bases.Length = 0; quals.Length = 0;

                    // With read 2 loaded, each cluster goes through stitching, which writes one or
                    // two entries itself.
                    if (calls2 != null)
                    {
                        StitchAndWriteRead(calls, scores, calls2, scores2, i, arguments,
                            trimmedReadLengths, trimmedReadLengths2, read, sampleNumber, locs, filterLaneCounts);
                    }
                    else
                    {
                        // When TrimAdapter is set the read ends at its trimmed length; otherwise
                        // all cycles are written and masked cycles appear as 'N' with '#', because
                        // masking zeroes the call bytes.
                        for (int cycleNumber = 0; cycleNumber < calls.Length; ++cycleNumber)
                        {
                            if (arguments.TrimAdapter)
                            {
                                if (trimmedReadLengths != null)
                                {
                                    if (trimmedReadLengths[i] <= cycleNumber)
                                        break;
                                }
                            }

                            int x = calls[cycleNumber][i];
                            char qc;
                            if (x == 0)
                            {
                                x = 4;
                                qc = '#';
                            }
                            else
                            {
                                x &= 0x3;
                                qc = (char)(scores[cycleNumber][i] + FASTQOffset);

                                TotalBases++;
                                if (scores[cycleNumber][i] >= 30)
                                    TotalBasesQ30++;
                            }

                            bases.Append(Bases[x]);
                            quals.Append(qc);
                        }

                        read.Bases = bases.ToString();
                        read.Index = demuxLane[i].ToString();
                        read.IsFiltered = !filterLaneCounts[i];
                        read.Qualities = quals.ToString();
                        int X = (int)(locs[i].X * 10.0f + 1000.0f + 0.5);
                        read.X = X.ToString();
                        int Y = (int)(locs[i].Y * 10.0f + 1000.0f + 0.5);
                        read.Y = Y.ToString();

                        if (arguments.ReverseComplement)
                            ReverseComplementRead(ref read);

                        _fastqSampleWriters[sampleNumber].WriteFastqEntry(read);
                    }
                } // per cluster

                // With 64 or fewer writers, files stay open across tiles and are closed by the
                // lane method's finally block; with more, each batch is closed before the next is
                // opened.
                if (sampleLen > 64)
                {
                    // Close fastq files
                    for (int sampleNumber = startSampleNumber; sampleNumber < endSampleNumber; ++sampleNumber)
                    {
                        if (_fastqSampleWriters[sampleNumber] != null)
                        {
                            _fastqSampleWriters[sampleNumber].Close();
                            _fastqSampleWriters[sampleNumber] = null;
                        }
                    }
                }
            } // per sample range

        }

        /// <summary>
        /// Combined-file mode: one lane-wide filter file and location set are sliced per tile using
        /// a running cluster offset, with tiles taken in .bci order. Only FirstCycle and CycleCount
        /// are used, so there is no stitching here.
        /// </summary>
        void GenerateFastqFilesForBigBcl(GenerateFastqFilesArguments arguments, string sourceIntensitiesFolder, string laneStub,
            int[] IndexTileNumbers, int[] IndexClusterCounts,
            RunInfo rtaRunInfo, ushort oneSampleIndex, string baseCallsFolder, Dictionary<string, FastqSummary> fastqSummaries)
        {
            Console.WriteLine("GenerateFASTQ {0}R{1} from combined bcl file", laneStub, _readNumber);

            string sourceLaneFolder = Path.Combine(sourceIntensitiesFolder, "BaseCalls"); // used to hold .bci,.bcl.bgzf,.filter,.control
            sourceLaneFolder = Path.Combine(sourceLaneFolder, laneStub);

            int runNumber = GetRunNumber(rtaRunInfo);

            // load .bci reads - bases 
            byte[][] calls;
            byte[][] scores;
            int[] trimmedReadLengths;

            int[] adapterLengths;

            // One filter file covers the whole lane, such as "s_1.filter", with tiles stored in
            // index order.
            string filterFile = Path.Combine(sourceLaneFolder, string.Format("s_{0}.filter", arguments.LaneNumber));

            bool[] filterLaneCounts;
            FileHelper.LoadFilterFile(filterFile, out filterLaneCounts);

            // When the shared s.locs exists the flag is cleared, so that array is used whole for
            // every tile and the count check below is skipped. When the per-lane file is used, it
            // is sliced per tile.
            bool foundLocsFile = true;
            string locsFile = Path.Combine(sourceIntensitiesFolder, "s.locs"); // modern locs
            FloatPoint[] locs = null;

            if (System.IO.File.Exists(locsFile))
            {
                locs = FloatPoint.LoadLocations(locsFile);
                foundLocsFile = false;
            }
            else
            {
                // Path.Combine with three parts gives Intensities/L001/s_1.locs.
                locsFile = Path.Combine(sourceIntensitiesFolder, laneStub, string.Format("s_{0}.locs", arguments.LaneNumber)); // modern locs limited to the lane
                locs = FloatPoint.LoadLocations(locsFile);
            }

            // On a mismatch, with conversion allowed, dummy locations are sized to the lane's
            // total cluster count so the per-tile slicing still works.
            if (foundLocsFile && filterLaneCounts.Length != locs.Length)
            {
                string m = string.Format("Error: filter file and locations don't have matching record counts.  {0} PF flags, {1} cluster locations",
                    filterLaneCounts.Length, locs.Length);
                if (!Config.ConvertMissingBCLsToNoCalls)
                    throw new Exception(m);
                else
                {
                    OnError.Invoke(m);
                    locs = GenerateDummyLocs(filterLaneCounts.Length);
                }
            }

            // Example: tiles of 500 and 700 clusters use filter and location entries 0..499 and
            // then 500..1199.
            int originalClusterOffset = 0; // we are walking this file, making several fastq files out along the way

            for (int index = 0; index < IndexTileNumbers.Length; ++index)
            {
                Console.WriteLine("Tile number {0} ({1}/{2})", IndexTileNumbers[index], index + 1, IndexTileNumbers.Length);

                int tileNumber = IndexTileNumbers[index];
                int clusterCount = IndexClusterCounts[index];

                bool[] passedFilters = new bool[clusterCount];
                // Array.Copy throws when the lane filter has fewer entries than offset +
                // clusterCount.
                System.Array.Copy(filterLaneCounts, originalClusterOffset, passedFilters, 0, clusterCount);

                // Calls are loaded before the tile-limit check so that each cycle's bookmark moves
                // past the skipped tile; skipping the load would make the next tile read this
                // tile's clusters.
                LoadCallsAndScoresAndTrimBigBcl(index, arguments.FirstCycle, arguments.CycleCount, IndexTileNumbers, IndexClusterCounts, sourceLaneFolder, arguments, passedFilters,
                    out calls, out scores, out trimmedReadLengths, out adapterLengths);

                // Skipped tiles still advance the offset so later tiles slice the right filter and
                // location entries.
                if (arguments.LimitTileNumbers != null && !arguments.LimitTileNumbers.Contains(tileNumber))
                {
                    originalClusterOffset += clusterCount;
                    continue;
                }

               FloatPoint[] tileLocs = null;

                // Per-lane locations are sliced for this tile; the shared s.locs array is used
                // whole.
                if (foundLocsFile)
                {
                    tileLocs = new FloatPoint[clusterCount];
                    System.Array.Copy(locs, originalClusterOffset, tileLocs, 0, clusterCount);
                }
                else
                    tileLocs = locs;

                // load control file

                ushort[] controlLane = null;

                // Unlike the per-tile path, control and demux arrays here are loaded without
                // checking their length against the tile's cluster count.
                string controlFile = Path.Combine(sourceLaneFolder, string.Format("s_{0}_{1:D4}.control", arguments.LaneNumber, tileNumber));
                if (File.Exists(controlFile))
                {
                    controlLane = FileHelper.LoadControlFile(controlFile);
                }

                // load/fixup demux file
                string demuxFile = IsisFilePaths.DemuxFilePath(arguments.WorkingRunFolder, arguments.LaneNumber, tileNumber, arguments.RunFolderNumber);

                ushort[] demuxLane = null;
                if (System.IO.File.Exists(demuxFile))
                {
                    demuxLane = FileHelper.LoadDemultiplexFile(demuxFile);
                }
                else
                {
                    // With no demux file, every cluster of the tile goes to oneSampleIndex.
                    demuxLane = new ushort[passedFilters.Length];
                    for (int i = 0; i < passedFilters.Length; ++i)
                        demuxLane[i] = oneSampleIndex;
                }

                //write fastq out for this tile

                BoltRead read = new BoltRead();
                read.FlowcellID = rtaRunInfo.Run.Flowcell;
                read.InstrumentName = rtaRunInfo.Run.Instrument;
                read.Lane = arguments.LaneNumber.ToString();
                read.ReadNum = _readNumber;
                read.RunID = runNumber.ToString();
                read.Tile = tileNumber.ToString();

                int minAdapterLen = 0;

                if (arguments.Adapters != null && arguments.Adapters.Count > 0)
                    minAdapterLen = Math.Min(arguments.Adapters.Select(x => x.Length).Min(), 12);

                // Counts adapters before filtering, the same as in the per-tile path.
                for (int i = 0; i < passedFilters.Length; ++i)
                {
                    int sampleNumber = demuxLane[i];

                    if (arguments.TrimAdapter && adapterLengths != null)
                    {
                        if (adapterLengths[i] >= minAdapterLen)
                        {
                            if (!AdapterCounts.ContainsKey(sampleNumber))
                                AdapterCounts[sampleNumber] = 0;

                            AdapterCounts[sampleNumber]++;
                        }
                    }
                }

                // Now loop over ranges of fastq files and write them out
                StringBuilder bases = new StringBuilder();
                StringBuilder quals = new StringBuilder();
                // Same 64-writer batching as in the per-tile path; see GenerateFastqFilesForTile.
                for (int startSampleNumber = 0, sampleLen = _fastqSampleWriters.Length; startSampleNumber < sampleLen; startSampleNumber += 64)
                {
                    int endSampleNumber = Math.Min(startSampleNumber + 64, sampleLen);

                    // Open fastq files
                    for (int sampleNumber = startSampleNumber; sampleNumber < endSampleNumber; ++sampleNumber)
                    {
                        if (_fastqSampleWriters[sampleNumber] == null)
                        {
                            string sampleName = AnalysisInfo.UndeterminedSample;
                            if (sampleNumber > 0)
                            {
                                SampleSheet.Sample s = _samples[sampleNumber - 1];
                                sampleName = FileCommon.GetStrictFilenameFriendlyName(s.Name);

                                string key = String.Format("{0}|{1}", arguments.SourceRunFolder, arguments.LaneNumber);
                                if (!s.RunFoldersAndLanes.ContainsKey(key))
                                    continue;
                            }

                            string fastqFilepath = Path.Combine(baseCallsFolder, string.Format("{0}_S{1}_L{2}_{3}_{4:D3}.fastq.gz",
                                sampleName, sampleNumber, arguments.LaneNumber.ToString("D3"),
                                arguments.ReadName, arguments.RunFolderNumber));

                            _fastqSampleWriters[sampleNumber] = new FastqWriter(fastqFilepath);
                        }
                    }

                    for (int i = 0; i < passedFilters.Length; ++i)
                    {
                        int sampleNumber = demuxLane[i];

                        string summaryKey = string.Format("{0}_{1}", sampleNumber, tileNumber);
                        if (!fastqSummaries.ContainsKey(summaryKey))
                            fastqSummaries.Add(summaryKey, new FastqSummary());

                        // NumberReadsRaw is counted only in the cluster's own batch, so each
                        // cluster is counted once.
                        if (sampleNumber < startSampleNumber || sampleNumber >= endSampleNumber)
                            continue;

                        fastqSummaries[summaryKey].NumberReadsRaw++;

                        if (arguments.RemoveFilteredReads && passedFilters[i] == false)
                            continue;

                        if (controlLane != null && controlLane[i] > 0) // remove control reads
                            continue;

                        if (passedFilters[i])
                            fastqSummaries[summaryKey].NumberReadsPF++;

                        // make FASTQ entry for this read
                        bases.Length = 0; quals.Length = 0;
                        for (int cycleNumber = 0; cycleNumber < calls.Length; ++cycleNumber)
                        {
                            // Reads are cut at their trimmed length only when TrimAdapter is set;
                            // otherwise masked cycles print as 'N'.
                            if (arguments.TrimAdapter && trimmedReadLengths != null)
                            {
                                if (trimmedReadLengths[i] <= cycleNumber)
                                    break;
                            }

                            int x = calls[cycleNumber][i];
                            char qc;
                            if (x == 0)
                            {
                                x = 4;
                                qc = '#';
                            }
                            else
                            {
                                x &= 0x3;
                                qc = (char)(scores[cycleNumber][i] + FASTQOffset);

                                TotalBases++;
                                if (scores[cycleNumber][i] >= 30)
                                    TotalBasesQ30++;
                            }

                            bases.Append(Bases[x]);
                            quals.Append(qc);
                        }

                        read.Bases = bases.ToString();
                        read.Index = demuxLane[i].ToString();
                        read.IsFiltered = !passedFilters[i];
                        read.Qualities = quals.ToString();

                        // Uses the per-tile slice, or the whole shared array, as chosen above.
                        int X = (int)(tileLocs[i].X * 10.0f + 1000.0f + 0.5);
                        read.X = X.ToString();
                        int Y = (int)(tileLocs[i].Y * 10.0f + 1000.0f + 0.5);
                        read.Y = Y.ToString();

                        if (arguments.ReverseComplement)
                            ReverseComplementRead(ref read);

                        _fastqSampleWriters[sampleNumber].WriteFastqEntry(read);
                    } // per cluster

                    // Writers are closed after each batch only when there are more than 64 of
                    // them.
                    if (sampleLen > 64)
                    {
                        // Close fastq files
                        for (int sampleNumber = startSampleNumber; sampleNumber < endSampleNumber; ++sampleNumber)
                        {
                            if (_fastqSampleWriters[sampleNumber] != null)
                            {
                                _fastqSampleWriters[sampleNumber].Close();
                                _fastqSampleWriters[sampleNumber] = null;
                            }
                        }
                    }
                } // per sample range

                // Advances past this tile so the next tile's filter and location slices line up.
                originalClusterOffset += clusterCount;
            } // per tile

            Console.WriteLine(">>>GenerateFastqFilesForBigBcl complete");
        }

        /// <summary>
        /// Stores the sheet, then runs the same path as the list overload.
        /// </summary>
        public void GenerateSampleFastqFilesForLane(GenerateFastqFilesArguments arguments, SampleSheet sheet)
        {
            _sheet = sheet;
            GenerateSampleFastqFilesForLane(arguments, sheet.Samples);
        }

        /// <summary>
        /// Entry point for one lane and one read. It resets read state and histograms, chooses
        /// between combined-file and per-tile modes, writes the stitching and summary files, and
        /// closes every writer even after an exception.
        /// </summary>
        public void GenerateSampleFastqFilesForLane(GenerateFastqFilesArguments arguments, List<SampleSheet.Sample> samples)
        {
            RunInfo rtaRunInfo = arguments.RTARunInfo;
            // ReadName must be one letter followed by an integer: "I1" is index read 1 and "R2" is
            // read 2, while a name like "Read1" makes int.Parse throw.
            _isIndexRead = arguments.ReadName.StartsWith("I");
            _readNumber = int.Parse(arguments.ReadName.Substring(1));

            int numberOfSamples = samples.Count;

            _basesMasked = 0;
            // Reset for every lane call, so the masking-start histogram covers only this lane and
            // read.
            this.TrimmedLengths = new long[arguments.CycleCount+1];
            _samples = samples;

            string laneStub = string.Format("L{0:D3}", arguments.LaneNumber);

            string sourceIntensitiesFolder = Path.Combine(arguments.SourceRunFolder, "Data");
            sourceIntensitiesFolder = Path.Combine(sourceIntensitiesFolder, "Intensities");

            string sourceLaneFolder = Path.Combine(sourceIntensitiesFolder, "BaseCalls");
            sourceLaneFolder = Path.Combine(sourceLaneFolder, laneStub);

            // The presence of the lane's .bci file chooses combined-file mode; its tile order then
            // drives processing.
            string bciFile = Path.Combine(sourceLaneFolder, string.Format("s_{0}.bci", arguments.LaneNumber));
            int[] IndexTileNumbers = null;
            int[] IndexClusterCounts = null;
            List<int> tileNumbers;

            if (File.Exists(bciFile))
            {
                FileHelper.LoadBCIFile(bciFile, out IndexTileNumbers, out IndexClusterCounts);
                tileNumbers = IndexTileNumbers.ToList();
            }
            else
                tileNumbers = GetTileNumbers(sourceLaneFolder, arguments.LaneNumber);

            // Every requested tile must exist, or this throws; the list is then reduced to the
            // requested tiles, keeping their original order.
            if (arguments.LimitTileNumbers != null)
            {
                foreach (int limitTilenumber in arguments.LimitTileNumbers)
                {
                    if (!tileNumbers.Contains(limitTilenumber))
                        throw new Exception(string.Format("Error: No bcl files seen for requested tile L{0}T{1} - provide base calls, or correct (or remove) tile selection to run analysis", arguments.LaneNumber, limitTilenumber));
                }

                List<int> oldTileNumbers = tileNumbers;
                tileNumbers = new List<int>();

                foreach (int checkNumber in oldTileNumbers)
                {
                    if (arguments.LimitTileNumbers.Contains(checkNumber))
                        tileNumbers.Add(checkNumber);
                }

            }

            // One extra slot for the undetermined sample at index 0.
            _fastqSampleWriters = new FastqWriter[numberOfSamples + 1];

            bool containsFastqsForLane = false;
            ushort oneSampleIndex = 0;
            // The first sample mapped to this run folder and lane becomes the default demux value
            // when a tile has no demux file.
            foreach (SampleSheet.Sample s in samples)
            {
                string key = String.Format("{0}|{1}", arguments.SourceRunFolder, arguments.LaneNumber);
                if (s.RunFoldersAndLanes.ContainsKey(key))
                {
                    containsFastqsForLane = true;
                    oneSampleIndex = (ushort)s.Index;
                    break;
                }
            }
            // If no sample is mapped to this lane, nothing is written and no files are created.
            if (!containsFastqsForLane)
                return;

            if (arguments.RunFolderNumber > 1)
                OnLog.Invoke(string.Format("Building FASTQ file(s) for lane {0}, read {1} from {2}", arguments.LaneNumber, arguments.ReadName, arguments.SourceRunFolder));
            else
                OnLog.Invoke(string.Format("Building FASTQ file(s) for lane {0}, read {1}", arguments.LaneNumber, arguments.ReadName));

            // used for stitching summary
            OverlapHistogram = new int[arguments.CycleCount + 1];

            Dictionary<string, FastqSummary> fastqSummaries = new Dictionary<string, FastqSummary>();
            // Lets the finally block raise close errors only when the main work succeeded, so an
            // earlier exception is not replaced.
            bool completed = false;

            try
            {
                // IndexTileNumbers is set only when the .bci file was loaded; combined mode checks
                // LimitTileNumbers itself instead of using the filtered tile list.
                if (IndexTileNumbers != null)
                {
                    GenerateFastqFilesForBigBcl(arguments, sourceIntensitiesFolder, laneStub, IndexTileNumbers, IndexClusterCounts, rtaRunInfo, 
                        oneSampleIndex, arguments.BaseCallsFolder, fastqSummaries);
                }
                else
                {
                    foreach(int tileNumber in tileNumbers)
                        GenerateFastqFilesForTile(arguments, sourceIntensitiesFolder, laneStub, tileNumber, rtaRunInfo, oneSampleIndex, arguments.BaseCallsFolder, fastqSummaries);
                }
    
                // used for stitching summary
                if(arguments.CycleCount2 > 0)
                {
                    // Written only for paired runs: one row per overlap length from 0 to
                    // CycleCount, with row 0 counting unstitched pairs.
                    string overlapHisto = Path.Combine(arguments.BaseCallsFolder,string.Format("StitchingSummaryF{0}L{1}.txt", arguments.RunFolderNumber, arguments.LaneNumber));
                    using(StreamWriter s = new StreamWriter(overlapHisto))
                    {
                        s.WriteLine("OverlapLength\tCount\t");

                        for(int i=0; i <  OverlapHistogram.Length; ++i)
                        {
                            s.WriteLine("{0}\t{1}\t",i, OverlapHistogram[i]);
                        }
                    }
                }

                // Only the read-1 pass saves the per-sample, per-tile raw and PF counts; other
                // reads build the dictionary but do not save it.
                if (this._readNumber == 1)
                {
                    string fastqSummaryPath = Path.Combine(arguments.BaseCallsFolder, string.Format("FastqSummaryF{0}L{1}.txt", arguments.RunFolderNumber, arguments.LaneNumber));
                    WriteFastqSummary(fastqSummaryPath, fastqSummaries);
                }
                completed = true;
            }
            finally
            {
                // Closes any writers still open, even after a failure; close errors are collected so
                // every writer gets its turn.
                Exception closeError = null;
                // Runs through slot numberOfSamples inclusive, because the array has one extra
                // slot for the undetermined sample.
                for (int sampleNumber = 0; sampleNumber <= numberOfSamples; ++sampleNumber)
                {
                    if(_fastqSampleWriters[sampleNumber] != null)
                    {
                        try
                        {
                            _fastqSampleWriters[sampleNumber].Close();
                        }
                        catch (Exception ex)
                        {
                            if (closeError == null)
                                closeError = ex;
                        }
                        // The slot is cleared even when Close fails, so a later lane call starts
                        // with a fresh array.
                        _fastqSampleWriters[sampleNumber] = null;
                    }
                }
                // Only the first close error is kept and wrapped.
                if (completed && closeError != null)
                    throw new IOException("Error closing FASTQ output file", closeError);
            }

        }

        /// <summary>
        /// Writes a header line and then one row per "sample_tile" key, sorted by tile and then
        /// sample through SortedTileSample. The file is overwritten, not appended.
        /// </summary>
        public static void WriteFastqSummary(string summaryFilePath, Dictionary<string, FastqSummary> fastqSummaries)
        {
            using(StreamWriter writer = new StreamWriter(summaryFilePath,false ))
            {
                writer.WriteLine("SampleNumber\tTile\tNumberOfReadsRaw\tNumberOfReadsPF");

                List<SortedTileSample> orderedTileKeys = new List<SortedTileSample>();
                foreach (string key in fastqSummaries.Keys)
                    orderedTileKeys.Add(new SortedTileSample(key));

                orderedTileKeys.Sort();

                foreach(SortedTileSample sample in orderedTileKeys)
                {
                    writer.WriteLine(string.Format("{0}\t{1}\t{2}\t{3}", sample.SampleNumber, sample.TileNumber,
                        fastqSummaries[sample.Key].NumberReadsRaw, fastqSummaries[sample.Key].NumberReadsPF));
                }
            }
        }

        /// <summary>
        /// Reads the format written by WriteFastqSummary back into "sample_tile" keyed entries.
        /// Lines with a wrong field count or non-numeric fields are reported and skipped, and a
        /// repeated key keeps the last line.
        /// </summary>
        public static Dictionary<string, FastqSummary> LoadFastqSummary(string summaryFilePath, ErrorHandler onError)
        {
             Dictionary<string, FastqSummary> fastqSummaries = new Dictionary<string,FastqSummary>();

             using(StreamReader reader = new StreamReader(summaryFilePath))
             {
                 string line = string.Empty;
                 while ((line = reader.ReadLine()) != null)
                 {
                     // Any line beginning with "SampleNumber" is treated as the header and
                     // skipped.
                     if (line.StartsWith("SampleNumber"))
                         continue;// column heads

                     string[] fields = line.Split(new char[] { '\t' });
                     int sampleNumber = 0, tileNumber = 0;
                     Int64 numberOfReadsRaw = 0, numberOfReadsPF = 0;

                     // Exactly four tab-separated fields are needed, so a line with a trailing tab
                     // yields five fields and is rejected.
                     if (fields.Length != 4 || !Int32.TryParse(fields[0], out sampleNumber) ||
                         !Int32.TryParse(fields[1], out tileNumber) ||
                         !Int64.TryParse(fields[2], out numberOfReadsRaw) ||
                         !Int64.TryParse(fields[3], out numberOfReadsPF))
                     {
                         onError.Invoke(string.Format("Summary file at {0} has invalid line '{1}'", summaryFilePath, line.Trim()));
                     }
                     else
                     {
                         string key = string.Format("{0}_{1}", sampleNumber, tileNumber);
                         FastqSummary fsum = new FastqSummary();
                         fsum.NumberReadsRaw = numberOfReadsRaw;
                         fsum.NumberReadsPF = numberOfReadsPF;

                         fastqSummaries[key] = fsum;
                     }
                 }
             }
             return fastqSummaries;
        }

        /// <summary>
        /// Get tile numbers stored in the given path.  Uses the lane's .bci file if present; otherwise it is expected to have
        /// sub folders for cycles, i.e. {laneFolder}/C1.1/ and files in s_{LaneNumber}_{TileNumber}.bcl|s_{LaneNumber}_{TileNumber}.bcl.gz
        /// </summary>
        List<int> GetTileNumbers(string laneFolder, int LaneNumber)
        {
            // Tile numbers come from the .bci index when present; otherwise they come from the
            // file names in the cycle-1 folder.
            List<int> tileNumbers = new List<int>();
            // Group 2 captures the tile; the lane in group 1 is not compared against LaneNumber.
            Regex filenamePattern = new Regex(@"^s_(\d+)_(\d+).bcl$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            Regex compressedFilenamePattern = new Regex(@"^s_(\d+)_(\d+).bcl.gz$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            string bciFile = Path.Combine(laneFolder, string.Format("s_{0}.bci", LaneNumber));
            if (File.Exists(bciFile))
            {
                int[] IndexTileNumbers, IndexClusterCounts;
                FileHelper.LoadBCIFile(bciFile, out IndexTileNumbers, out IndexClusterCounts);
                tileNumbers = IndexTileNumbers.ToList();
            }
            else
            {
                // Only C1.1 is scanned, so a tile with no cycle-1 file is not listed even if later
                // cycles exist.
                string cycle1Path = Path.Combine(laneFolder, string.Format("C1.1"));

                foreach (string file in Directory.GetFiles(cycle1Path))
                {
                    Match match = filenamePattern.Match(Path.GetFileName(file));
                    if (!match.Success)
                    {
                        match = compressedFilenamePattern.Match(Path.GetFileName(file));
                        if (!match.Success)
                            continue;
                    }

                    tileNumbers.Add(int.Parse(match.Groups[2].Value));
                }
            }
            // Returned in ascending tile order.
            tileNumbers.Sort();
            return tileNumbers;
        }

        /// <summary>
        /// For each cluster, walks back from the last cycle to minimumTrimmedReadLength, adding
        /// (threshold - score) to a running balance. It stops once the balance goes negative and
        /// cuts the read at the cycle where the balance peaked. Example: 10 cycles, minimum 5,
        /// threshold 15, scores at cycles 9..5 of 2, 5, 20, 30, 30 give balances 13, 23, 18, 3,
        /// -12, so the peak at cycle 8 trims the read to 8 and adds 2 to the total.
        /// </summary>
        public static long TrimReadsByQualityScores(byte[][] calls, byte[][] scores, int minimumTrimmedReadLength, int readTrimQualityScoreLevel, int[] trimmedLengths)
        {
            long totalTrimmedLength = 0;
            int clusterCount = calls[0].Length;
            int cycleCount = calls.Length;

            for (int clusterIndex = 0; clusterIndex < clusterCount; ++clusterIndex)
            {
                int balance = 0;
                int minBalance = 0;
                int minBalanceOffset = 0;

                // Never looks below minimumTrimmedReadLength, so quality trimming cannot shorten a
                // read past that length.
                for (int cycle = cycleCount - 1; cycle >= minimumTrimmedReadLength; --cycle)
                {
                    balance += readTrimQualityScoreLevel - scores[cycle][clusterIndex];

                    if (cycle >= minimumTrimmedReadLength)
                    {
                        if (balance < 0)
                            break;

                        // Only a strictly higher balance moves the cut, so the latest cycle
                        // reaching the peak is kept.
                        if (balance > minBalance)
                        {
                            minBalance = balance;
                            minBalanceOffset = cycle;
                        }
                    }
                }

                // An offset of 0 means the balance never rose above 0, so the read keeps its
                // length.
                if (minBalanceOffset > 0)
                {
                    trimmedLengths[clusterIndex] = Math.Min(trimmedLengths[clusterIndex], minBalanceOffset);
                    totalTrimmedLength += (cycleCount - minBalanceOffset);
                }
            }

            return totalTrimmedLength;
        }

        /// <summary>
        /// Encodes adapters with the same 2-bit codes as the calls (A 0, C 1, G 2, T 3) so they can
        /// be compared against the low two bits of each call byte.
        /// </summary>
        public static byte[][] BinarizeAdapterCalls(List<string> adapters)
        {
            byte[][] adapterCalls = new byte[adapters.Count][];
            for (int i = 0; i < adapters.Count; ++i)
            {
                string s = adapters[i];

                adapterCalls[i] = new byte[s.Length];

                for (int j = 0; j < s.Length; ++j)
                {
                    char c = s[j];
                    switch (c)
                    {
                        case 'A':
                        case 'a':
                            adapterCalls[i][j] = 0;
                            break;

                        case 'C':
                        case 'c':
                            adapterCalls[i][j] = 1;
                            break;

                        case 'G':
                        case 'g':
                            adapterCalls[i][j] = 2;
                            break;

                        case 'T':
                        case 't':
                            adapterCalls[i][j] = 3;
                            break;

                        // Any other character, including 'N', makes the whole adapter list
                        // invalid.
                        default:
                            throw new Exception(String.Format("Error - invalid adapter character '{0}'", s[j]));
                    }
                }
            }

            return adapterCalls;
        }

        /// <summary>
        /// For each cluster, or each passing cluster when passedFilters is given, finds the
        /// earliest cycle where any adapter matches at the configured stringency. It then zeroes
        /// the calls from there, records the adapter length and sets the trimmed length. It also
        /// fills the TrimmedLengths histogram and returns the number of zeroed bases.
        /// </summary>
        public long MaskAdapterSequence(byte[][] calls, int minimumTrimmedReadLength, List<string> adapters, bool[] passedFilters, int[] trimmedReadLengths,int[] adapterLengths)
        {
            int clusterCount = calls[0].Length;
            int cycleCount = calls.Length;

            long totalNumberOfMaskedBases = 0;

            // No adapters means nothing is masked and TrimmedLengths is not updated.
            if (adapters.Count == 0)
                return 0;

            byte[][] adapterCalls = BinarizeAdapterCalls(adapters);

            int numberOfChangedReadsForShortLength = 0;

            for(int i=0; i < clusterCount; ++i)
            {
                // Non-passing clusters are skipped entirely, including the TrimmedLengths
                // histogram update.
                if (!(passedFilters == null || passedFilters[i]))
                    continue;

                int bestStartCycleForMasking = -1;
                for (int j = 0; j < adapters.Count; ++j)
                {
                    string adapter = adapters[j];
                    // k runs to the last cycle, so an adapter cut off at the read end still
                    // matches. At k = cycleCount - 1 only one base is compared, and a single
                    // matching base gives a ratio of 1.
                    for (int k = 0; k < cycleCount; ++k)
                    {
                        // see if adapter matches part or all of read here
                        int matchCount = 0;
                        int mismatchCount = 0;

                        // Example: a 33-base adapter at k = 140 of 150 cycles is compared over 10
                        // bases only.
                        int comparisonLength = Math.Min(adapter.Length, cycleCount - k);
                        for (int adapterOffset = 0; adapterOffset < comparisonLength; ++adapterOffset)
                        {
                            // A zero call byte counts as neither a match nor a mismatch, so
                            // already-masked or missing cycles do not block a match.
                            if (calls[k + adapterOffset][i] == 0)
                                continue;//valid convention that we don't know what base was called; don't consider match or mismatch

                            if ((calls[k + adapterOffset][i] & 0x3) == adapterCalls[j][adapterOffset])
                                matchCount++;
                            else
                                mismatchCount++;

                            // Gives up once there are at least 2 mismatches and more mismatches
                            // than matches, such as 2 against 1.
                            if (mismatchCount > 1 && mismatchCount > matchCount)
                                break;// give up - unlikely to get enough matches
                        }

                        // Example: 9 matches and 1 mismatch give 0.9, which passes a stringency of
                        // 0.9; at least one real match is required.
                        if (matchCount > 0 && (((float)matchCount) / (matchCount + mismatchCount)) >= Config.AdapterTrimmingStringency)
                        {
                            // Only the first matching cycle per adapter is kept, and across
                            // adapters the earliest start wins.
                            bestStartCycleForMasking = bestStartCycleForMasking == -1 ? k : Math.Min(bestStartCycleForMasking, k);
                            break;
                        }
                    }
                }

               // startMasking stays at cycleCount when no adapter is found, so the histogram slot
               // at cycleCount counts adapter-free reads.
               int startMasking = cycleCount;

               if (bestStartCycleForMasking > -1)
                {
                    startMasking = bestStartCycleForMasking;

                    // The adapter length runs from the match start to the read end: a 150-cycle
                    // read with a match at cycle 120 gives 30.
                    adapterLengths[i] = cycleCount - bestStartCycleForMasking;

                    // If the adapter starts before the minimum length, the trimmed length is
                    // raised to that minimum, capped at cycleCount, while masking still starts at
                    // the adapter. Example: minimum 35, match at 20, 150 cycles: calls 20..149 are
                    // zeroed and the trimmed length is 35. With NMaskShortAdapterReads at 22, the
                    // adapter length of 130 qualifies, so all 150 cycles are zeroed.
                    if (bestStartCycleForMasking < minimumTrimmedReadLength)
                    {
                        bestStartCycleForMasking = Math.Min(minimumTrimmedReadLength, cycleCount);

                        if (Config.NMaskShortAdapterReads > 0)
                        {
                            if (adapterLengths[i] >= Config.NMaskShortAdapterReads)
                            {
                                startMasking = 0;
                                ++numberOfChangedReadsForShortLength;
                            }
                        }
                    }

                    // Masking writes the no-call byte 0, which the writers print as 'N' with '#'.
                    for (int z = startMasking; z < cycleCount; ++z)
                        calls[z][i] = 0;

                    totalNumberOfMaskedBases += (cycleCount - startMasking);

                    // This uses the value possibly raised to the minimum length, not startMasking.
                    trimmedReadLengths[i] = bestStartCycleForMasking;
                }

                // Slot 0 counts reads masked in full, and slot cycleCount counts reads with no
                // adapter.
                TrimmedLengths[startMasking]++;

           }

            Console.WriteLine("N-masked {0} reads", numberOfChangedReadsForShortLength);

            return totalNumberOfMaskedBases;
        }


        /// <summary>
        /// Uses Run.Number when present. Otherwise it splits RunId on '_' and, with more than 3
        /// parts, takes the third part, so "X_Y_0042_Z" gives 42; with fewer parts it parses the
        /// whole RunId. A TryParse failure leaves 0.
        /// </summary>
        public static int GetRunNumber(RunInfo rtaRunInfo)
        {
            // A non-empty but non-numeric Number makes int.Parse throw rather than fall back to
            // RunId.
            if (!string.IsNullOrEmpty(rtaRunInfo.Run.Number))
                return int.Parse(rtaRunInfo.Run.Number);

            int runNumber = 0;

            // OK, try to get it from the RunId
            string[] RunNameParts = rtaRunInfo.Run.RunId.Split(new char[] {'_'} );
            // Three or fewer parts fall back to parsing the whole RunId, which yields 0 when it
            // contains '_'.
            if (RunNameParts.Length > 3)
            {
                int.TryParse(RunNameParts[2],out runNumber);
            }
            else
            {
                int.TryParse(rtaRunInfo.Run.RunId,out runNumber);
            }

            return runNumber;
        }
    }


}
