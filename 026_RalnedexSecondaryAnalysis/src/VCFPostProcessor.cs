/*
 * Rewrites VCF files, annotating each record rather than dropping it. Open writes a rebuilt header
 * that defines every filter, FORMAT and INFO tag this code may add, and GetNextVariant loads the
 * next record into Variant. For each record, ProcessVariant adds GQX, can measure the reference
 * repeat flanking an indel, applies the cutoff filters and an OffTarget flag, and then writes the
 * record. PostProcessVCFFiles runs all files in step, one chromosome at a time in genome order.
 * Each chromosome's reference bases are therefore loaded once and handed to every processor
 * through CurrentChromosomeReferenceBases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    public class VCFPostProcessor : VcfProcessor
    {
        /// <summary>
        /// Up to this many reference bases are taken on each side of an indel when its repeat
        /// length is measured.
        /// </summary>
        private const int FlankingBaseCount = 50;
        private readonly VariantCallingFilterSettings _variantFilterSettings;
        private readonly IsisConfiguration _config = IsisConfiguration.GetConfiguration();
        /// <summary>
        /// Set by the caller before ProcessVariant runs; when it is null, the repeat length is 0
        /// and the repeat filter never fires.
        /// </summary>
        public string CurrentChromosomeReferenceBases;

        /// <summary>
        /// The record currently loaded; GetNextVariant sets it to null at the end of input, and
        /// callers test for null to know a file is exhausted.
        /// </summary>
        public VcfVariant Variant;
        /// <summary>
        /// Reused for every record; ApplyFilters clears it before building the new filter string.
        /// </summary>
        private readonly StringBuilder _filterSb = new StringBuilder();

        public VCFPostProcessor(VariantCallingFilterSettings settings)
        {
            _variantFilterSettings = settings;
        }

        public static void PostProcessVCFFiles(List<string> inputPaths, List<string> outputPaths, GenomeMetadata genome,
            VariantCallingFilterSettings filterSettings,
            Dictionary<string, Dictionary<string, List<TargetInterval>>> targetIntervalsByManifestAndChromosome = null,
            List<string> manifestsPerSample = null)
        {
            // Must be set before any file is opened, because Open writes the header, and the
            // OffTarget FILTER definition is added only if this flag is already on.
            if (targetIntervalsByManifestAndChromosome != null)
                filterSettings.FilterOffTargetVariants = true;

            var processors = new List<VCFPostProcessor>();
            try
            {
                // Starts as null, so the first pass of the outer loop processes nothing and only
                // chooses the first chromosome.
                string currentChromosome = null;
                string currentChromosomeReferenceBases = null;

                // Input and output paths are paired by index. Each processor is primed with its
                // first record so that the chromosome loop can compare pending records.
                for (int iFile = 0; iFile < inputPaths.Count; iFile++)
                {
                    var processor = new VCFPostProcessor(filterSettings);
                    processor.Open(inputPaths[iFile], outputPaths[iFile]);
                    processor.GetNextVariant();
                    processors.Add(processor);
                }

                while (true)
                {
                    // -1 means that no file has yet offered a next chromosome in this pass.
                    int nextChromosomeIndex = -1;

                    for (int iFile = 0; iFile < inputPaths.Count; iFile++)
                    {
                        VCFPostProcessor processor = processors[iFile];
                        // Every processor shares the one copy of the current chromosome's bases.
                        processor.CurrentChromosomeReferenceBases = currentChromosomeReferenceBases;

                        // process all variants on current chromosome in current file
                        if (processor.Variant != null && (processor.Variant.ReferenceName == currentChromosome))
                        {
                            // Resets for each file and chromosome. The bookmark lets each interval
                            // lookup resume where the previous record stopped, which works because
                            // intervals and records are both taken in ascending position order.
                            int intervalBookmark = 0;
                            // An empty list remains when this sample has no manifest entry for the
                            // chromosome; with manifests in use, every non-reference record on it
                            // is then flagged OffTarget.
                            var targetIntervals = new List<TargetInterval>();
                            //if this vcf has corresponding manifest for its sample
                            if (currentChromosome != null && targetIntervalsByManifestAndChromosome != null &&
                                manifestsPerSample != null && manifestsPerSample.Count > iFile &&
                                targetIntervalsByManifestAndChromosome.ContainsKey(manifestsPerSample[iFile]) &&
                                targetIntervalsByManifestAndChromosome[manifestsPerSample[iFile]].ContainsKey(currentChromosome))
                            {
                                targetIntervals = targetIntervalsByManifestAndChromosome[manifestsPerSample[iFile]][currentChromosome];
                            }
                            do
                            {
                                // Without per-sample manifests, a null interval list is passed and
                                // the on-target check is skipped.
                                if (manifestsPerSample != null)
                                    intervalBookmark = processor.ProcessVariant(targetIntervals, intervalBookmark);
                                else
                                    processor.ProcessVariant();

                            } while (processor.GetNextVariant() && (processor.Variant.ReferenceName == currentChromosome));
                        }
                    }

                    // select the next chromosome to process as the one of all the "next variants"
                    // that has the lowest index in the genome's chromosome list
                    for (int iFile = 0; iFile < inputPaths.Count; iFile++)
                    {
                        VCFPostProcessor processor = processors[iFile];
                        // Variants on contigs not in the genome are filtered without reference
                        // bases (and flagged OffTarget when manifests are given) and written.
                        while (processor.Variant != null && !genome.Sequences.Any(s => s.Name == processor.Variant.ReferenceName))
                        {
                            processor.CurrentChromosomeReferenceBases = null;
                            processor.ProcessVariant(manifestsPerSample != null ? new List<TargetInterval>() : null);
                            processor.GetNextVariant();
                        }
                        // Of all files whose pending variant is on another chromosome, the one
                        // earliest in the genome's order comes next. A chromosome name missing
                        // from the genome is never chosen; its variants were written above.
                        if (processor.Variant != null && (processor.Variant.ReferenceName != currentChromosome))
                        {
                            for (int iChr = 0; iChr < genome.Sequences.Count; iChr++)
                            {
                                if (genome.Sequences[iChr].Name == processor.Variant.ReferenceName)
                                {
                                    // Only a smaller chromosome index replaces the current choice;
                                    // if file A waits on index 1 and file B on index 0, index 0 is
                                    // chosen.
                                    if ((nextChromosomeIndex != -1) && (iChr >= nextChromosomeIndex))
                                        break;

                                    nextChromosomeIndex = iChr;
                                    break;
                                }
                            }
                        }
                    }

                    // if no next variant was found for any file then we are done
                    if (nextChromosomeIndex == -1)
                        break;

                    // The chosen chromosome's bases are fetched once and reused by every file on
                    // the next pass.
                    currentChromosome = genome.Sequences[nextChromosomeIndex].Name;
                    currentChromosomeReferenceBases = null;
                    currentChromosomeReferenceBases = genome.Sequences[nextChromosomeIndex].GetBases();
                    System.Console.WriteLine("Start processing variants for {0}", currentChromosome);
                }
                // Disposing flushes each output; a failure there is passed on to the caller.
                foreach (var processor in processors)
                    processor.Dispose();
            }
            finally
            {
                // Each processor is disposed again, and any error is swallowed so that one failure
                // does not stop the others from closing.
                for (int i = 0; i < inputPaths.Count; i++)
                {
                    try { processors[i].Dispose(); }
                    catch { }
                }
            }
        }


        /// <summary>
        /// Add the new filter define lines
        /// </summary>
        private void AddFilterHeaderLines(Dictionary<string, string> filterLines)
        {
            // Each cutoff above zero adds a FILTER definition whose ID matches the tag
            // ApplyFilters writes. The definitions are keyed by that ID, so an input header line
            // with the same ID later replaces the generated one.
            double cutoff = _variantFilterSettings.MinimumGQXCutoff;
            // {0:F1} prints one decimal place; for example, a cutoff of 20 reads "20.0".
            if (cutoff > 0)
                filterLines["LowGQX"] =
                    string.Format("##FILTER=<ID=LowGQX,Description=\"Locus GQX is less than {0:F1} or not present\">",
                        cutoff);

            cutoff = _variantFilterSettings.MinimumQDCutoff;
            if (cutoff > 0)
                filterLines["LowQD"] =
                    string.Format("##FILTER=<ID=LowQD,Description=\"Variant confidence by depth < {0:F2}\">", cutoff);

            cutoff = _variantFilterSettings.VariantFrequencyFilterCutoff;
            if (cutoff > 0)
                filterLines["LowVariantFreq"] =
                    string.Format("##FILTER=<ID=LowVariantFreq,Description=\"Low variant frequency < {0:F3}\">", cutoff);

            cutoff = _variantFilterSettings.MinimumGQCutoff;
            if (cutoff > 0)
                filterLines["LowGQ"] = string.Format("##FILTER=<ID=LowGQ,Description=\"GQ below < {0:F2}\">", cutoff);

            cutoff = _variantFilterSettings.MinimumQualCutoff;
            if (cutoff > 0)
                filterLines["LowQual"] = string.Format("##FILTER=<ID=LowQual,Description=\"QUAL below < {0:F2}\">", cutoff);

            cutoff = _variantFilterSettings.MinimumMQCutoff;
            if (cutoff > 0)
                filterLines["LowMQ"] = string.Format("##FILTER=<ID=LowMQ,Description=\"Site MQ is less than {0}\">", cutoff);

            cutoff = _variantFilterSettings.IndelRepeatFilterCutoff;
            if (cutoff > 0)
            {
                // The ID carries the cutoff value; a cutoff of 8 gives "R8", which matches the tag
                // ApplyFilters builds.
                string filterName = string.Format("R{0}", cutoff);
                filterLines[filterName] =
                    string.Format("##FILTER=<ID={0},Description=\"IndelRepeatLength is greater than {1}\">", filterName,
                        cutoff);
            }

            cutoff = _variantFilterSettings.StrandBiasFilterCutoff;
            // Unlike the other cutoffs, any nonzero value, even a negative one, turns this filter
            // on, which matches the test in ApplyFilters.
            if (cutoff != 0)
                filterLines["SB"] = string.Format("##FILTER=<ID={0},Description=\"Strand bias (SB) is greater than than {1}\">", "SB", cutoff);

            cutoff = _variantFilterSettings.MinimumDepthCutoff;
            if (cutoff > 0)
            {
                string filterName = string.Format("LowDP", cutoff);
                filterLines[filterName] =
                    string.Format("##FILTER=<ID={0},Description=\"Depth (DP) is less than {1}\">", filterName,
                        cutoff);
            }

            bool filterOffTarget = _variantFilterSettings.FilterOffTargetVariants;
            if (filterOffTarget)
                filterLines["OffTarget"] = string.Format("##FILTER=<ID=OffTarget,Description=\"Variant is not on target\">");
        }

        private List<string> GenerateNewHeaderLines(List<string> originalHeaderLines)
        {
            var filterLines = new Dictionary<string, string>();
            var formatLines = new Dictionary<string, string>();
            var infoLines = new Dictionary<string, string>();

            AddFilterHeaderLines(filterLines);
            formatLines["GQX"] =
                "##FORMAT=<ID=GQX,Number=1,Type=Integer,Description=\"Minimum of {Genotype quality assuming variant position,Genotype quality assuming non-variant position}\">";
            if (_config.ReportIndelRepeatCount)
                infoLines["IndelRepeatLength"] =
                @"##INFO=<ID=IndelRepeatLength,Number=1,Type=Integer,Description=""Longest 1- or 2-base repeat flanking the variant"">";

            var newHeaderLines = new List<string>();
            foreach (string line in originalHeaderLines)
            {
                // The text before the first '=' selects the bucket; "##FILTER=<ID=q20,…>" gives
                // "##FILTER", and lines without '=' such as the column header stay whole.
                int index = line.IndexOf('=');
                string potentialFilterName = index < 0 ? line : line.Substring(0, index);

                switch (potentialFilterName)
                {
                    case "##fileformat":
                        // The input's fileformat line is dropped, and a fixed VCFv4.1 line is
                        // written first instead.
                        continue;
                    case "##FILTER":
                        string filterName = GetFilterName(line);
                        // Input definitions are assigned after the generated ones, so an ID that
                        // appears in both keeps the input's line.
                        filterLines[filterName] = line;
                        break;
                    case "##INFO":
                        filterName = GetFilterName(line);
                        infoLines[filterName] = line;
                        break;
                    case "##FORMAT":
                        filterName = GetFilterName(line);
                        formatLines[filterName] = line;
                        break;
                    default:
                        // Other lines keep their input order and follow all definitions, so the
                        // column header line still ends the header.
                        newHeaderLines.Add(line);
                        break;
                }
            }

            {
                var headerLines = new List<string> { "##fileformat=VCFv4.1" };
                foreach (string headerLine in formatLines.Values)
                {
                    headerLines.Add(headerLine);
                }
                foreach (string headerLine in infoLines.Values)
                {
                    headerLines.Add(headerLine);
                }
                foreach (string headerLine in filterLines.Values)
                {
                    headerLines.Add(headerLine);
                }
                headerLines.AddRange(newHeaderLines);

                return headerLines;
            }
        }

        /// <summary>
        /// Adds filter to the filter string
        /// </summary>
        private bool AddFilter(StringBuilder sb, bool addingFilters, string filterTag)
        {
            // Appends the tag only if the string does not already contain it, with a ';' separator
            // when something precedes it. It always returns true, so callers can assign the result
            // to addingFilters.
            if (!sb.ToString().Contains(filterTag))
            {
                if (addingFilters)
                    sb.Append(";");
                sb.Append(filterTag);
            }
            return true;
        }
        /// <summary>
        /// Check filter cutoffs and apply to the variant
        /// </summary>
        public void ApplyFilters(int indelRepeatLength)
        {
            bool addingFilters = false;
            _filterSb.Length = 0;

            // A missing filter (".") counts as PASS, so a record that fails no cutoff leaves with
            // "PASS".
            if (Variant.Filters == ".")
                Variant.Filters = "PASS";

            // Existing non-PASS filters are kept and new tags follow them; for example, "q20" plus
            // a low VF gives "q20;LowVariantFreq".
            if (Variant.Filters != "PASS")
            {
                _filterSb.Append(Variant.Filters);
                addingFilters = true;
            }

            // Only the first sample's genotype is checked, and a reference-only record whose first
            // alternate is "." is never given LowVariantFreq.
            if (_variantFilterSettings.VariantFrequencyFilterCutoff > 0 &&
                Variant.Genotypes[0].ContainsKey("VF") && Variant.VariantAlleles[0] != ".")
            {
                // float.Parse throws on text that is not a number, so each value tested here must
                // be numeric.
                float variantFrequency = float.Parse(Variant.Genotypes[0]["VF"]);
                if (variantFrequency < _variantFilterSettings.VariantFrequencyFilterCutoff)
                    addingFilters = AddFilter(_filterSb, addingFilters, "LowVariantFreq");
            }
            if (_variantFilterSettings.MinimumQualCutoff > 0 && Variant.Quality < _variantFilterSettings.MinimumQualCutoff)
            {
                // LowQual and LowGQ are appended directly, without the duplicate check that
                // AddFilter performs.
                if (addingFilters)
                    _filterSb.Append(";");
                _filterSb.Append("LowQual");
                addingFilters = true;
            }
            if (_variantFilterSettings.MinimumGQCutoff > 0 && Variant.Genotypes[0].ContainsKey("GQ") && Variant.Genotypes[0]["GQ"] != ".")
            {
                float gq = float.Parse(Variant.Genotypes[0]["GQ"]);
                if (gq < _variantFilterSettings.MinimumGQCutoff)
                {
                    if (addingFilters)
                        _filterSb.Append(";");
                    _filterSb.Append("LowGQ");
                    addingFilters = true;
                }
            }
            if (_variantFilterSettings.MinimumGQXCutoff > 0 && Variant.Genotypes[0].ContainsKey("GQX"))
            {
                float gqx = float.Parse(Variant.Genotypes[0]["GQX"]);
                if (gqx < _variantFilterSettings.MinimumGQXCutoff)
                    addingFilters = AddFilter(_filterSb, addingFilters, "LowGQX");
            }

            if (_variantFilterSettings.MinimumMQCutoff > 0 && Variant.InfoFields.ContainsKey("MQ"))
            {
                float mq = float.Parse(Variant.InfoFields["MQ"]);
                if (mq < _variantFilterSettings.MinimumMQCutoff)
                    addingFilters = AddFilter(_filterSb, addingFilters, "LowMQ");
            }
            if (_variantFilterSettings.MinimumQDCutoff > 0 && Variant.InfoFields.ContainsKey("QD"))
            {
                float qd = float.Parse(Variant.InfoFields["QD"]);
                if (qd < _variantFilterSettings.MinimumQDCutoff)
                    addingFilters = AddFilter(_filterSb, addingFilters, "LowQD");
            }

            if (_variantFilterSettings.IndelRepeatFilterCutoff > 0 &&
                indelRepeatLength > _variantFilterSettings.IndelRepeatFilterCutoff)
            {
                addingFilters = AddFilter(_filterSb, addingFilters,
                    string.Format("R{0}", _variantFilterSettings.IndelRepeatFilterCutoff));
            }

            if (_variantFilterSettings.StrandBiasFilterCutoff != 0 && Variant.InfoFields.ContainsKey("SB"))
            {

                float sb = float.Parse(Variant.InfoFields["SB"]);
                // This is the only test that fires when the value is greater than the cutoff; all
                // others fire below their cutoff.
                if (sb > _variantFilterSettings.StrandBiasFilterCutoff)
                    addingFilters = AddFilter(_filterSb, addingFilters, "SB");
            }

            if (_variantFilterSettings.MinimumDepthCutoff > 0 && Variant.InfoFields.ContainsKey("DP"))
            {
                double dp = float.Parse(Variant.InfoFields["DP"]);
                if (dp < _variantFilterSettings.MinimumDepthCutoff &&
                    !_filterSb.ToString().Contains("LowDP"))
                {
                    if (addingFilters)
                        _filterSb.Append(";");
                    _filterSb.Append("LowDP");
                    addingFilters = true;
                }
            }

            // The filter string is left unchanged when nothing was collected, which keeps PASS for
            // clean records.
            if (_filterSb.Length != 0)
                Variant.Filters = _filterSb.ToString();
        }

        /// <summary>
        /// Determines the length of the longest 1- or 2-nucleotide repeat that flanks the variant in the reference genome
        /// </summary>
        public int ComputeIndelRepeatLength()
        {
            if (CurrentChromosomeReferenceBases == null)
                return 0;
            if (Variant.VarType != VariantType.Indel)
                return 0;

            // The 1-based VCF position becomes a 0-based string index. At position 30, the index
            // is 29, the upstream window is 0..28 (clamped from -21) and the downstream window is
            // 29..78.
            int variantPosIndex = Variant.ReferencePosition - 1;
            int upstreamSegmentStart = variantPosIndex - FlankingBaseCount;
            int upstreamSegmentEnd = variantPosIndex - 1;
            int downstreamSegmentStart = variantPosIndex;
            int downstreamSegmentEnd = variantPosIndex + FlankingBaseCount - 1;

            if (upstreamSegmentStart < 0)
                upstreamSegmentStart = 0;
            if (downstreamSegmentEnd >= CurrentChromosomeReferenceBases.Length)
                downstreamSegmentEnd = CurrentChromosomeReferenceBases.Length - 1;
            if (upstreamSegmentEnd >= CurrentChromosomeReferenceBases.Length)
                upstreamSegmentEnd = CurrentChromosomeReferenceBases.Length - 1;

            string upstreamFlankingBases = null;
            // Upstream stays null when no base precedes the variant, which happens at position 1.
            if (upstreamSegmentEnd >= 0)
                upstreamFlankingBases =
                    CurrentChromosomeReferenceBases.Substring(upstreamSegmentStart,
                        upstreamSegmentEnd - upstreamSegmentStart + 1).ToUpper();
            string downstreamFlankingBases =
                CurrentChromosomeReferenceBases.Substring(downstreamSegmentStart,
                    downstreamSegmentEnd - downstreamSegmentStart + 1).ToUpper();

            //get the alleles--if the missing anything, the computation can't be done
            string genotype = Variant.Genotypes[0]["GT"];
            // GT is split on "/" or "|", so "0/1" gives 0 and 1. A haploid "1" uses the same
            // allele twice, and allele 0 (the reference) or a missing "." allele is skipped.
            string[] alleleIndexes = genotype.Split('/', '|');
            int allele1 = alleleIndexes[0] == "." ? 0 : int.Parse(alleleIndexes[0]);
            int allele2 = alleleIndexes.Length < 2 ? allele1 : (alleleIndexes[1] == "." ? 0 : int.Parse(alleleIndexes[1]));
            //determine the repeat lengths and units for each allele
            int longestRepeatLength = 0;
            // Each called allele is measured separately, and the longer repeat is kept; a
            // homozygous "1/1" measures the same allele twice.
            string longestRepeatUnit = string.Empty;
            if (allele1 != 0)
                CheckVariantRepeatCount(upstreamFlankingBases, downstreamFlankingBases, Variant.VariantAlleles[allele1 - 1]
                    , ref longestRepeatLength, ref longestRepeatUnit);
            if (allele2 != 0)
                CheckVariantRepeatCount(upstreamFlankingBases, downstreamFlankingBases, Variant.VariantAlleles[allele2 - 1]
                    , ref longestRepeatLength, ref longestRepeatUnit);

            // When enabled, the length is written as an INFO field and appended to the tag order
            // so that it is serialised; the header defines it in GenerateNewHeaderLines.
            if (_config.ReportIndelRepeatCount)
            {
                Variant.InfoFields["IndelRepeatLength"] = longestRepeatLength.ToString();
                var infoHeaders = Variant.InfoTagOrder.ToList();
                infoHeaders.Add("IndelRepeatLength");
                Variant.InfoTagOrder = infoHeaders.ToArray();
            }

            return longestRepeatLength;
        }

        /// <summary>
        /// Determines the variant's repeat length and unit and updates min and max values if necessary 
        /// </summary>
        private void CheckVariantRepeatCount(string upstreamFlankingBases, string downstreamFlankingBases, string variantAllele
            , ref int longestRepeatLength, ref string longestRepeatUnit)
        {
            // The search starts at the variant's first base, which is the boundary between the two
            // flanking strings once they are joined.
            int currentPos = upstreamFlankingBases.Length;
            string impliedRepeatUnit = variantAllele;
            //for insertions, the repeat unit is the inserted bases
            if (VcfVariant.GetVariantType(Variant.ReferenceAllele, variantAllele) == VariantType.Insertion)
            {
                // The leading padding base of an insertion is dropped, so "A"→"ACA" gives the unit
                // "CA", and the search starts one base later.
                impliedRepeatUnit = variantAllele.Substring(1);
                currentPos++;
            }
            //for deletions, the repeat unit is similar to the repeat segment deleted
            if (VcfVariant.GetVariantType(Variant.ReferenceAllele, variantAllele) == VariantType.Deletion)
            {
                // For a deletion, the deleted bases after the padding base form the unit;
                // "ACACA"→"A" gives "CACA", which SimplifyRepeatUnit reduces to "CA".
                impliedRepeatUnit = Variant.ReferenceAllele.Substring(1);
                currentPos++;
            }
            
            string bases = string.Format("{0}{1}", upstreamFlankingBases, downstreamFlankingBases);
            // The unit is reduced to its shortest repeating form, so that copies are counted in
            // the smallest steps.
            string repeatUnit = SimplifyRepeatUnit(impliedRepeatUnit);
            int repeat = GetRepeatLength(bases, currentPos, repeatUnit);
            // The ref parameters carry the best result across this method's calls for both
            // alleles.
            if (repeat > longestRepeatLength)
            {
                longestRepeatLength = repeat;
                longestRepeatUnit = repeatUnit;
            }            
            
        }

        /// <summary>
        /// If the repeat unit is expressed as a repeat of a first order repeat unit, simplify it 
        /// </summary>
        /// <param name="repeatUnit"></param>
        /// <returns></returns>
        private static string SimplifyRepeatUnit(string repeatUnit)
        {
            if (repeatUnit.Length == 0)
                return "";
            // The prefix grows one character at a time until the whole unit is an exact repeat of
            // it. If no shorter prefix works, the whole unit is returned; "CAG" stays "CAG".
            var firstOrderUnit = new StringBuilder(repeatUnit.Substring(0, 1));
            for (int i = 1; i < repeatUnit.Length; i++)
            {
                //check if this is a first order repeat
                string[] splitRepeatUnit = repeatUnit.Split(new string[] { firstOrderUnit.ToString() }
                                        , System.StringSplitOptions.None);
                // A unit made of k copies of the prefix splits into k+1 empty parts. For "CACA"
                // and the prefix "CA", the split gives 3 parts and (3-1)*2 = 4, which equals the
                // length, so "CA" is the answer.
                bool foundFirstOrderRepeat = repeatUnit.Length == (splitRepeatUnit.Length-1) * firstOrderUnit.Length;
                if (foundFirstOrderRepeat)
                    break;
                firstOrderUnit.Append(repeatUnit[i]);
            }
            return firstOrderUnit.ToString();
        }

        /// <summary>
        /// Similar to the STR repeat length
        /// </summary>
        private int GetRepeatLength(string bases, int currentPos, string repeatUnit)
        {
            // Counts consecutive copies of the unit in the run that contains currentPos. For bases
            // "GCACACAT", unit "CA" and position 3, the backward walk reaches index 1, and the
            // forward count finds copies at 1, 3 and 5, so it returns 3.
            int repeatLength = repeatUnit.Length;
            if (repeatLength == 0) 
                return 0;
            // This is the last start index the forward count may test; a copy starting there ends
            // one base before the string's end.
            int finalPos = bases.Length - repeatLength - 1;

            //if the repeat unit runs off the end, the copy number must be one
            int endPos = currentPos + repeatLength + 1;
            // Too few bases remain after currentPos to test, so the method reports a single copy
            // without comparing.
            if (endPos > bases.Length)
                return 1;

            // walk back to the start of the repeat
            int beginRepeatPos = currentPos;
            while (true)
            {
                // The backward walk stops at or before index 0, so it never tests a negative
                // offset.
                if (currentPos <= 0)
                    break;
                bool foundMatch = true;
                for (int j = 0; j < repeatLength; j++)
                {
                    if (bases[currentPos + j] == repeatUnit[j]) continue;
                    foundMatch = false;
                    break;
                }

                if (!foundMatch)
                    break;

                // record last start position that matches
                beginRepeatPos = currentPos;
                // walk back one repeat
                currentPos -= repeatLength;
            }

            // If the unit does not match at the starting position, the walk back stays there, and
            // the forward count returns 0.
            currentPos = beginRepeatPos;
            int copyNum = 0;
            while (true)
            {
                if (currentPos > finalPos) break;

                // check if there's a match
                bool foundMatch = true;
                for (int jj = 0; jj < repeatLength; jj++)
                {
                    if (bases[currentPos + jj] == repeatUnit[jj]) continue;
                    foundMatch = false;
                    break;
                }
                if (!foundMatch)
                    break;

                // walk forwards one repeat
                currentPos += repeatLength;
                copyNum++;
            }

            return copyNum;
        }

        public void Open(string inputPath, string outputPath)
        {
            // Reopening the same processor first closes the current input and output.
            if (IsOpen) Close();
            IsOpen = true;

            Variant = new VcfVariant();

            Reader = new VcfReader(inputPath, true, false);
            // Output uses "\n" line endings on every platform.
            OutputWriter = new System.IO.StreamWriter(outputPath)
            {
                NewLine = "\n",
            };

            var originalHeaderLines = Reader.HeaderLines;
            // The rebuilt header is written before any record, so every tag added later is already
            // defined.
            var newHeaderLines = GenerateNewHeaderLines(originalHeaderLines);
            foreach (string line in newHeaderLines)
            {
                OutputWriter.WriteLine(line);
            }
        }

        public bool GetNextVariant()
        {
            if (!IsOpen) return false;
            var success = Reader.GetNextVariant(Variant);
            if (!success)
            {
                // At the end of input, the processor marks itself closed and clears Variant. Later
                // calls return false at once.
                IsOpen = false;
                Variant = null;
            }

            return success;
        }

        public int ProcessVariant(List<TargetInterval> targetIntervals = null, int intervalBookmark = 0)
        {
            //If variant does not have GQX genotype attribute, add it
            if (!Variant.GenotypeTagOrder.Contains("GQX"))
            {
                // GQX is added to the tag order once, and then a value is set for every sample.
                var genotypeTags = Variant.GenotypeTagOrder.ToList();
                genotypeTags.Add("GQX");
                Variant.GenotypeTagOrder = genotypeTags.ToArray();

                foreach (var genotypeAttributes in Variant.Genotypes)
                {
                    // GQX is the lower of QUAL and the sample's GQ, truncated to an integer; QUAL
                    // 45.7 with GQ "30" gives 30, and with GQ "." it gives 45.
                    double gqx = Variant.Quality;
                    if (genotypeAttributes.ContainsKey("GQ") && genotypeAttributes["GQ"] != ".")
                        gqx = Math.Min(gqx, float.Parse(genotypeAttributes["GQ"]));

                    genotypeAttributes["GQX"] =
                        ((int)gqx).ToString();
                }
            }

            int indelRepeatLength = 0;
            // The reference scan runs only when the repeat filter is on; otherwise, the length
            // stays 0.
            if (_variantFilterSettings.IndelRepeatFilterCutoff > 0)
                indelRepeatLength = ComputeIndelRepeatLength();
            ApplyFilters(indelRepeatLength);

            //if the variant interval is not overlapping any of the given intervals
            //add OffTarget flag
            if(targetIntervals!=null && Variant.VariantAlleles[0] != ".")
            {
                bool off = true;
                
                try
                {
                    int position = Variant.ReferencePosition;
                    int intervalCount = targetIntervals.Count;
                    for (int i = intervalBookmark; i < intervalCount; i++)
                    {                        
                        // The scan stops at the first interval that begins past the position,
                        // because the record falls in the gap before it. With [100-200] and
                        // [300-400], position 250 skips the first interval, stops at the second,
                        // is flagged OffTarget and sets the bookmark to 1.
                        if (targetIntervals[i].Begin > position)
                        {
                            intervalBookmark = i;
                            break;                            
                        }
                        // The interval begins at or before the position and ends at or after it,
                        // so the record is on target. An interval that ends before the position is
                        // skipped.
                        if (position <= targetIntervals[i].End)
                        {
                            off = false;
                            intervalBookmark = i;
                            break;
                        }                                                
                    }

                    // A position beyond the last interval is also off target, and the bookmark
                    // then stays where it was.
                    if (off)
                    {
                        // OffTarget replaces PASS or follows the filters ApplyFilters already set.
                        if (Variant.Filters == "PASS")
                            Variant.Filters = "OffTarget";
                        else
                            Variant.Filters += ";OffTarget";
                    }                        
                }
                catch (KeyNotFoundException)
                {
                    OnLog(string.Format("Chr {0} not present in manifest", Variant.ReferenceName));
                }
            }

            // Every record is written, whether or not it was filtered; the returned bookmark is
            // passed into the next call for the same chromosome.
            OutputWriter.WriteLine(Variant.ToString());
            return intervalBookmark;
        }
    }
}
