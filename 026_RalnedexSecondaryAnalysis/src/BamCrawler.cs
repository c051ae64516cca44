/*
 * Gathers per-sample sequencing statistics for one chromosome of a BAM file, or for its unaligned
 * records when no chromosome is given. ApplyBamCrawler reads protobuf arguments from a file and
 * builds a BamCrawler whose output objects start at zero through the GetClean helpers. It then
 * runs GetStatisticsForSampleAndChromosomeBAM and writes the filled outputs back as protobuf. That
 * method prepares lookups and per-read coverage objects, then streams records into ProcessRead,
 * which updates cluster, quality, error, tile, amplicon, region and coverage counters. A failure
 * on one read is logged through OnError and collected in ErrorMessages, and the run goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ralnedex.SecondaryAnalysis
{
    using Isis.Shared;
    using SequencingFiles;

    /// <summary>
    /// The public input fields must be set before GetStatisticsForSampleAndChromosomeBAM runs, and
    /// the output fields are changed in place as reads are processed. The crawl does not zero most
    /// counters itself, so they must start at zero, as ApplyBamCrawler arranges with the GetClean
    /// helpers.
    /// </summary>
    public class BamCrawler
    {
        /// <summary>
        /// Receives log and error text; when Log is null, OnLog and OnError write to the console
        /// instead.
        /// </summary>
        public delegate void CallbackLog(string message);
        public CallbackLog Log;

        public string BAMPath;
        /// <summary>
        /// When null, the crawl reads the unaligned records rather than one reference. ProcessRead
        /// uses Chromosome.Name only after its IsMapped check, so unmapped reads never reach that
        /// point.
        /// </summary>
        public GenomeMetadata.SequenceMetadata Chromosome = null;
        /// <summary>
        /// Reference bases indexed by 0-based chromosome position. BAMGetErrorsByCycleStats
        /// compares read bases against it case-insensitively and treats any byte other than A, C, G
        /// or T as N, which is never an error.
        /// </summary>
        public byte[] ReferenceSequence;

        /// <summary>
        /// Chooses how ProcessRead splits read names into barcode and tile key. Any value other
        /// than the four cases handled there makes every main alignment throw, and each throw is
        /// logged as a read error.
        /// </summary>
        public Isis.Shared.SupportedAligners Aligner;

        //input
        public Dictionary<int, int> CyclesForAlignedRead;
        /// <summary>
        /// ProcessRead only produces read numbers 1 and 2 and indexes the per-read dictionaries of
        /// SCS and CycleForAlignedRead by them, so each number it meets must be listed here.
        /// </summary>
        public List<int> ReportAlignReadNumbers;

        //output
        public Isis.Shared.SampleStatistics SampleStats;
        /// <summary>
        /// Null means no amplicon list. A non-null list turns on per-amplicon counting and turns
        /// off the SCS coverage histogram in ProcessRead.
        /// </summary>
        public List<Isis.Shared.AmpliconStatistics> Amplicons;
        /// <summary>
        /// Index 0 is the total over both reads, index 1 is read 1 and index 2 is read 2.
        /// ProcessRead adds each mapped read to index 0 and to the index equal to its read number.
        /// </summary>
        public Coverage[] ManifestCoverage;
        public SampleChromosomeStatistics SCS;
        /// <summary>
        /// Holds the target regions and the running base and read totals. When non-null, its
        /// Regions list drives region counting in ProcessRead.
        /// </summary>
        public RegionEnrichmentStats RegionEnrichment;
        /// <summary>
        /// Keyed by strings of three space-separated tokens: the barcode index, then two name
        /// fields, the third token being the tile number. Keys not present at the start are created
        /// the first time a read names them.
        /// </summary>
        public Dictionary<string, PerTileStats> TileStats;
        /// <summary>
        /// Reference GC profiles per read number. GetStatisticsForSampleAndChromosomeBAM copies
        /// each one into a GCBias with zero counts for this sample.
        /// </summary>
        public Dictionary<int, GCBias> ReferenceGCBiasByRead;

        //internal
        private List<Isis.Shared.RegionStatistics> _regions;
        /// <summary>
        /// Padded versions of the target regions. They only add to the padded totals and never to
        /// per-region counts.
        /// </summary>
        private List<Isis.Shared.RegionStatistics> _regionsPadded;
        /// <summary>
        /// Maps an amplicon name to its index in Amplicons, so the XN tag of a read finds its
        /// statistics in one lookup. If two amplicons share a name, the later index wins.
        /// </summary>
        private Dictionary<string, int> _ampliconNameLookup;
        /// <summary>
        /// For each block of RegionIndexBlockSize positions, holds the lowest index in _regions of
        /// a region touching that block, or -1 if none does; built by GetRegionIndex.
        /// </summary>
        private int[] _blockRegionIndex;
        /// <summary>
        /// The same block index as _blockRegionIndex, built over _regionsPadded.
        /// </summary>
        private int[] _blockRegionPaddedIndex;

        /// <summary>
        /// Pre-creates one PerTileStats per known tile key, sized from the actual read lengths, so
        /// tiles seen in the input start with arrays of the expected length.
        /// </summary>
        private static Dictionary<string, PerTileStats> GetCleanTileStatsForProcess(Dictionary<int, int> actualAlignedReadLength, List<int> reportAlignReadNumbers, HashSet<string> tileKeys)
        {
            Dictionary<string, PerTileStats> dictionary = new Dictionary<string, PerTileStats>();

            // A missing key set gives an empty dictionary; ProcessRead then creates tiles as reads
            // name them.
            if (tileKeys == null)
            {
                return dictionary;
            }

            foreach (string tileKeyString in tileKeys)
            {
                if (tileKeyString != null)
                {
                    // Split() with no arguments splits on whitespace. A key with fewer than three
                    // tokens makes the indexing below throw, and a non-numeric third token makes
                    // int.Parse throw.
                    string[] tileKeyParts = tileKeyString.Split();

                    PerTileStats pts = new PerTileStats
                                         {
                                             TileNumber = int.Parse(tileKeyParts[2])
                                         };

                    dictionary[tileKeyString] = pts;

                    // Every reported read number must be a key of actualAlignedReadLength, or the
                    // lookup throws KeyNotFoundException.
                    foreach (int alignedReadNumber in reportAlignReadNumbers)
                    {
                        pts.SetReadLength(alignedReadNumber,
                                          actualAlignedReadLength[alignedReadNumber]);
                    }
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Returns three empty Coverage objects built from the manifest, ordered as the
        /// ManifestCoverage field describes, or null when there is no manifest, which turns off
        /// manifest coverage in ProcessRead.
        /// </summary>
        static Coverage[] GetCleanManifestCoverage(Isis.Shared.AmpliconManifest manifest)
        {
            if (manifest == null) { return null; }

            //create a version for read 1, read 2 and total
            return new []
            {
                new Coverage(manifest),
                new Coverage(manifest),
                new Coverage(manifest),
            };
        }

        /// <summary>
        /// Builds a zeroed SampleChromosomeStatistics with one depth, aligned-depth, error and
        /// no-call array per reported read. Each array has the read's actual length, and
        /// ProcessRead indexes it by sequencing cycle.
        /// </summary>
        private static SampleChromosomeStatistics GetCleanSampleChromsomeStatistics(
            Dictionary<int, int> actualAlignedReadLength,
            List<int> reportAlignReadNumbers,
            string chromosomeName)
        {
            SampleChromosomeStatistics scs = new SampleChromosomeStatistics
            {
                ChromosomeName = chromosomeName
            };

            // For example, read lengths {1: 151, 2: 151} give four float[151] arrays per read and
            // an alignment score total of 0 for each read.
            foreach (int readNum in reportAlignReadNumbers)
            {
                int readLength = actualAlignedReadLength[readNum];
                scs.TotalDepthByReadAndCycle.Add(readNum, new float[readLength]);
                scs.AlignedDepthByReadAndCycle.Add(readNum, new float[readLength]);
                scs.ErrorCountByReadAndCycle.Add(readNum, new float[readLength]);
                scs.NoCallCountByReadAndCycle.Add(readNum, new float[readLength]);
                scs.AlignmentScoreByRead.Add(readNum, 0);
            }

            return scs;
        }

        /// <summary>
        /// Creates one zeroed AmpliconStatistics per (target name, manifest name) pair, keeping
        /// input order. That order fixes the indexes stored in _ampliconNameLookup. A null input
        /// returns null, which turns off amplicon counting.
        /// </summary>
        private static List<AmpliconStatistics> GetCleanAmpliconStatistics(List<Tuple<string, string>> ampliconTargetAndManifestNames,
                                                                           Dictionary<int, int> cyclesForAlignedRead)
        {
            if (ampliconTargetAndManifestNames == null) { return null; }

            // create a clean copy of stats
            var amplicons = new List<AmpliconStatistics>(ampliconTargetAndManifestNames.Count);
            foreach (var pair in ampliconTargetAndManifestNames)
            {
                amplicons.Add(new AmpliconStatistics(cyclesForAlignedRead)
                {
                    Name = pair.Item1,
                    Manifest = pair.Item2,
                });
            }
            return amplicons;
        }

        /// <summary>
        /// Entry point driven by files. It reads BamStatsInputArguments from inputFile and runs the
        /// crawl for that sample and chromosome. It then writes the outputs as
        /// BamStatsOutputArguments to outputFile, replacing any existing file.
        /// </summary>
        public static void ApplyBamCrawler(string inputFile, string outputFile)
        {
            Console.WriteLine("ApplyBamCrawler: Deserialize inputs");
            BamStatsInputArguments inputArgs = null;
            using (var file = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                inputArgs = ProtoBuf.Serializer.Deserialize<BamStatsInputArguments>(file);
            }
            // A deserialized object can carry null collections. Regions is enumerated just below,
            // and ProcessRead writes into each ReadsBySample, so both are replaced with empty
            // collections first.
            if (inputArgs.RegionEnrichment != null &&
                inputArgs.RegionEnrichment.Regions == null)
            {
                inputArgs.RegionEnrichment.Regions = new List<RegionStatistics>();
            }
            if (inputArgs.RegionEnrichment != null)
            {
                foreach (var region in inputArgs.RegionEnrichment.Regions)
                {
                    if (region.ReadsBySample == null)
                    {
                        region.ReadsBySample = new Dictionary<string, int>();
                    }
                }
            }
            Console.WriteLine("ApplyBamCrawler: Inputs deserialized");

            // Looks up cached reference data for the chromosome. When it returns null,
            // ReferenceSequence and ReferenceGCBiasByRead stay unset.
            var stats = StatisticsAnalysis.StatisticsChromosomeCache.GetChromosome(inputArgs.Chromosome,
                                                                     inputArgs.CyclesForAlignedRead,
                                                                     inputArgs.ReportAlignReadNumbers);

            // A null Chromosome leaves the name null, and the crawl then reads unaligned records.
            var chromosomeName = inputArgs.Chromosome == null ? null : inputArgs.Chromosome.Name;

            // When a manifest is given, SCS is labelled with the manifest name instead of the
            // chromosome name.
            var work = new BamCrawler
            {
                BAMPath = inputArgs.BAMPath,
                SampleStats = new SampleStatistics(inputArgs.ReportAlignReadNumbers.Count)
                {
                    GenomeName = inputArgs.GenomeName,
                    GenomeNumber = inputArgs.GenomeNumber,
                    SampleName = inputArgs.SampleName,
                    SampleID = inputArgs.SampleID,
                    SampleNumber = inputArgs.SampleNumber,
                    Chromosome = chromosomeName,
                },
                Chromosome = inputArgs.Chromosome,
                SCS = GetCleanSampleChromsomeStatistics(inputArgs.ActualAlignedReadLength, inputArgs.ReportAlignReadNumbers,
                                                        inputArgs.Manifest == null ? chromosomeName : inputArgs.Manifest.Name),
                TileStats = GetCleanTileStatsForProcess( inputArgs.ActualAlignedReadLength, inputArgs.ReportAlignReadNumbers, inputArgs.TileKeys),
                Aligner = inputArgs.Aligner,
                CyclesForAlignedRead = inputArgs.CyclesForAlignedRead,
                BarcodeToRunFolderIndex = inputArgs.BarcodeToRunFolderIndex,
                ReportAlignReadNumbers = inputArgs.ReportAlignReadNumbers,
                RegionEnrichment = inputArgs.RegionEnrichment,
                Amplicons = GetCleanAmpliconStatistics(inputArgs.AmpliconTargetAndManifestNames, inputArgs.CyclesForAlignedRead),
                ManifestCoverage = GetCleanManifestCoverage(inputArgs.Manifest),
            };
            if (stats != null)
            {
                work.ReferenceGCBiasByRead = stats.ReferenceGCBiasByRead;
                work.ReferenceSequence = stats.Sequence;
            }

            // Runs the crawl synchronously; the output fields of work are complete when it
            // returns.
            work.GetStatisticsForSampleAndChromosomeBAM();

            Console.WriteLine("ApplyBamCrawler: Serialize outputs");
            // ErrorMessages is sent back with the statistics, so the caller can see per-read
            // failures that did not stop the run.
            BamStatsOutputArguments outputArgs =
                new BamStatsOutputArguments
                    {
                        SampleStats = work.SampleStats,
                        TileStats = work.TileStats,
                        SCS = work.SCS,
                        RegionEnrichment = work.RegionEnrichment,
                        Amplicons = work.Amplicons,
                        ManifestCoverage = work.ManifestCoverage,
                        ErrorMessages = work.ErrorMessages
                    };
            using (var file = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
            {
                ProtoBuf.Serializer.Serialize(file, outputArgs);
            }
            Console.WriteLine("ApplyBamCrawler: Outputs serialized");
        }

        /// <summary>
        /// Width in bases of each block in the region lookup tables; a read at position 2,345,678
        /// falls in block 2.
        /// </summary>
        protected static int RegionIndexBlockSize = 1000000;

        /// <summary>
        /// When this map is null or has fewer than two entries, every read gets barcode index 0.
        /// Otherwise the index comes from the barcode in the read name, and stays -1 when that
        /// barcode is not a key.
        /// </summary>
        public Dictionary<string, int> BarcodeToRunFolderIndex = new Dictionary<string, int>();

        /// <summary>
        /// ProcessRead and the read loop share this one field. The reader fills it, and ProcessRead
        /// reads it back for the current record.
        /// </summary>
        private BamAlignment _alignment = new BamAlignment(); // Track by class in case we need some state info in the future.
        /// <summary>
        /// Holds at most 1000 messages; see OnError.
        /// </summary>
        public List<string> ErrorMessages = new List<string>();
        /// <summary>
        /// Adds the current _alignment to every statistic. Raw and PF cluster counts come from read
        /// 1 or unpaired reads only. Failed-QC reads stop after that, unmapped reads after the
        /// per-cycle and length counts, and mapped reads go on to error flags, amplicon and region
        /// counts, coverage, the error profile and insert size.
        /// </summary>
        private void ProcessRead()
        {
            if (!_alignment.IsMainAlignment()) return;

            // Get the read number.
            int readNumber = 2;
            // Unpaired reads and first mates count as read 1 and carry the cluster counts, so each
            // cluster is counted once. Second mates are read 2.
            if (!_alignment.IsPaired() || _alignment.IsFirstMate())
            {
                this.SCS.ClustersRaw++;
                if (!_alignment.IsFailedQC()) this.SCS.ClustersPf++;
                readNumber = 1;
            }
            // If failed QC, stop processing here.
            if (_alignment.IsFailedQC()) return;

            // Extract the tile information from the read name.
            string[] nameParts = _alignment.Name.Split(':');
            string barcode = null;
            string tileKey = null;
            int barcodeIndex = -1;
            // Sets the default index when barcodes do not need to be told apart. Otherwise -1
            // stays until a barcode lookup succeeds.
            if (BarcodeToRunFolderIndex == null || BarcodeToRunFolderIndex.Keys.Count < 2) barcodeIndex = 0;
            switch (this.Aligner)
            {
                // For a first colon field "X_Y" the barcode is "X", the text before the last
                // underscore; a field with no underscore is used whole. With more than six colon
                // fields the key uses fields 3 and 4, otherwise fields 1 and 2. For example,
                // barcode index 2 with "1" and "1101" gives "2 1 1101".
                case SupportedAligners.DRAGEN:
                    if (BarcodeToRunFolderIndex != null && BarcodeToRunFolderIndex.Keys.Count > 1)
                    {
                        int index = nameParts[0].LastIndexOf('_');
                        if (index == -1)
                        {
                            barcode = nameParts[0];
                        }
                        else
                        {
                            barcode = nameParts[0].Substring(0, index);
                        }

                        if (BarcodeToRunFolderIndex.ContainsKey(barcode))
                        {
                            barcodeIndex = BarcodeToRunFolderIndex[barcode];
                        }
                    }
                    if (nameParts.Length > 6)
                    {
                        tileKey = string.Format("{0} {1} {2}", barcodeIndex, nameParts[3], nameParts[4]);
                    }
                    else
                    {
                        tileKey = string.Format("{0} {1} {2}", barcodeIndex, nameParts[1], nameParts[2]);
                    }
                    break;
                // These aligners take the barcode from colon field 2 and the key from fields 3 and
                // 4. Names with five or fewer fields throw, and the read is logged as an error.
                case SupportedAligners.Isaac:
                case SupportedAligners.CONTRAIL:
                case SupportedAligners.HYBRID:
                    if (nameParts.Length > 4)
                    {
                        barcode = nameParts[2];
                        if (this.BarcodeToRunFolderIndex != null && this.BarcodeToRunFolderIndex.ContainsKey(barcode))
                        {
                            barcodeIndex = this.BarcodeToRunFolderIndex[barcode];
                        }
                        tileKey = string.Format("{0} {1} {2}", barcodeIndex, nameParts[3], nameParts[4]);
                    }
                    else
                    {
                        throw new Exception("No tile key means PerTileStats tile below will be null and fail when passed to BAMGetPerCYcleStats");
                    }
                    break;
               default:
                    throw new Exception("Unhandled case");
            }

            //figure out which tile stats to use
            PerTileStats tile = null;
            // Tiles seen for the first time get stats sized from CyclesForAlignedRead rather than
            // from the actual read length used by GetCleanTileStatsForProcess. They are stored so
            // that later reads from the same tile reuse them.
            if (!this.TileStats.ContainsKey(tileKey))
            {
                if (!string.IsNullOrEmpty(tileKey))
                {
                    string[] parts = tileKey.Split();
                    tile = new PerTileStats
                               {
                                   TileNumber = int.Parse(parts[2])
                               };
                    foreach (int readNum in this.ReportAlignReadNumbers)
                    {
                        tile.SetReadLength(readNum, this.CyclesForAlignedRead[readNum]);
                    }
                    this.TileStats[tileKey] = tile;
                }
            }
            else
            {
                tile = this.TileStats[tileKey];
            }

            // bases, quals
            this.BAMGetPerCycleStats(_alignment, this.SCS.TotalDepthByReadAndCycle[readNumber], this.SCS.NoCallCountByReadAndCycle[readNumber], readNumber, this.SCS, tile);

            // read length
            int readLength = _alignment.Bases.Length;
            // Reads count toward a tile's ClustersObserved only through read 1, so the count is
            // per cluster.
            if (readNumber == 1)
            {
                if (tile != null) { tile.ClustersObserved++; }
                this.SCS.TotalBasesR1 += readLength;
                // A read length outside the histogram's range throws here, and that read is
                // counted in bin 0 instead.
                try
                {
                    this.SCS.Read1LengthHistogram[readLength]++;
                }
                catch (Exception)
                {
                    this.SCS.Read1LengthHistogram[0]++;
                }
            }
            else
            {
                this.SCS.TotalBasesR2 += readLength;
                try
                {
                    this.SCS.Read2LengthHistogram[readLength]++;
                }
                catch (Exception)
                {
                    this.SCS.Read2LengthHistogram[0]++;
                }
            }

            // IsMapped
            if (!_alignment.IsMapped()) return;

            // track cluster counts
            if (readNumber == 1)
            {
                // A mapped read 1 always counts its cluster as aligned.
                this.SCS.ClustersAlignedPf++;
                this.SCS.ClustersPfr1++;
                if (tile != null)
                {
                    tile.ClustersAlignedR1++;
                    tile.AlignmentScoreR1 += _alignment.MapQuality;
                }
            }
            else
            {
                this.SCS.ClustersPfr2++;
                // A mapped read 2 counts the cluster only when its mate is unmapped. That way a
                // cluster with both mates aligned is counted once, through read 1.
                if (!_alignment.IsMateMapped()) { this.SCS.ClustersAlignedPf++; }
                if (tile != null)
                {
                    tile.ClustersAlignedR2++;
                    tile.AlignmentScoreR2 += _alignment.MapQuality;
                }
            }

            // Alignment score
            var dict = this.SCS.AlignmentScoreByRead;
            int read = readNumber;
            // Sums the mapping qualities per read; the average can be taken later by dividing by
            // the aligned cluster count.
            dict[read] = dict[read] + _alignment.MapQuality;

            // Record the errors relative to the reference.
            bool[] errorFlags = new bool[readLength];
            // Both arrays are indexed by sequencing cycle. cyclesToPosition holds 1-based
            // reference positions and stays 0 for cycles outside M and X operations.
            int[] cyclesToPosition = new int[readLength];
            // The clip lengths let later loops skip the soft-clipped bases at each end.
            int prefixClip = (int)_alignment.CigarData.GetPrefixClip();
            int suffixClip = (int)_alignment.CigarData.GetSuffixClip();
            // Fills errorFlags and cyclesToPosition, and returns the number of bases covered by M
            // and X operations.
            int alignedLength = this.BAMGetErrorsByCycleStats(_alignment, this.ReferenceSequence, errorFlags, cyclesToPosition); // Mark some flags true.

            // Record errors for amplicons
            if (this.Amplicons != null)
            {
                // The XN tag names the amplicon the read was assigned to. Reads whose name is not
                // in the lookup add nothing to amplicon statistics.
                var ampliconName = _alignment.GetStringTag(_alignment.TagData, "XN");
                if (_ampliconNameLookup.ContainsKey(ampliconName))
                {
                    var amplicon = this.Amplicons[_ampliconNameLookup[ampliconName]];
                    amplicon.ClustersRaw[readNumber - 1]++;
                    amplicon.ClustersPF[readNumber - 1]++;
                    for (int i = 0; i < readLength; i++)
                    {
                        amplicon.BaseCount[readNumber - 1]++;
                        if (_alignment.Bases[i] == 'N')
                        {
                            amplicon.NoCallCount[readNumber - 1]++;
                        }
                        // Only bases outside the prefix and suffix clips count as aligned. For
                        // length 150 with clips 5 and 10, i runs from 5 to 139.
                        if ((i >= prefixClip) && (i + suffixClip < readLength))
                        {
                            amplicon.AlignedBaseCount[readNumber - 1]++;
                            // errorFlags is indexed by cycle, so on the reverse strand base i maps
                            // to cycle readLength - i - 1; for example i = 5 of 150 gives cycle
                            // 144.
                            int cycle = _alignment.IsReverseStrand() ? readLength - i - 1 : i;
                            if (errorFlags[cycle])
                            {
                                amplicon.ErrorCount[readNumber - 1]++;
                            }
                        }
                    }
                }
            }

            // Track region enrichment
            if (_regions != null)
            {
                // Counts this read in every target region it overlaps, then once in the overall
                // region and aligned-read totals.
                bool hasRegionBase = false;

                // The scan starts at the first region touching the block that holds the read's
                // start. A block with index -1 skips the scan.
                int blockStart = _alignment.Position / RegionIndexBlockSize;
                int end = _alignment.GetEndPosition();
                // Stopping at the first region that starts after the read's end means the loop
                // expects regions in ascending start order.
                for (int regionIndex = _blockRegionIndex[blockStart]; regionIndex != -1 && regionIndex < _regions.Count; regionIndex++)
                {
                    if (regionIndex < 0) break;
                    var region = _regions[regionIndex];
                    if (region.EndPosition < _alignment.Position) continue;
                    if (region.StartPosition > end) break;
                    hasRegionBase = true;

                    region.ClustersRaw[readNumber - 1]++;
                    region.ClustersPF[readNumber - 1]++;
                    // The read count is kept per sample ID, so regions combined across samples
                    // keep each sample's reads apart.
                    if (!region.ReadsBySample.ContainsKey(this.SampleStats.SampleID))
                    {
                        region.ReadsBySample[this.SampleStats.SampleID] = 0;
                    }
                    region.ReadsBySample[this.SampleStats.SampleID] = region.ReadsBySample[this.SampleStats.SampleID] + 1;

                    int coverageSize = region.CoverageByPosition.Length;

                    for (int i = 0; i < readLength; i++)
                    {
                        int position = cyclesToPosition[i];
                        // Position 0 marks a cycle with no aligned reference base; stored
                        // positions are at least 1.
                        if (position <= 0) { continue; }

                        // Converts the reference position into an offset in the region's coverage
                        // array. Positions before the region or past its coverage length are
                        // skipped.
                        int index =  position - region.StartPosition;

                        if (index < 0 || index >= coverageSize) { continue; } // skip position not covered by region

                        region.BaseCount[readNumber - 1]++;
                        if (_alignment.Bases[i] == 'N')
                        {
                            region.NoCallCount[readNumber - 1]++;
                        }
                        region.CoverageByPosition[index] += 1;
                        // RegionBasesTotal counts once per region, so a base inside two
                        // overlapping regions adds 2.
                        this.RegionEnrichment.RegionBasesTotal++;
                        region.AlignedBaseCount[readNumber - 1]++;
                        if (errorFlags[i])
                        {
                            region.ErrorCount[readNumber - 1]++;
                        }
                    }
                }
                if (hasRegionBase)
                {
                    this.RegionEnrichment.RegionReadsTotal++;
                }
                // Each mapped, non-failed read is counted here whether or not it touched a region,
                // so it can serve as the denominator for RegionReadsTotal.
                this.RegionEnrichment.AlignedReadsTotal++;

                // padded regions
                if (this.RegionEnrichment.RegionPaddingSize > 0)
                {
                    bool hasPaddedBase = false;

                    // The same scan as above over the padded regions, adding only the padded base
                    // and read totals.
                    for (int regionIndex = _blockRegionPaddedIndex[blockStart]; regionIndex != -1 && regionIndex < _regionsPadded.Count; regionIndex++)
                    {
                        if (regionIndex < 0) break;
                        var region = _regionsPadded[regionIndex];
                        if (region.EndPosition < _alignment.Position) continue;
                        if (region.StartPosition > end) break;
                        hasPaddedBase = true;

                        int coverageSize = region.CoverageByPosition.Length;

                        for (int i = 0; i < readLength; i++)
                        {
                            int position = cyclesToPosition[i];
                            if (position <= 0) { continue; }

                            int index = position - region.StartPosition;

                            if (index < 0 || index >= coverageSize) { continue; } // skip position not covered by region

                            this.RegionEnrichment.RegionBasesPaddedTotal++;
                        }
                    }

                    if (hasPaddedBase)
                    {
                        this.RegionEnrichment.RegionReadsPaddedTotal++;
                    }
                }
            }

            // The coverage histogram gets only non-duplicate reads, and only when amplicon
            // statistics are off.
            if (!_alignment.IsDuplicate() && this.Amplicons == null)
            {
                this.SCS.AccumulateCoverageHistogram(_alignment, cyclesToPosition, _regions, _blockRegionIndex, this.ReferenceSequence);
            }

            // Coverage is recorded three ways: per read number, for the whole sample, and in the
            // GC bias of this read number.
            this.SCS.CoverageByRead[readNumber].AddRead(_alignment, this.Chromosome.Name, errorFlags, cyclesToPosition, prefixClip, suffixClip);
            this.SCS.SampleCoverage.AddRead(_alignment, this.Chromosome.Name, errorFlags, cyclesToPosition, prefixClip, suffixClip);
            this.SCS.GcBiasByRead[readNumber].AddRead(_alignment);

            // Each read goes into the total at index 0 and into the read-specific entry at its
            // read number.
            if (this.ManifestCoverage != null)
            {
                this.ManifestCoverage[0].AddRead(_alignment, this.Chromosome.Name, errorFlags, cyclesToPosition, prefixClip, suffixClip);
                this.ManifestCoverage[readNumber].AddRead(_alignment, this.Chromosome.Name, errorFlags, cyclesToPosition, prefixClip, suffixClip);
            }

            // error profile
            int readErrors = 0;
            var aligned = this.SCS.AlignedDepthByReadAndCycle[readNumber];
            var errors = this.SCS.ErrorCountByReadAndCycle[readNumber];
            // Walks the unclipped bases and converts each to its cycle, so depth and errors are
            // kept per cycle. readErrors counts the mismatches of this read.
            for (int i = prefixClip; i + suffixClip < readLength; i++)
            {
                int index = i;
                // Reverse-strand bases are stored in reverse order, so cycle = readLength - i - 1.
                if (_alignment.IsReverseStrand()) { index = readLength - i - 1; }
                aligned[index]++;
                if (tile != null)
                {
                    if (readNumber == 1) { tile.AlignedDepthR1[index]++; }
                    else { tile.AlignedDepthR2[index]++; }
                }
                if (errorFlags[index])
                {
                    errors[index]++;
                    if (tile != null)
                    {
                        if (readNumber == 1) { tile.ErrorsR1[index]++; }
                        else { tile.ErrorsR2[index]++; }
                    }
                    readErrors++;
                }
            }

            // perfect reads
            if (readErrors == 0)
            {
                // A mapped read with no mismatches in its unclipped bases counts as perfect.
                // Indels do not set error flags.
                this.SampleStats.PerfectReads[readNumber - 1]++;
            }

            if (readNumber == 1)
            {
                this.SampleStats.ClustersAlignedR1++;
                this.SCS.TotalErrorsR1 += readErrors;
                this.SCS.TotalBasesAlignedR1 += alignedLength;
            }
            else
            {
                this.SampleStats.ClustersAlignedR2++;
                this.SCS.TotalErrorsR2 += readErrors;
                this.SCS.TotalBasesAlignedR2 += alignedLength;
            }

            // insert size
            if (_alignment.IsProperPair() && readNumber == 1)
            {
                // the mate gets properly filled by the other one.
                int fragmentLength = Math.Abs(_alignment.FragmentLength);
                // Only read 1 of a proper pair adds to the fragment-length histogram, so each pair
                // is counted once. Lengths past the histogram's end are dropped.
                if (fragmentLength >= 0 && fragmentLength < this.SCS.LengthHistogram.Length)
                {
                    this.SCS.LengthHistogram[fragmentLength] += 1;
                }

                // A proper pair adds one resolved cluster through read 1; an unpaired mapped read
                // adds one itself.
                this.SCS.ResolvedClusters++;
                if (!_alignment.IsDuplicate()) { this.SCS.DistinctReadPairs++; }
            }
            else if (!_alignment.IsPaired())
            {
                this.SCS.ResolvedClusters++;
                if (!_alignment.IsDuplicate()) { this.SCS.DistinctReadPairs++; }
            }
        }

        /// <summary>
        /// Prepares the lookups and the per-read coverage and GC objects, then streams the BAM
        /// records for Chromosome, or the unaligned ones when Chromosome is null, through
        /// ProcessRead. It ends by finishing the coverage histogram.
        /// </summary>
        public void GetStatisticsForSampleAndChromosomeBAM()
        {
            // generate some lookups to speed things up
            _ampliconNameLookup = new Dictionary<string, int>();
            // The name lookup is always created, even when empty, so ProcessRead can use it
            // without a null check.
            if (this.Amplicons != null)
            {
                for (int i = 0; i < this.Amplicons.Count; i++)
                {
                    _ampliconNameLookup[this.Amplicons[i].Name] = i;
                }
            }
            if (this.RegionEnrichment != null)
            {
                _regions = this.RegionEnrichment.Regions;
                _regionsPadded = this.RegionEnrichment.RegionsPadded;
            }

            string chromosome = null;
            if (this.Chromosome != null)
            {
                // The tables depend on the chromosome length. With a null Chromosome they stay
                // null, along with the coverage objects ProcessRead needs for mapped reads.
                _blockRegionIndex = GetRegionIndex((int)this.Chromosome.Length, _regions);
                _blockRegionPaddedIndex = GetRegionIndex((int)this.Chromosome.Length, _regionsPadded);
                this.SCS.InitializeCoverageHistogram((int)this.Chromosome.Length);
                this.SCS.SampleCoverage = new Coverage(this.Chromosome.Length, this.Chromosome.IsCircular);
                foreach (var readNum in this.ReportAlignReadNumbers)
                {
                    var gc = new GCBias(this.ReferenceGCBiasByRead[readNum]); // copy existing Reference GC to zero out counts.
                    this.SCS.GcBiasByRead[readNum] = gc;
                    var cov = new Coverage(this.Chromosome.Length, this.Chromosome.IsCircular);
                    this.SCS.CoverageByRead[readNum] = cov;
                }
                chromosome = this.Chromosome.Name;
            }
            // The name is empty when reading unaligned records.
            OnLog(String.Format("Reading {0} {1}", Path.GetFileName(this.BAMPath), chromosome));

            // A missing BAM is recorded as an error and the method returns before
            // FinishCoverageHistogram, so the outputs keep their starting values.
            if (!File.Exists(this.BAMPath))
            {
                OnError("Warning: missing bam file " + BAMPath);
                return;
            }

            using (BamReader reader = new BamReader(this.BAMPath))
            {
                int chromID = -1;
                if (!string.IsNullOrEmpty(chromosome))
                {
                    // A chromosome name that is not in the BAM header throws, and that throw is
                    // not caught here, so ApplyBamCrawler writes no output.
                    chromID = reader.GetReferenceIndex(chromosome);
                    if (chromID == -1)
                    {
                        throw new ApplicationException(string.Format("Unable to retrieve the reference sequence index for {0} in {1}.", chromosome, BAMPath));
                    }
                }

                bool jumping = false;
                // chromID -1 means no chromosome was chosen, so reading starts at the unaligned
                // records. Otherwise it starts at position 0 of the chosen reference.
                if (chromID == -1)
                {
                    jumping = reader.JumpToUnaligned();
                }
                else
                {
                    jumping = reader.Jump(chromID, 0);
                }

                if (jumping)
                {
                    // The reader fills _alignment, the field ProcessRead uses, so each record must
                    // be processed before the next call.
                    while (reader.GetNextAlignment(ref _alignment, false))
                    {
                        // With a chosen chromosome, reading stops at the first record from another
                        // reference. This expects the records of one reference to sit together
                        // after the jump.
                        if (_alignment.RefID != chromID && chromID != -1) break;

                        if (_alignment.IsMainAlignment())
                        {
                            try
                            {
                                this.ProcessRead();
                            }
                            catch (Exception ex)
                            {
                                // A failure on one read is logged with the read name and the loop
                                // goes on. Counters that read had already updated stay as they
                                // are.
                                OnError(String.Format("Error processing read {0}: {1}", _alignment.Name, ex.ToString()));
                            }
                        }
                    }
                }

                // Runs even when the jump failed, so the histogram is finished on an empty run
                // too.
                this.SCS.FinishCoverageHistogram(_regions, _blockRegionIndex, this.ReferenceSequence);
            }
        }


        /// <summary>
        /// Builds a block table with chromosomeLength / blockSize + 1 entries. Each entry holds the
        /// lowest index r of a region overlapping that block, or -1. For length 2,500,000 there are
        /// 3 blocks. A region spanning 900,000 to 1,100,000 marks blocks 0 and 1. Block 2 stays -1
        /// if no region reaches it.
        /// </summary>
        protected int[] GetRegionIndex(int chromosomeLength, List<RegionStatistics> regions)
        {
            int blockSize = RegionIndexBlockSize;
            int size = chromosomeLength / blockSize + 1;
            var index = new int[size];
            for (int i=0; i<index.Length;i++)
            {
                index[i] = -1;
            }
            if (regions == null)
            {
                return index;
            }
            for (int r=0; r<regions.Count;r++)
            {
                var region = regions[r];
                int blockStart = region.StartPosition / blockSize;
                int blockEnd = region.EndPosition / blockSize;
                for (int block = blockStart; block <= blockEnd; block ++)
                {
                    int safeBlock = block;
                    // Region blocks outside the table are clamped to the first or last block, so
                    // regions past the chromosome length still land in the final block.
                    if (safeBlock < 0) safeBlock = 0;
                    if (safeBlock >= index.Length) safeBlock = index.Length - 1;
                    // A block touched by several regions keeps the lowest region index, so a scan
                    // that starts there can reach all of them.
                    if (index[safeBlock] == -1 || index[safeBlock] > r ) index[safeBlock] = r;
                }
            }
            return index;
        }

        /// <summary>
        /// Reports a problem through Log, or the console when Log is null, and keeps it for the
        /// output.
        /// </summary>
        public void OnError(string message)
        {
            if (this.Log != null) { this.Log(message); }
            else { Console.WriteLine(message); }
            // Every message is reported, but only the first 1000 are stored.
            if (this.ErrorMessages.Count < 1000)
            {
                this.ErrorMessages.Add(message);
            }
        }

        /// <summary>
        /// Logs without storing anything in ErrorMessages.
        /// </summary>
        public void OnLog(string message)
        {
            if (this.Log != null) { this.Log(message); }
            else { Console.WriteLine(message); }
        }
        /*--- Private Methods ---*/
        private void BAMGetPerCycleStats(BamAlignment alignment, float[] totalDepth, float[] noCallCount, int readNumber, SampleChromosomeStatistics scs, PerTileStats tile)
        {
            // Counts every base of the read, mapped or not, into per-cycle total depth, the
            // quality histograms and no-call counts, for the sample and for the tile when there is
            // one.
            for (int i = 0; i < alignment.Bases.Length; i++)
            {
                int index = i;
                // Reverse-strand bases are stored reversed, so this turns base position i into the
                // sequencing cycle.
                if (alignment.IsReverseStrand()) { index = alignment.Bases.Length - i - 1; }
                // Cumulative depth.  This is the number of reads that cover a given cycle in the BAM file.
                totalDepth[index]++;
                if (tile != null)
                {
                    if (readNumber == 1) { tile.TotalDepthR1[index]++; }
                    else { tile.TotalDepthR2[index]++; }
                }
                // QScore histogram.  This is the number of reads that have a given Q score in the BAM file.
                byte q = alignment.Qualities[i];
                // The quality byte is used directly as the histogram index, so each histogram
                // needs room for every quality value that occurs.
                if (readNumber == 1)
                {
                    scs.QHistogramR1[q]++;
                    if (alignment.IsMapped())
                    {
                        scs.QHistogramAlignedR1[q]++;
                    }
                }
                else
                {
                    scs.QHistogramR2[q]++;
                    if (alignment.IsMapped())
                    {
                        scs.QHistogramAlignedR2[q]++;
                    }
                }
                // No-call depth.  This is the number of reads with a no call in a given cycle in the BAM file.
                if (alignment.Bases[i] == 'N')
                {
                    // No-calls are counted per cycle and in the read's running total.
                    noCallCount[index]++;
                    if (readNumber == 1) { scs.TotalNoCallsR1 += 1; }
                    else { scs.TotalNoCallsR2++; }
                    if (tile != null)
                    {
                        if (readNumber == 1) { tile.NoCallsR1[index]++; }
                        else { tile.NoCallsR2[index]++; }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the CIGAR against the reference from the 0-based alignment position. For each M or
        /// X base it records the 1-based reference position per cycle and flags a mismatch when
        /// read and reference differ and neither is N. It returns the number of M and X bases.
        /// </summary>
        private int BAMGetErrorsByCycleStats(BamAlignment alignment, byte[] referenceSequence, bool[] errorFlags, int[] cycleToPosition)
        {
            int chromosomeIndex = alignment.Position; // 0-based earliest exclusive chromosome base
            int alignedReadIndex = 0;
            int alignedReferenceIndex = 0;
            foreach (CigarOp op in alignment.CigarData)
            {
                switch (op.Type)
                {
                    // Soft clips and insertions use up read bases only; their cycles keep position
                    // 0 and no error flag.
                    case 'S': // Soft-Clipped only chews through read bases
                        alignedReadIndex += (int) op.Length;
                        break;
                    case 'I': // Insertions only chew through read bases
                        alignedReadIndex += (int) op.Length;
                        break;
                    case 'D': // Deletions only chew through reference bases
                        chromosomeIndex += (int) op.Length;
                        break;
                    case 'M': // Matches chew through both read and reference bases
                    case 'X':
                        // The count is added for the whole operation before its bases are checked,
                        // so a run cut short by the reference end is still counted in full.
                        alignedReferenceIndex += (int) op.Length;
                        for (int j = 0; j < op.Length; j++) // For each base in the stretch of match/mismatch...
                        {
                            // Genotype bases are uppercase, and we need to know whether it is an error or not.
                            char reference = 'N';
                            // A base past the reference end is logged. The break ends only this
                            // operation's loop, and later CIGAR operations are still walked.
                            if (chromosomeIndex >= referenceSequence.Length)
                            {
                                OnLog(string.Format("*Error: Malformed bam file. Record {0} extends off the edge of the world", alignment.Name));
                                break;
                            }
                            // The post-increment moves chromosomeIndex on, so the position stored
                            // below is 1-based. For an alignment at 0-based position 99, the first
                            // M base is stored as 100.
                            switch (referenceSequence[chromosomeIndex++])
                            {
                                case (byte)'A':
                                case (byte)'a':
                                    reference = 'A';
                                    break;
                                case (byte)'C':
                                case (byte)'c':
                                    reference = 'C';
                                    break;
                                case (byte)'G':
                                case (byte)'g':
                                    reference = 'G';
                                    break;
                                case (byte)'T':
                                case (byte)'t':
                                    reference = 'T';
                                    break;
                            }

                            var tested = alignment.Bases[alignedReadIndex];
                            if (alignment.IsReverseStrand())
                            {
                                // On the reverse strand both the position and the error flag are
                                // stored at the cycle index.
                                cycleToPosition[alignment.Bases.Length - alignedReadIndex - 1] = chromosomeIndex;
                                if (tested != 'N' &&
                                    reference != 'N' &&
                                    tested != reference)
                                {
                                    errorFlags[alignment.Bases.Length - alignedReadIndex - 1] = true;
                                }
                            }
                            else
                            {
                                cycleToPosition[alignedReadIndex] = chromosomeIndex;
                                if (tested != 'N' &&
                                    reference != 'N' &&
                                    tested != reference)
                                {
                                    errorFlags[alignedReadIndex] = true;
                                }
                            }

                            alignedReadIndex++;
                        }
                        break;
                    // '=' runs move both indexes forward but record no positions and no errors, so
                    // their cycles keep position 0.
                    case '=':
                        alignedReadIndex += (int)op.Length;
                        chromosomeIndex += (int)op.Length;
                        break;
                    // Any other operation, such as hard clips, skipped regions or padding, throws;
                    // the read loop logs it as a read error.
                    default:
                        throw new ApplicationException("Unhandled CIGAR string");
                }
            }
            return alignedReferenceIndex;
        }

        /// <summary>
        /// Protobuf message read by ApplyBamCrawler. The ProtoMember numbers identify fields on the
        /// wire, so changing them stops files written with the old numbers from reading back
        /// correctly.
        /// </summary>
        [Serializable]
        [ProtoBuf.ProtoContract]
        public class BamStatsInputArguments
        {
            [ProtoBuf.ProtoMember(1)]
            public string BAMPath;
            [ProtoBuf.ProtoMember(2)]
            public string GenomeName;
            [ProtoBuf.ProtoMember(3)]
            public int GenomeNumber;
            [ProtoBuf.ProtoMember(4)]
            public int SampleNumber;
            [ProtoBuf.ProtoMember(5)]
            public string SampleID;
            [ProtoBuf.ProtoMember(6)]
            public string SampleName;
            [ProtoBuf.ProtoMember(7)]
            public GenomeMetadata.SequenceMetadata  Chromosome;

            /// <summary>
            /// Actual read lengths per read number; they size the per-cycle arrays of the SCS and
            /// the pre-created tiles.
            /// </summary>
            [ProtoBuf.ProtoMember(8)]
            public Dictionary<int, int> ActualAlignedReadLength;
            /// <summary>
            /// Tile keys known in advance, in the three-token form ProcessRead builds.
            /// </summary>
            [ProtoBuf.ProtoMember(9)]
            public HashSet<string> TileKeys;
            [ProtoBuf.ProtoMember(10)]
            public SupportedAligners Aligner;
            [ProtoBuf.ProtoMember(11)]
            public Dictionary<int, int> CyclesForAlignedRead;
            [ProtoBuf.ProtoMember(12)]
            public List<int> ReportAlignReadNumbers;

            [ProtoBuf.ProtoMember(13)]
            public Dictionary<string, int> BarcodeToRunFolderIndex;
            [ProtoBuf.ProtoMember(14)]
            public RegionEnrichmentStats RegionEnrichment;
            [ProtoBuf.ProtoMember(15)]
            public List<Tuple<string, string>> AmpliconTargetAndManifestNames;
            [ProtoBuf.ProtoMember(16)]
            public AmpliconManifest Manifest;
        }

        /// <summary>
        /// Protobuf message written by ApplyBamCrawler. Its field numbers must match on the side
        /// that reads the output.
        /// </summary>
        [Serializable]
        [ProtoBuf.ProtoContract]
        public class BamStatsOutputArguments
        {
            [ProtoBuf.ProtoMember(1)]
            public SampleStatistics SampleStats;
            [ProtoBuf.ProtoMember(2)]
            public SampleChromosomeStatistics SCS;
            [ProtoBuf.ProtoMember(3)]
            public Dictionary<string, PerTileStats> TileStats;
            [ProtoBuf.ProtoMember(4)]
            public RegionEnrichmentStats RegionEnrichment;
            [ProtoBuf.ProtoMember(5)]
            public List<AmpliconStatistics> Amplicons;
            [ProtoBuf.ProtoMember(6)]
            public Coverage[] ManifestCoverage;
            /// <summary>
            /// Per-read errors from the run, at most 1000 entries.
            /// </summary>
            [ProtoBuf.ProtoMember(7)]
            public List<string> ErrorMessages;
        }
    }
}
