/*
 * Reads tab-separated manifest files that are split into bracketed sections, turns them into
 * AmpliconManifest objects, checks them, and matches them to sample-sheet samples; Nextera
 * manifests are passed whole to the NexteraManifest constructor. Both amplicon parsers walk the
 * lines as a small state machine. A bracketed marker switches the current block, the first row
 * after a marker fills a column-index map through one of the GetManifestColumnAssignment
 * overloads, and later rows are read through that map. Target rows look up their probes by ID, so
 * [Probes] rows must come before [Targets] rows in a file. TruSeq intervals are grouped by
 * chromosome and then made non-overlapping by ReconcileIntervals. WriteReverseComplement is a
 * separate line-by-line rewrite that flips strands and reverse-complements sequence columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SequencingFiles;
using System.IO;
using Isis.Shared;
using System.Xml.Serialization;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// The class has no static fields, and every load builds its own lists and dictionaries, so
    /// calls share no state.
    /// </summary>
    public static class ManifestHelper
    {
        /// <summary>
        /// Matches header cells to the search names without regard to case and fills numbers with
        /// zero-based column indices, using -1 for an absent column. During matching it counts from
        /// 1 so that 0 can mean "not yet found", and it decrements every entry at the end. Example:
        /// the header "Target ID\tULSO Sequence\tDLSO Sequence" gives Target ID 0, ULSO 1, DLSO 2
        /// and Species -1. numbers must be all zeros on entry, because any nonzero entry is read as
        /// an earlier match.
        /// </summary>
        private static void GetManifestColumnAssignment(string manifestName, string[] bits, string[] names, bool[] required, int[] numbers)
        {
            // Set the column assignment for all the fields, error checking as we go
            // bits: Manifest fields
            // names: Search strings
            // required: Whether the contents of the column are required or not (note that this only makes sense in the context of the applied method!)
            // numbers: The matched column number
            for (int i = 0; i < bits.Length; i++)
            {
                for (int j = 0; j < names.Length; j++)
                {
                    // The third argument true makes the comparison ignore case, so "target id" and
                    // "TARGET ID" both match "Target ID".
                    if (string.Compare(bits[i], names[j], true) == 0)
                    {
                        // Exact match 
                        if (numbers[j] != 0)
                        {
                            // A nonzero slot means an earlier header cell already claimed this
                            // name.
                            throw new Exception(string.Format("Duplicate column header {0} in manifest {1}", bits[i], manifestName));
                        }
                        numbers[j] = i + 1;
                    }

                    // A "Target Sequence" header, in any case, also fills the Sequence slot. A
                    // header that has both "Sequence" and "Target Sequence" hits the duplicate
                    // error.
                    if (names[j] == "Sequence" && string.Compare(bits[i], "target sequence", true) == 0)
                    {
                        // This particular name is overloaded - allow both for compatibility 
                        if (numbers[j] != 0)
                        {
                            throw new Exception(string.Format("Duplicate column header {0} in manifest {1}", bits[i], manifestName));
                        }
                        numbers[j] = i + 1;
                    }
                }
            }

            // Make sure we found the required columns and adjust accordingly
            for (int i = 0; i < names.Length; i++)
            {
                // Entries are still 1-based here, so a value of 0 or less means the name was never
                // matched. Optional columns pass this check and become -1 on the next line.
                if (numbers[i] <= 0 && required[i])
                {
                    throw new Exception(string.Format("Missing column header {0} in manifest {1}", names[i], manifestName));
                }
                numbers[i]--;
            }
        }

        /// <summary>
        /// Case-sensitive variant used by the Riddler parser. Every tag is required, and the ref
        /// array is replaced by a new one whose entries are already zero-based. The outer loop runs
        /// over manifest columns and breaks on the first tag hit, so each column binds to at most
        /// one tag. A second column with the same header finds that tag already assigned and
        /// throws. Example: columns "Assay ID\tTarget Sequence" with tags {"Assay ID","Target
        /// Sequence"} give {0,1}.
        /// </summary>
        private static void GetManifestColumnAssignment(string manifestName, string[] columns, string[] requiredProbeTags, ref int[] requiredColumnToManifestColumn)
        {
            // Default column assignment to -1, meaning "column not found in manifest"
            requiredColumnToManifestColumn = new int[requiredProbeTags.Length];
            for (int i = 0; i < requiredProbeTags.Length; i++)
            {
                // -1 marks a tag as not found; any tag still unassigned after the scan triggers
                // the missing-column error below.
                requiredColumnToManifestColumn[i] = -1;
            }
            
            // Make a note of which are assigned so we can sanity check duplicates and missing columns
            bool[] assigned = new bool[requiredProbeTags.Length];

            // Get a flipped set of mappings so we iterate over the (smaller) number of search terms
            for (int manifestColumn = 0; manifestColumn < columns.Length; manifestColumn++)
            {
                for (int requiredColumn = 0; requiredColumn < requiredProbeTags.Length; requiredColumn++)
                {
                    // Plain == is an ordinal, case-sensitive comparison, unlike the other
                    // overload, so "assay id" does not match "Assay ID".
                    if (requiredProbeTags[requiredColumn] == columns[manifestColumn])
                    {
                        requiredColumnToManifestColumn[requiredColumn] = manifestColumn;
                        if (assigned[requiredColumn])
                        {
                            throw new ApplicationException(string.Format("Duplicate column header {0} in manifest {1}", columns[manifestColumn], manifestName));
                        }
                        // Make sure to only assign each column once to catch duplicates
                        assigned[requiredColumn] = true;
                        break;
                    }
                }
            }

            // This overload has no optional columns: every tag must appear in the header.
            for (int requiredColumn = 0; requiredColumn < requiredProbeTags.Length; requiredColumn++)
            {
                if (!assigned[requiredColumn])
                {
                    throw new ApplicationException(string.Format("Missing column header {0} in manifest {1}", requiredProbeTags[requiredColumn], manifestName));
                }
            }
        }

        /// <summary>
        /// Opens the file by path and hands the stream to the NexteraManifest constructor, using
        /// the file name without its directory as the manifest name. The using block disposes the
        /// stream as soon as the constructor returns, so all reading must happen inside the
        /// constructor. FileMode.Open throws if the file does not exist.
        /// </summary>
        public static Isis.Shared.NexteraManifest LoadNexteraManifest(string filePath, HashSet<string> ExcludeRegionGroups, Isis.Shared.NexteraManifest.ErrorHandler Error)
        {
            string manifestName = Path.GetFileName(filePath);
            
            using (Stream inputStream = new FileStream(filePath, FileMode.Open))
            {
                return new Isis.Shared.NexteraManifest(inputStream, manifestName, ExcludeRegionGroups, Error);
            }
        }

        /// <summary>
        /// Stream variant: the caller owns inputStream, it is not disposed here, and manifestName
        /// is used exactly as given.
        /// </summary>
        public static Isis.Shared.NexteraManifest LoadNexteraManifest(string manifestName, Stream inputStream, HashSet<string> ExcludeRegionGroups, Isis.Shared.NexteraManifest.ErrorHandler Error)
        {
            return new Isis.Shared.NexteraManifest(inputStream, manifestName, ExcludeRegionGroups, Error);
        }
        
        /// <summary>
        /// The name passed on is Path.GetFileName(filePath). GetAmpliconManifestsBySample later
        /// compares that name with sample-sheet entries.
        /// </summary>
        public static AmpliconManifest LoadTruSeqAmpliconManifest(string filePath)
        {
            string manifestName = Path.GetFileName(filePath);
            using (Stream inputStream = new FileStream(filePath, FileMode.Open))
            {
                return LoadTruSeqAmpliconManifest(manifestName, inputStream);
            }
        }

        /// <summary>
        /// Parses a TruSeq amplicon manifest into probes, targets and per-chromosome intervals, and
        /// stores the [Header] manifest value. Each target's full amplicon is built from its two
        /// probes and its sequence, then checked against its chromosome coordinates, either
        /// directly or through an optional TargetAlignment. It throws on a malformed row, an
        /// unknown probe ID, a duplicate target name, a bad base, or an empty [Probes] or [Targets]
        /// section. Disposing the StreamReader at the end also closes inputStream.
        /// </summary>
        public static AmpliconManifest LoadTruSeqAmpliconManifest(string manifestName, Stream inputStream)
        {
            AmpliconManifest manifest = new AmpliconManifest { Name = manifestName };
                       
            // Lets [Targets] rows resolve their TargetA and TargetB IDs to ProbeSet objects.
            Dictionary<string, ProbeSet> probeDictionary = new Dictionary<string, ProbeSet>();
            List<ProbeSet> probes = new List<ProbeSet>();
            List<ProbeSetTarget> targets = new List<ProbeSetTarget>();
            // Used only to detect duplicate target names.
            Dictionary<string, ProbeSetTarget> targetsByName = new Dictionary<string, ProbeSetTarget>();
            // Intervals are collected as read, keyed by chromosome and kept in file order until
            // ReconcileIntervals trims the overlaps.
            Dictionary<string, List<GenomicInterval>> intervalsByChrName = new Dictionary<string, List<GenomicInterval>>();

            // Set up names and required fields for (later) consistency checking
            string[] requiredProbeFieldNames = new string[] { "Target ID", "Species",  "Build ID", "Submitted Sequence", "Chromosome",
                                                "Start Position", "End Position", "Strand",
                                                    "ULSO Sequence", "DLSO Sequence", "Probe Strand"};
            // Matches requiredProbeFieldNames by position: only Target ID, ULSO Sequence and DLSO
            // Sequence must appear in the header, and the other columns are read only when
            // present.
            bool[] requiredProbeFieldRequired = new bool[] { true, false, false, false, false, false, false, false, true, true, false };
            // Filled by the header row of [Probes] with zero-based column indices, using -1 for
            // absent optional columns.
            int[] requiredProbeFieldsToBits = new int[requiredProbeFieldNames.Length];

            string[] targetTags = new string[] { "TargetA", "TargetB", "Target Number", "Species", "Build ID", "Chromosome", 
                                                "Start Position", "End Position", "Probe Strand", "Sequence", "TargetAlignment",
                                                "Clip Read Direction","Clip Upstream","Clip Downstream" };
            // Matches targetTags by position: Species, Build ID, TargetAlignment and the three
            // soft-clip columns are optional, and the rest are required.
            bool[] requiredTargetFieldRequired = new bool[] { true, true, true, false, false, true, true, true, true, true, false, false, false, false };
            int[] requiredTargetFieldsToBits = new int[targetTags.Length];

            string[] intervalTags = new string[] { "Species", "Build ID", "Chromosome", "Target Start", "Target Stop" };
            // Only chromosome, start and stop are required; Species and Build ID are matched but
            // never read here.
            bool[] requiredInterfaceFieldRequired = new bool[] { false, false, true, true, true };
            int[] requiredIntervalFieldsToBits = new int[intervalTags.Length];

            using (StreamReader reader = new StreamReader(inputStream))
            {
                // Reset to -1 at each marker so that the increment below numbers the first
                // following row 0, the column header.
                int lineNumberInManifestBlock = -1;
                // Rows before any marker fall under None: the first is treated as a header row
                // that matches no block, and the rest reach no switch case, so all are ignored.
                ManifestBlockType currentBlock = ManifestBlockType.None;
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null) break;
                    // TrimEnd also strips trailing tabs, so a row whose last cells are empty has
                    // fewer bits than the header. This is why the optional TargetAlignment and
                    // soft-clip columns are checked against bits.Length.
                    line = line.TrimEnd();
                    // Blank lines neither end a block nor count toward lineNumberInManifestBlock.
                    if (line.Length == 0) 
                        continue;

                    string[] bits = line.Split('\t');

                    // A marker must stand alone in the first cell, with exactly this case.
                    if (bits[0] == "[Probes]")
                    {
                        currentBlock = ManifestBlockType.Probes;
                        lineNumberInManifestBlock = -1;
                        continue;
                    }
                    
                    if (bits[0] == "[Targets]")
                    {
                        currentBlock = ManifestBlockType.Targets;
                        lineNumberInManifestBlock = -1;
                        continue;
                    }

                    if (bits[0] == "[Header]")
                    {
                        currentBlock = ManifestBlockType.Header;
                        lineNumberInManifestBlock = -1;
                        continue;
                    }

                    if (bits[0] == "[Intervals]")
                    {
                        currentBlock = ManifestBlockType.Intervals;
                        lineNumberInManifestBlock = -1;
                        continue;
                    }


                    // Process header line or field names line
                    lineNumberInManifestBlock++;

                    // Row 0 of a data block is its column header. In [Header], only the first row
                    // is examined: if its first cell is "Manifest" in any case and a value
                    // follows, that value becomes HeaderSection.Manifest. Later [Header] rows
                    // reach no switch case.
                    if (lineNumberInManifestBlock == 0)
                    {
                        if (currentBlock == ManifestBlockType.Probes)
                        {
                            GetManifestColumnAssignment(manifestName, bits, requiredProbeFieldNames, requiredProbeFieldRequired, requiredProbeFieldsToBits);
                        }
                        else if (currentBlock == ManifestBlockType.Targets)
                        {
                            GetManifestColumnAssignment(manifestName, bits, targetTags, requiredTargetFieldRequired, requiredTargetFieldsToBits);
                        }
                        else if (currentBlock == ManifestBlockType.Intervals)
                        {
                            GetManifestColumnAssignment(manifestName, bits, intervalTags, requiredInterfaceFieldRequired, requiredIntervalFieldsToBits);
                        }
                        else if (currentBlock == ManifestBlockType.Header)
                        {
                            if (bits[0].ToLower().Equals("manifest"))
                            {
                                if (bits.Length > 1)
                                {
                                    // Unlikely case where VariantCaller doesn't add the name of the manifest to [Header]Manifest
                                    manifest.HeaderSection.Manifest = bits[1];
                                }
                            }
                        }
                        continue;
                    }


                    switch (currentBlock)
                    {
                        case ManifestBlockType.Probes:
                            try
                            {
                                // LocusID comes from the required Target ID column, so a header
                                // that passed validation guarantees its index is not -1.
                                var probeSet = new ProbeSet
                                                    {
                                                        LocusID = bits[requiredProbeFieldsToBits[0]],
                                                    };
                                // An optional field is read only when its column index is not -1.
                                // A row too short for a present column throws
                                // IndexOutOfRangeException, which the catch below wraps together
                                // with the line text.
                                if (requiredProbeFieldsToBits[1] >= 0) 
                                    probeSet.Species = bits[requiredProbeFieldsToBits[1]];
                                if (requiredProbeFieldsToBits[2] >= 0)
                                    probeSet.BuildID = bits[requiredProbeFieldsToBits[2]];
                                if (requiredProbeFieldsToBits[3] >= 0)
                                    probeSet.SubmittedSequence = bits[requiredProbeFieldsToBits[3]];
                                if (requiredProbeFieldsToBits[4] >= 0) 
                                    probeSet.Chromosome = bits[requiredProbeFieldsToBits[4]];
                                // int.Parse throws on blank or non-numeric positions; those errors
                                // are also wrapped by the catch.
                                if (requiredProbeFieldsToBits[5] >= 0)
                                    probeSet.StartPosition = int.Parse(bits[requiredProbeFieldsToBits[5]]);
                                if (requiredProbeFieldsToBits[6] >= 0)
                                    probeSet.EndPosition = int.Parse(bits[requiredProbeFieldsToBits[6]]);
                                // Only "-" means reverse; "+" or any other value leaves the flag
                                // false.
                                if (requiredProbeFieldsToBits[7] >= 0)
                                    probeSet.SubmittedSequenceReverseStrand = (bits[requiredProbeFieldsToBits[7]] == "-");
                                // Read2Tag is the ULSO as written and enters the full amplicon
                                // reverse-complemented at its end. Read1Tag is the reverse
                                // complement of the DLSO and starts the full amplicon unchanged.
                                probeSet.Read2Tag = bits[requiredProbeFieldsToBits[8]].ToUpperInvariant();
                                probeSet.Read1Tag = Utilities.GetReverseComplement(bits[requiredProbeFieldsToBits[9]]).ToUpperInvariant();
                                if (requiredProbeFieldsToBits[10] >= 0)
                                    probeSet.ReverseStrand = (bits[requiredProbeFieldsToBits[10]] == "-");
                                
                                probes.Add(probeSet);
                                probeDictionary[probeSet.LocusID] = probeSet;
                            }
                            catch (Exception x)
                            {
                                // Formatting x embeds the whole exception text, including its type
                                // and stack trace, after the offending line.
                                throw new Exception(string.Format("Syntax error in [Probes] section of manifest file.  Invalid line '{0}', detailed exception: {1}",
                                                                    line, x));
                            }
                            break;
                        case ManifestBlockType.Targets:
                            // TargetA, TargetB and Target Number are required, so their indices
                            // are valid. This case has no try block, so index or parse errors here
                            // propagate without the line text.
                            string targetA = bits[requiredTargetFieldsToBits[0]];
                            string targetB = bits[requiredTargetFieldsToBits[1]];
                            string index = bits[requiredTargetFieldsToBits[2]];

                            // Both probe IDs must already be known, which is why [Probes] rows
                            // have to come before [Targets] rows.
                            if (!probeDictionary.ContainsKey(targetA))
                                throw new Exception(string.Format("Invalid manifest: Probe ID {0} present in [Targets] block but not listed in [Probes]", targetA));
                            if (!probeDictionary.ContainsKey(targetB))
                                throw new Exception(string.Format("Invalid manifest: Probe ID {0} present in [Targets] block but not listed in [Probes]", targetB));

                            var target = new ProbeSetTarget();

                            // Examples: A="P1", B="P1", number "2" gives "P1.2", and an empty
                            // number gives "P1". A="P1", B="P2", number "2" gives "P1.P2.2", and
                            // with an empty number it gives "P1.P2.".
                            if ( targetA == targetB )
                                target.Name = index.Length == 0 ? string.Format("{0}", targetA) :
                                                                    string.Format("{0}.{1}", targetA, index);
                            else
                                target.Name = string.Format("{0}.{1}.{2}", targetA, targetB, index);

                            target.Manifest = manifest;
                            target.ProbeA = probeDictionary[targetA];
                            target.ProbeB = probeDictionary[targetB];

                            // An empty Target Number counts as index 1; any other non-numeric text
                            // makes int.Parse throw.
                            target.Index = index.Length == 0 ? 1 : int.Parse(index);

                            // The target is listed once under each distinct probe; when both IDs
                            // resolve to the same probe it is added only once.
                            target.ProbeA.Targets.Add(target);
                            if (target.ProbeA != target.ProbeB)
                                target.ProbeB.Targets.Add(target);
                            
                            // Species is an optional parameter
                            if (requiredTargetFieldsToBits[3] >= 0) 
                                target.Species = bits[requiredTargetFieldsToBits[3]];

                            // Build is an optional parameter
                            if (requiredTargetFieldsToBits[4] >= 0) 
                                target.Build = bits[requiredTargetFieldsToBits[4]];

                            // Chromosome information (in a virtual sense) is derived from the probe, but taken directly from the manifest
                            target.Chromosome = bits[requiredTargetFieldsToBits[5]];
                            // Required coordinates; int.Parse throws on bad text, unwrapped.
                            target.StartPosition = int.Parse(bits[requiredTargetFieldsToBits[6]]);
                            target.EndPosition = int.Parse(bits[requiredTargetFieldsToBits[7]]);
                            // Only "-" marks the probe strand as reverse.
                            target.ReverseStrand = (bits[requiredTargetFieldsToBits[8]] == "-");
                            target.Sequence = bits[requiredTargetFieldsToBits[9]].ToUpperInvariant();

                            // TargetAlignment is an optional parameter
                            if (requiredTargetFieldsToBits[10] >= 0 && requiredTargetFieldsToBits[10] < bits.Length)
                            {
                                // The column may exist in the header yet be missing from this row
                                // after TrimEnd. An empty cell also leaves ReferenceAlignment
                                // null, which selects the plain length check below.
                                var targetAlignment = bits[requiredTargetFieldsToBits[10]];
                                if (!String.IsNullOrEmpty(targetAlignment))
                                    target.ReferenceAlignment = ManifestAlignment.ParseTargetAlignment(targetAlignment);
                            }

                            // Soft-clip params are optional if the columns are present
                            if (requiredTargetFieldsToBits[11] >= 0 && requiredTargetFieldsToBits[13] < bits.Length)
                            {
                                // Runs when the Clip Read Direction column exists and the row
                                // reaches the Clip Downstream column. The upstream and downstream
                                // values must then parse as integers.
                                target.SoftClipReadDirection = bits[requiredTargetFieldsToBits[11]];
                                target.SoftClipUpstream = int.Parse(bits[requiredTargetFieldsToBits[12]]);
                                target.SoftClipDownstream = int.Parse(bits[requiredTargetFieldsToBits[13]]);
                            }

                            // Reverse complement of the inner target sequence only, without the
                            // probe ends.
                            target.ReverseSequence = Utilities.GetReverseComplement(target.Sequence);

                            // Full amplicon = ProbeB's reverse-complemented DLSO + target sequence
                            // + ProbeA's reverse-complemented ULSO. Example: a 20-base Read1Tag, a
                            // 105-base sequence and a 25-base ULSO give 150 bases.
                            target.FullAmpliconSequence = target.ProbeB.Read1Tag + target.Sequence + Utilities.GetReverseComplement(target.ProbeA.Read2Tag);
                            // Checked after assembly, so a bad character in either probe or in the
                            // sequence is caught in one pass. Lowercase letters fail here.
                            VerifyBases(target.FullAmpliconSequence);
                            target.FullReverseSequence = Utilities.GetReverseComplement(target.FullAmpliconSequence);

                            // Coordinates are inclusive: Start 1001 and End 1150 give 150.
                            int chromosomalInterval = target.EndPosition - target.StartPosition + 1;
                            // Without an alignment the amplicon must be ungapped against the
                            // reference, so the 150-base example needs End - Start + 1 = 150.
                            if (target.ReferenceAlignment == null)
                            {
                                // Only check consistency if no alignment is present in manifest
                                if (target.FullAmpliconSequence.Length != chromosomalInterval)
                                    throw new Exception(string.Format("Error in manifest {0}: Amplicon start and end positions don't match sequence length for target {1}:{2}\nAmplicon length {3}, chromosome interval length {4}",
                                        manifestName, targetA, targetB, target.FullAmpliconSequence.Length, chromosomalInterval));
                            }
                            else
                            {
                                // Replaces the target sequence's own length with the number of
                                // reference bases its alignment covers, keeping the probe lengths.
                                // Example: amplicon 150, sequence 105 and an alignment spanning
                                // 107 reference bases give 150 + 107 - 105 = 152, which must equal
                                // End - Start + 1.
                                int referenceSpan = (target.FullAmpliconSequence.Length + (int)target.ReferenceAlignment.GetReferenceSpan()) - target.Sequence.Length;

                                // The alignment's read span must equal the target sequence length;
                                // otherwise the reference span above would mix two different
                                // lengths.
                                if (target.Sequence.Length != target.ReferenceAlignment.GetReadSpan()) // Check read length==target read length
                                {
                                    string msg = string.Format("Error in manifest {0}: ", manifestName);
                                    msg += string.Format("Optional TargetAlignment field implies a target length of {0}, but the target sequence length is {1}",
                                        target.ReferenceAlignment.GetReadSpan(), target.Sequence.Length);
                                    throw new Exception(msg);
                                }

                                if (referenceSpan != chromosomalInterval) // Check reference span==chromosomal span
                                {
                                    string msg = string.Format("Error in manifest {0}: ", manifestName);
                                    msg += string.Format("Amplicon start and end positions don't match sequence length and alignment for target {0}\n", target.Name);
                                    msg += string.Format("Observed amplicon reference span: {0} Expected reference span: {1}", referenceSpan, chromosomalInterval);
                                    throw new Exception(msg);
                                }
                            }

                            targets.Add(target);
                            // Target names must be unique within the file; a repeat throws here.
                            if (targetsByName.ContainsKey(target.Name))
                                throw new Exception(string.Format("Error in manifest {0}: Target '{1}' is duplicated!", manifestName, target.Name));

                            targetsByName[target.Name] = target;
                            break;
                        case ManifestBlockType.Intervals:

                            // A row too short to reach the Target Stop column is rejected early
                            // with a readable message. Other index or parse failures fall into the
                            // catch below.
                            if (requiredIntervalFieldsToBits[4] >= bits.Length)
                                throw new Exception(string.Format("Syntax error in [Intervals] section of manifest file.  Invalid line '{0}', detailed exception: {1}",
                                                                line, "Check for missing values."));


                            try
                            {
                                string chromosome = bits[requiredIntervalFieldsToBits[2]];
                                string start = bits[requiredIntervalFieldsToBits[3]];
                                string stop = bits[requiredIntervalFieldsToBits[4]];

                                // Each chromosome's list is created with its first interval.
                                // Chromosome names are compared case-sensitively by the default
                                // string comparer.
                                if ( ! intervalsByChrName.ContainsKey(chromosome))
                                    intervalsByChrName[chromosome] = new List<GenomicInterval>();

                                // Start and stop are stored as given; nothing here requires start
                                // <= stop.
                                GenomicInterval interval = new GenomicInterval(int.Parse(start), int.Parse(stop));
                                intervalsByChrName[chromosome].Add(interval);


                            }
                            catch (Exception x)
                            {
                                throw new Exception(string.Format("Syntax error in [Intervals] section of manifest file.  Invalid line '{0}', detailed exception: {1}", 
                                                                    line, x ) );
                            }


                            break;
                    }
                }
            }

            // An empty result means the section was missing, held only a header row, or the file
            // had no markers at all.
            manifest.Probes = probes.ToArray();
            if (manifest.Probes.Length == 0)
                throw new Exception(string.Format("Manifest file {0}: [Probes] section is missing or empty", manifestName));

            manifest.Targets = targets.ToArray();
            if (manifest.Targets.Length == 0)
                throw new Exception(string.Format("Manifest file {0}: [Targets] section is missing or empty", manifestName));

            // Overlaps are resolved only after every row is read, so the order of [Intervals] rows
            // decides which interval keeps contested bases.
            manifest.Intervals = ReconcileIntervals(intervalsByChrName);

            return manifest;
        }

        /// <summary>
        /// Makes each chromosome's intervals non-overlapping. Intervals earlier in list order keep
        /// their bases, and each later interval is dropped, trimmed or split around them. The
        /// candidate lists are edited in place, dropped intervals are marked with Start = End = -1,
        /// and only unmarked intervals are copied out, so the output keeps list order and is not
        /// sorted. Examples against [100,200]: [150,300] becomes [201,300], [50,250] becomes
        /// [50,99] and [201,250], and [120,180] is dropped.
        /// </summary>
        private static Dictionary<string, List<GenomicInterval>> ReconcileIntervals(Dictionary<string, List<GenomicInterval>> CandidateIntervalByChromosome)
        {
            Dictionary<string, List<GenomicInterval>> Refined = new Dictionary<string, List<GenomicInterval>>();

            foreach(var ChromosomeAndValue in CandidateIntervalByChromosome)
            {
                List<GenomicInterval> Candidate = ChromosomeAndValue.Value;
                string ChromosomeName = ChromosomeAndValue.Key;
                // Every input chromosome gets a key in the result, even one with no candidates.
                Refined.Add(ChromosomeName, new List<GenomicInterval>());

                // save a few computes.  If Candidate.Count == 0 then a query can only return 0.
                if (Candidate.Count == 0)
                    continue;

                // One pass through the list to refine based on (what was added to the refined list)
                for (int i = 0, Count = Candidate.Count; i < Count; i++)
                {
                    // The intent here is to space-out the intervals as much as possible.  Since we
                    // look for things that overlap, we should finish faster.
                    GenomicInterval interval = Candidate[i];

                    // Start < 0 is the removal mark set below, so marked intervals are neither
                    // compared nor copied. An interval read from the manifest with a negative
                    // start is treated the same way.
                    if (interval.Start < 0)
                        continue;

                    // The bound uses the live Candidate.Count, so a piece inserted during this
                    // pass is also compared. That piece starts right after interval.End, so it is
                    // left unchanged.
                    for (int j = i + 1; j < Candidate.Count; j++)
                    {
                        GenomicInterval target = Candidate[j];

                        if (target.Start < 0)
                            continue;

                        // An interval fully covered by the earlier one is marked rather than
                        // removed, so list indices stay stable during the pass.
                        if (target.Start >= interval.Start && target.End <= interval.End)
                        {
                            // in interval
                            // Mark for removal
                            target.Start = -1;
                            target.End = -1;
                            continue;
                        }

                        if (target.Start < interval.Start && target.End > interval.End)
                        {
                            // intercepts interval and extends on both
                            // sides.  Need to break in two. 
                            GenomicInterval New = new GenomicInterval(interval.End + 1, target.End);
                            // The right remainder [interval.End+1, target.End] is placed right
                            // after target, which keeps the left remainder. Example: [50,250]
                            // against [100,200] becomes [50,99] followed by [201,250].
                            Candidate.Insert(j + 1, New);
                            // The new right-hand piece sits just after the target, so it is later
                            // taken as an outer candidate in its own turn.
                            Count++;

                            target.End = interval.Start - 1;
                            continue;
                        }

                        // The remaining overlaps touch one side only. Trimming to interval.Start -
                        // 1 or interval.End + 1 leaves an adjacent, non-overlapping piece; for
                        // example, [80,150] against [100,200] becomes [80,99].
                        if (target.Start <= interval.End && target.End >= interval.Start)
                        {
                            // intercepts interval on one side only 
                            if (target.Start < interval.Start)
                            {
                                // Intercepts at the start of the interval, trim intercept 
                                target.End = interval.Start - 1;
                                continue;
                            }
                            else if (target.End > interval.End)
                            {
                                // Intercepts at the end, trim intercept
                                target.Start = interval.End + 1;
                                continue;
                            }

                        }

                    }

                    // Added after every later interval has been trimmed against it. Once an
                    // interval serves as the outer interval it is not changed again.
                    Refined[ChromosomeName].Add(interval);
                }



            }

            return Refined;
        }


        /// <summary>
        /// Path wrapper like the TruSeq one: the manifest name is the file name only, and
        /// FileMode.Open throws if the file does not exist.
        /// </summary>
        public static AmpliconManifest LoadRiddlerManifest(string filePath)
        {
            string manifestName = Path.GetFileName(filePath);
            using (Stream inputStream = new FileStream(filePath, FileMode.Open))
            {
                return LoadRiddlerManifest(manifestName, inputStream);
            } 
        }

        /// <summary>
        /// Load 1-index gene amplicon specification.  
        /// </summary>
        public static AmpliconManifest LoadRiddlerManifest(string manifestName, Stream inputStream)
        {
            // Each assay becomes one ProbeSet and one target. The target's amplicon sequence is
            // its own coordinate system: its Chromosome is its AmpliconID and its positions run
            // from 1 to the sequence length. Only [Header], [Probes] and [Targets] markers are
            // recognised, and every listed column is required with an exact-case header.
            AmpliconManifest manifest = new AmpliconManifest { Name = manifestName };

            Dictionary<string, ProbeSet> probeDictionary = new Dictionary<string, ProbeSet>();
            List<ProbeSet> probes = new List<ProbeSet>();
            List<ProbeSetTarget> targets = new List<ProbeSetTarget>();
            Dictionary<string, ProbeSetTarget> targetsByName = new Dictionary<string, ProbeSetTarget>();

            // Mapping from amplicon id to assay fields
            // Needed to perform some error checking in Targets block
            Dictionary<string, TargetedRnaSeqData> assayFieldsById = new Dictionary<string, TargetedRnaSeqData>();

            // Set up names and required fields for (later) consistency checking
            string[] requiredProbeFieldNames = new string[] { "Gene Name", "Transcript ID", "Assay ID",
                                                                "Left Exon", "Right Exon",
                                                                "ULSO Sequence", "DLSO Sequence"
                                                            };
            // Stays null until the [Probes] header row; the ref overload then replaces it with a
            // new array. Row 0 of a block is always handled as its header, so data rows are read
            // only after that.
            int[] requiredProbeFieldsToBits = null; // The first time through initializes to correct size

            string[] requiredTargetFieldNames = new string[] { "Assay ID", "Target Sequence" };
            int[] requiredTargetFieldsToBits = null; // The first time through initializes to correct size

            using (StreamReader reader = new StreamReader(inputStream))
            {
                int lineNumberInManifestBlock = -1;
                ManifestBlockType currentBlock = ManifestBlockType.None;

                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null) 
                        break;

                    // Trim strips leading as well as trailing whitespace, tabs included, before
                    // the split.
                    line = line.Trim();
                    if (line.Length == 0)
                        continue;

                    string[] bits = line.Split('\t');

                    if (bits[0] == "[Header]")
                    {
                        currentBlock = ManifestBlockType.Header;
                        lineNumberInManifestBlock = -1;
                        continue;
                    }

                    if (bits[0] == "[Probes]")
                    {
                        currentBlock = ManifestBlockType.Probes;
                        lineNumberInManifestBlock = -1;
                        continue;
                    }

                    if (bits[0] == "[Targets]")
                    {
                        currentBlock = ManifestBlockType.Targets;
                        lineNumberInManifestBlock = -1;
                        continue;
                    }

                    // Process header line or field names line
                    lineNumberInManifestBlock++;
                    
                    // Row 0 is the column header. In [Header], and before any marker, row 0 is
                    // skipped, and later rows there reach the default case.
                    if (lineNumberInManifestBlock == 0)
                    {
                        if (currentBlock == ManifestBlockType.Probes)
                        {
                            GetManifestColumnAssignment(manifestName, bits, requiredProbeFieldNames, ref requiredProbeFieldsToBits);
                        }
                        else if (currentBlock == ManifestBlockType.Targets)
                        {
                            GetManifestColumnAssignment(manifestName, bits, requiredTargetFieldNames, ref requiredTargetFieldsToBits);
                        }
                        continue;
                    }

                    switch (currentBlock)
                    {
                        case ManifestBlockType.Probes:
                            // Assay ID is the shared key for probes, targets and target names.
                            // Split never yields null, so this check catches empty cells.
                            string assayID = bits[requiredProbeFieldsToBits[2]];
                            if (string.IsNullOrEmpty(assayID))
                                throw new ApplicationException(string.Format("Manifest {0}: Missing or empty Assay ID", manifestName));
                            if (assayFieldsById.ContainsKey(assayID))
                                throw new ApplicationException(string.Format("Manifest {0}: Assay ID {1} occurs multiple times in the [Probes] block",manifestName, assayID));


                            var assayFields = new TargetedRnaSeqData() {
                                GeneName = bits[requiredProbeFieldsToBits[0]],
                                TranscriptID = bits[requiredProbeFieldsToBits[1]],
                                LeftExon = bits[requiredProbeFieldsToBits[3]],
                                RightExon = bits[requiredProbeFieldsToBits[4]],
                            };

                            if (string.IsNullOrEmpty(assayFields.GeneName))
                                throw new ApplicationException(string.Format("Manifest {0}: Gene name is empty for Assay ID {1}", manifestName, assayID));
                            if (string.IsNullOrEmpty(assayFields.TranscriptID))
                                throw new ApplicationException(string.Format("Manifest {0}: Transcript ID is empty for Assay ID {1}", manifestName, assayID));
                            
                            int exonNumber;
                            // TryParse rejects blank or non-numeric text and 0 is allowed. Only
                            // the original strings are kept; the parsed value is discarded.
                            if (!int.TryParse(assayFields.LeftExon, out exonNumber) || exonNumber < 0)
                                throw new ApplicationException(string.Format("Manifest {0}: Invalid value ({1}) for Left Exon associated with Assay ID {2}, expected integer >= 0", manifestName, assayFields.LeftExon, assayID));
                            if (!int.TryParse(assayFields.RightExon, out exonNumber) || exonNumber < 0)
                                throw new ApplicationException(string.Format("Manifest {0}: Invalid value ({1}) for Right Exon associated with Assay ID {2}, expected integer >= 0", manifestName, assayFields.RightExon, assayID));

                            // Stored only after every field check passes, so a rejected row leaves
                            // nothing behind.
                            assayFieldsById[assayID] = assayFields;

                            // Exactly comparable to TS ProbeSet!!!
                            var probeSet = new ProbeSet()
                            {
                                LocusID = assayID,
                                Read2Tag = bits[requiredProbeFieldsToBits[5]].ToUpperInvariant(),
                                Read1Tag = Utilities.GetReverseComplement(bits[requiredProbeFieldsToBits[6]].ToUpperInvariant()),
                            };

                            // Here the DLSO is uppercased before it is reverse-complemented. The
                            // empty checks run on the finished tags.
                            if(string.IsNullOrEmpty(probeSet.Read1Tag))
                                throw new ApplicationException(string.Format("Manifest {0}: DLSO Sequence is empty for Assay ID {1}", manifestName, assayID));
                            if (string.IsNullOrEmpty(probeSet.Read2Tag))
                                throw new ApplicationException(string.Format("Manifest {0}: ULSO Sequence is empty for Assay ID {1}", manifestName, assayID));

                            probes.Add(probeSet);
                            probeDictionary[probeSet.LocusID] = probeSet;
                        break;


                    case ManifestBlockType.Targets:
                        // The Assay ID must already have a [Probes] row.
                        assayID = bits[requiredTargetFieldsToBits[0]];
                        TargetedRnaSeqData targetFields;
                        
                        // We allow the Target block to have duplicate assay IDs, in practice the probe block defines unique assays
                        if (!assayFieldsById.TryGetValue(assayID,out targetFields))
                            throw new ApplicationException(string.Format("Manifest {0}: Assay ID {1} present in [Targets] block but not listed in [Probes]", manifestName, assayID));

                        ProbeSet targetProbeSet;
                        if(!probeDictionary.TryGetValue(assayID, out targetProbeSet))
                            throw new ApplicationException(string.Format("Manifest {0}: Assay ID {1} present in [Targets] block but not listed in [Probes]", manifestName, assayID));

                        // Each assay may have at most one target row; a second one throws.
                        if (targetsByName.ContainsKey(assayID))
                            throw new Exception(string.Format("Manifest {0}: Assay ID '{1}' is duplicated!", manifestName, assayID));


                        // AmpliconID joins gene, transcript, left exon, right exon and assay with
                        // dots, for example "G1.T1.2.3.A7". Only ProbeA is set.
                        var target = new ProbeSetTarget()
                        {
                            ProbeA = targetProbeSet,
                            Manifest = manifest,
                            Name = assayID,
                            
                            GeneName = targetFields.GeneName, 
                            AssayID = assayID,

                            AmpliconID = string.Format("{0}.{1}.{2}.{3}.{4}", targetFields.GeneName,
                                                    targetFields.TranscriptID,
                                                    targetFields.LeftExon,
                                                    targetFields.RightExon,
                                                    assayID),

                            FullAmpliconSequence = bits[requiredTargetFieldsToBits[1]],
                            
                            // Fields needed down the processing path
                            Index = 1, // Always set to 1 given current maifest logic
                        };
                        // The target sequence is taken exactly as written, without uppercasing, so
                        // VerifyBases below rejects lowercase input.
                        target.FullReverseSequence = Utilities.GetReverseComplement(target.FullAmpliconSequence);
                        // Using the AmpliconID as the chromosome, with positions 1 to length, lets
                        // later code treat each amplicon as its own reference; a 120-base sequence
                        // gets Start 1 and End 120.
                        target.Chromosome = target.AmpliconID; // Fake out the rest of the software
                        target.StartPosition = 1; // Relative inside amplicon
                        target.EndPosition = target.FullAmpliconSequence.Length; // Relative inside amplicon

                        target.ProbeA.Targets.Add(target);

                        VerifyBases(target.FullAmpliconSequence);

                        // The reverse strand must begin with the ULSO and the forward strand with
                        // the reverse-complemented DLSO, which places the two probes at the two
                        // ends of the amplicon.
                        if (!target.FullReverseSequence.StartsWith(probeDictionary[target.Name].Read2Tag))
                            throw new Exception(string.Format("Manifest {0}: Target sequence for Assay ID '{1}' is inconsistent with ULSO", manifestName, assayID));
                        if (!target.FullAmpliconSequence.StartsWith(probeDictionary[target.Name].Read1Tag))
                            throw new Exception(string.Format("Manifest {0}: Target sequence for Assay ID '{1}' is inconsistent with DLSO", manifestName, assayID));
                                                    
                        targets.Add(target);
                        // Keyed by AssayID, which equals Name, so the duplicate check above sees
                        // it.
                        targetsByName[target.AssayID] = target;
                        break;

                    default:
                        break;
                    }
                }
            }


            // Same empty-section checks as the TruSeq parser; this format produces no intervals.
            manifest.Probes = probes.ToArray();
            if (manifest.Probes.Length == 0)
                throw new Exception(string.Format("Manifest file {0}: [Probes] section is missing or empty", manifestName));

            manifest.Targets = targets.ToArray();
            if (manifest.Targets.Length == 0)
                throw new Exception(string.Format("Manifest file {0}: [Targets] section is missing or empty", manifestName));

            return manifest;
        }

        /// <summary>
        /// Puts each sample's manifest at index sampleIdx + 1, so slot k holds the manifest of
        /// sample k under 1-based numbering. Slot 0 is filled only when there is exactly one
        /// manifest. With several manifests, a sample is matched by comparing the file name part of
        /// its ManifestFileName with each manifest's Name, which the file loaders set through
        /// Path.GetFileName. The first match wins and no match throws. With zero samples the result
        /// has a single slot.
        /// </summary>
        public static AmpliconManifest[] GetAmpliconManifestsBySample(AmpliconManifest[] manifests, SampleSheet sheet)
        {
            AmpliconManifest[] sampleManifests = new AmpliconManifest[sheet.Samples.Count + 1];
            if (manifests.Length == 1)
            {
                // Special case: There's exactly one single manifest
                // We don't need to do any mapping from sample to manifest
                // airway is using this case, because SampleSheet.Samples.ManifestFileName is empty
                sampleManifests[0] = manifests[0];
            }
            for (int sampleIdx = 0; sampleIdx < sheet.Samples.Count; sampleIdx++)
            {
                if (manifests.Length == 1)
                {
                    // Special case: There's exactly one single manifest
                    // We don't need to do any mapping from sample to manifest
                    // airway is using this case, because SampleSheet.Samples.ManifestFileName is empty.
                    sampleManifests[sampleIdx + 1] = manifests[0];
                }
                else
                {
                    // == compares names ordinally and case-sensitively, so the sample sheet must
                    // use the file name's exact case.
                    foreach (AmpliconManifest m in manifests)
                    {
                        // Find the manifest created for this particilar sample
                        if (m.Name == Path.GetFileName(sheet.Samples[sampleIdx].ManifestFileName))
                        {
                            sampleManifests[sampleIdx + 1] = m;
                            break;
                        }
                    }
                    // This check also catches an empty manifests array whenever the sheet has any
                    // sample.
                    if (sampleManifests[sampleIdx + 1] == null)
                        throw new ApplicationException(string.Format("Error in sample sheet: Invalid amplicon manifest file for sample {0}", sampleIdx + 1));
                }
            }
            return sampleManifests;
        }

        /// <param name="runFolder">Only used for error reporting</param>
        public static AmpliconManifest[] LoadAmpliconManifests(bool useRiddlerManifest, SampleSheet sheet, string runFolder)
        {
            // Loads one manifest for each sheet.Manifests entry, in the same order, and the flag
            // picks the Riddler or TruSeq parser for all of them. A missing path throws
            // FileNotFoundException naming the run folder before that file is parsed.
            List<string> manifestFileNames = sheet.Manifests;
            AmpliconManifest[] manifests = new AmpliconManifest[(manifestFileNames).Count];
            for (int i = 0; i < manifests.Length; i++)
            {
                string filename = manifestFileNames[i];
                if (!File.Exists(filename))
                    throw new System.IO.FileNotFoundException(string.Format("Manifest file {0} not found for run folder {1} - please check the file name and try again",
                        filename, runFolder));

                manifests[i] = new AmpliconManifest();

                if (useRiddlerManifest)
                    manifests[i] = LoadRiddlerManifest(filename);
                else
                    manifests[i] = LoadTruSeqAmpliconManifest(filename);
            }
            return manifests;
        }

        /// <summary>
        /// Throws if invalid characters are found. Remember that this method gets invoked with _both_ left and right reads!
        /// </summary>
        private static void VerifyBases(string sequence)
        {
            // Accepts only uppercase A, C, G, N and T. Lowercase bases or any other character
            // throw, and an empty sequence passes.
            foreach (char c in sequence)
            {
                switch (c)
                {
                    case 'A':
                    case 'C':
                    case 'G':
                    case 'N':
                    case 'T':
                        break;

                    default:
                        throw new ApplicationException(string.Format("Invalid character '{0}' seen in sequence '{1}'", c, sequence));
                }
            }
        }

        /// <summary>
        /// Maps each target Name to its ProbeA; the ProbeB of a two-probe TruSeq target is not
        /// included. Dictionary.Add throws ArgumentException if two targets share a name, which
        /// both loaders already reject.
        /// </summary>
        public static Dictionary<string, ProbeSet> GetTargetNameToProbeMapping(AmpliconManifest manifest)
        {
            Dictionary<string, ProbeSet> sampleToProbe = new Dictionary<string, ProbeSet>();

            foreach (ProbeSetTarget target in manifest.Targets)
                sampleToProbe.Add(target.Name, target.ProbeA);

            return sampleToProbe;
        }

        /// <summary>
        /// Rewrites a manifest file into its reverse-strand form. In [Probes], the ULSO and DLSO
        /// cells are swapped and then, like Strand and Probe Strand, transformed; in [Targets],
        /// Probe Strand and Sequence are transformed. A transformation turns "+" into "-" and back
        /// and reverse-complements any other value. Other lines are copied unchanged, and changed
        /// rows are rebuilt with tab separators.
        /// </summary>
        public static void WriteReverseComplement(string InputPath, string OutputPath)
        {
            string Probes = "[Probes]";
            string Targets = "[Targets]";

            // Matching column positions, appended in header order as each block's header row is
            // read. Later lookups index these lists by position in the label lists.
            List<int> ProbesIndices = new List<int>();
            List<int> TargetsIndices = new List<int>();
            
            List<string> ProbesLabels = new List<string> { "Strand", "ULSO Sequence", "DLSO Sequence", "Probe Strand" };
            List<string> TargetsLabels = new List<string> { "Probe Strand", "Sequence" };
            
            using (StreamReader reader = new StreamReader(InputPath))
            using (StreamWriter writer = new StreamWriter(OutputPath))
            {
                string line = reader.ReadLine();
                string currentBlock = string.Empty;

                while (line != null)
                {
                    // Any line containing "[" starts a block, and currentBlock holds the whole
                    // line. Only lines that are exactly "[Probes]" or "[Targets]" turn on the
                    // rewrite; any other bracketed line turns it off.
                    if (line.Contains("["))
                    {
                        currentBlock = line;
                        writer.WriteLine(line);

                        string header = string.Empty;
                        // Blank lines after a marker are copied until the first non-empty line,
                        // which is taken as the column header and also copied.
                        while (header == string.Empty)
                        {
                            header = reader.ReadLine();
                            writer.WriteLine(header);

                            string[] columns = header.Split('\t');
                            for (int columnIndex = 0; columnIndex < columns.Length; columnIndex++)
                            {
                                string column = columns[columnIndex];
                                if (currentBlock == Probes)
                                {
                                    // Labels must match the header cells exactly, including case.
                                    if (ProbesLabels.Contains(column))
                                        ProbesIndices.Add(columnIndex);
                                }
                                else if (currentBlock == Targets)
                                {
                                    if (TargetsLabels.Contains(column))
                                        TargetsIndices.Add(columnIndex);
                                }
                            }
                        }
                    }
                    else if (currentBlock != Targets && currentBlock != Probes)
                    {
                        // Not a row that we want to change, just write it back to the file
                        writer.WriteLine(line);
                    }
                    else
                    {
                        string[] columns = line.Split('\t');
                        string newLine = string.Empty;
                        // Switch ULSO and DLSO sequences
                        if (currentBlock == Probes)
                        {
                            // Pairs ProbesIndices[k] with ProbesLabels[k]. This holds only if the
                            // header contains all four labels in the order Strand, ULSO Sequence,
                            // DLSO Sequence, Probe Strand.
                            string tempDlsoSequence = columns[ProbesIndices[ProbesLabels.IndexOf("DLSO Sequence")]];
                            string tempUlsoSequence = columns[ProbesIndices[ProbesLabels.IndexOf("ULSO Sequence")]];
                            columns[ProbesIndices[ProbesLabels.IndexOf("ULSO Sequence")]] = tempDlsoSequence;
                            columns[ProbesIndices[ProbesLabels.IndexOf("DLSO Sequence")]] = tempUlsoSequence;
                        }

                        // Example: ULSO "AAC" and DLSO "GGT" are first swapped and then
                        // reverse-complemented, so the ULSO cell becomes "ACC" and the DLSO cell
                        // "GTT".
                        for(int i = 0; i < columns.Length; i++)
                        {
                            // && binds tighter than ||, so this reads as a listed Probes column
                            // inside [Probes], or a listed Targets column inside [Targets].
                            if (currentBlock == Probes && ProbesIndices.Contains(i) || currentBlock == Targets && TargetsIndices.Contains(i))
                            {
                                if (columns[i] == "+")
                                {
                                    columns[i] = "-";
                                }
                                else if (columns[i] == "-")
                                {
                                    columns[i] = "+";
                                }
                                else
                                {
                                    columns[i] = Utilities.GetReverseComplement(columns[i]);
                                }
                            }
                            // The row is rebuilt by appending cells with a tab between them; the
                            // first cell starts the line.
                            if (newLine == string.Empty)
                                newLine = columns[i];
                            else
                                newLine = newLine + "\t" + columns[i];
                        }
                        writer.WriteLine(newLine);
                    }

                    line = reader.ReadLine();
                }
                writer.Close();
                reader.Close();
            }
        }

        /// <summary>
        /// Section the two parsers are in; None covers lines before the first marker, and only the
        /// TruSeq parser sets Intervals.
        /// </summary>
        private enum ManifestBlockType
        {
            None = 0,
            Header = 1,
            Probes = 2,
            Targets = 3,
            Intervals = 4,
        }
    }
}
