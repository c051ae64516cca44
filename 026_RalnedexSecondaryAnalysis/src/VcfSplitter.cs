/*
 * Splits a multi-sample VCF into one VCF per sample column, with each output path looked up by
 * sample ID. `HandleHeader` runs first: it reads the header, merges in this class's own FILTER,
 * FORMAT and INFO lines, and opens one writer per sample. It also sets `_sampleCount`,
 * `_sampleWriters` and `_preserveInfoFields`, which the record loop in `Split` relies on. For each
 * record, `Split` appends a VF sub-field to every sample and drops homozygous-reference or no-call
 * genotypes. When there is more than one sample, it also recalculates QUAL from that sample alone,
 * applies the emit threshold and rebuilds INFO. Writers are closed in a `finally` block, so files
 * already opened are closed even when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ralnedex.SecondaryAnalysis
{
    public class VcfSplitter
    {
        /// <summary>
        /// Holds the position of each known sub-field within the colon-separated FORMAT column,
        /// with -1 meaning the sub-field is absent. For example, "GT:AD:DP" sets `GenotypeIndex` 0,
        /// `AlleleDepthIndex` 1 and `DepthIndex` 2, and leaves the rest at -1.
        /// </summary>
        public class GenotypeFormatIndex
        {
            public int AlleleDepthIndex = -1;
            public int DepthIndex = -1;
            public int GenotypeIndex = -1;
            public int GenotypeQualityIndex = -1;
            public int PhredLikelihoodIndex = -1;
            public int VariantFreqIndex = -1;
            public int VariantStrandBiasIndex = -1;
            public int GQXIndex = -1;
        }

        private const string GenotypeFormatHeader = "FORMAT";
        /// <summary>
        /// Captures the leading "##key=" prefix of a meta-information line, which `HandleHeader`
        /// uses as the grouping key. The field is static and is rebuilt by every constructor call.
        /// </summary>
        private static System.Text.RegularExpressions.Regex _vcfHeaderRegex;
        /// <summary>
        /// QUAL threshold: a sample whose quality is below this value gets no line for that record.
        /// </summary>
        private readonly float _emitFilter;
        private readonly List<string> _filterHeaderLines;
        private readonly List<string> _formatHeaderLines;
        private readonly List<string> _infoHeaderLines;
        private readonly Isis.Shared.VariantCallingFilterSettings _variantFilterSettings;
        /// <summary>
        /// Tags written first, in this order, at the top of every sample header; any other tag
        /// follows afterwards.
        /// </summary>
        private readonly List<string> _vcfHeaderTagOrder;
        /// <summary>
        /// The tab-split "#CHROM" line: nine fixed columns followed by one column per sample.
        /// </summary>
        private string[] _headerColumns;
        /// <summary>
        /// Header lines grouped by their "##key=" prefix; rebuilt on each `HandleHeader` call.
        /// </summary>
        private Dictionary<string, List<string>> _headerDictionary;
        /// <summary>
        /// True only when the input has exactly one sample; in that case the input INFO column and
        /// INFO header lines are kept rather than replaced.
        /// </summary>
        private bool _preserveInfoFields;
        private int _sampleCount;
        private StreamWriter[] _sampleWriters;

        public VcfSplitter(Isis.Shared.VariantCallingFilterSettings variantFilterSettings, float emitFilter)
        {
            _emitFilter = emitFilter;
            _vcfHeaderRegex = new System.Text.RegularExpressions.Regex("^(##[^=]+=)",
                                                                       System.Text.RegularExpressions.RegexOptions.
                                                                           Compiled);
            _vcfHeaderTagOrder = new List<string>
                                     {
                                         "##fileformat=", "##FILTER=", "##FORMAT=", "##INFO="
                                     };
            _filterHeaderLines = new List<string>();
            _formatHeaderLines = new List<string>();
            _infoHeaderLines = new List<string>();
            // VF is the sub-field `Split` appends to every written sample column.
            _formatHeaderLines.Add(
                "##FORMAT=<ID=VF,Number=1,Type=Float,Description=\"Variant Frequency, the ratio of the sum of the called variant depth to the total depth\">");
            // These INFO lines describe the AC, AF, AN, DP and QD values that `Split` writes when
            // it rebuilds INFO.
            _infoHeaderLines.Add(
                "##INFO=<ID=AC,Number=A,Type=Integer,Description=\"Allele count in genotypes, for each ALT allele, in the same order as listed\">");
            _infoHeaderLines.Add(
                "##INFO=<ID=AF,Number=A,Type=Float,Description=\"Allele Frequency, for each ALT allele, in the same order as listed\">");
            _infoHeaderLines.Add(
                "##INFO=<ID=AN,Number=1,Type=Integer,Description=\"Total number of alleles in called genotypes\">");
            _infoHeaderLines.Add(
                "##INFO=<ID=DP,Number=1,Type=Integer,Description=\"Approximate read depth; some reads may have been filtered\">");
            _infoHeaderLines.Add(
                "##INFO=<ID=QD,Number=1,Type=Float,Description=\"Variant Confidence/Quality by Depth\">");
            _variantFilterSettings = variantFilterSettings;
            _preserveInfoFields = false;
        }

        /// <summary>
        /// Drops one filter name from a semicolon-separated FILTER value. If it was the only
        /// filter, the result becomes "PASS". For example, "LowQual;q10" becomes "q10", because the
        /// second `Replace` removes "LowQual;". Values not containing the name are left unchanged,
        /// so repeated calls on the same field are harmless.
        /// </summary>
        private static void RemoveFilter(ref string filterField, string filterValue)
        {
            if (filterField == filterValue)
            {
                filterField = "PASS";
            }
            else if (filterField.Contains(filterValue))
            {
                filterField = filterField.Replace(";" + filterValue, "");
                filterField = filterField.Replace(filterValue + ";", "");
            }
        }

        /// <summary>
        /// Looks for the first "key=value" entry in the INFO entries whose key matches and parses
        /// its value. Flag entries without "=" are skipped, and `value` is left as passed in when
        /// no entry matches. A non-numeric value makes `double.Parse` throw.
        /// </summary>
        private static void GetInfoValue(string desiredKey, string[] infoFields, ref double value)
        {
            foreach (var field in infoFields)
            {
                var fields = field.Split('=');
                if (fields.Length == 2 && fields[0] == desiredKey)
                {
                    value = double.Parse(fields[1]);
                    break;
                }
            }
        }

        /// <summary>
        /// Groups the meta-information lines, adds this class's header lines, validates the
        /// "#CHROM" line, and opens and writes the header of each per-sample output. This must run
        /// before any record is written, since it sizes and fills `_sampleWriters`.
        /// </summary>
        private void HandleHeader(List<string> headerLines, string vcfPath,
                                  Dictionary<string, string> sampleIDToSampleVcfPath)
        {
            _headerDictionary = new Dictionary<string, List<string>>();
            foreach (var headerLine in headerLines)
            {
                // Stops at the column header or at a null entry; anything after the "#CHROM" line
                // is never grouped.
                if (headerLine == null || headerLine.StartsWith("#CHROM"))
                {
                    break;
                }
                // Input LowQual filter definitions are dropped, matching the removal of LowQual
                // from the FILTER column in multi-sample mode.
                if (headerLine.StartsWith("##FILTER=<ID=LowQual"))
                {
                    continue;
                }
                List<string> eachREF;
                var m = _vcfHeaderRegex.Match(headerLine);
                // The first line that is not of the form "##key=..." ends the grouping, so later
                // meta lines are not copied to the outputs.
                if (!m.Success)
                {
                    break;
                }
                var headerTag = m.Groups[1].Value;

                if (_headerDictionary.TryGetValue(headerTag, out eachREF))
                {
                    eachREF.Add(headerLine);
                }
                else
                {
                    eachREF = new List<string> {headerLine};
                    _headerDictionary[headerTag] = eachREF;
                }
            }
            // The last header line must be the "#CHROM" line; otherwise there are no columns to
            // split.
            if (headerLines[headerLines.Count - 1] == null || !headerLines[headerLines.Count - 1].StartsWith("#CHROM"))
            {
                throw new
                    ApplicationException(string.Format(
                        "Could not find the vcf header (starts with {0}). Is this a valid vcf file?", "#CHROM"));
            }

            List<string> multiStrands;
            // Input FILTER and FORMAT lines come first, with this class's lines appended after
            // them. When the input has none, the class's own list is stored directly.
            if (_headerDictionary.TryGetValue("##FILTER=", out multiStrands))
            {
                multiStrands.AddRange(_filterHeaderLines);
            }
            else
            {
                _headerDictionary["##FILTER="] = _filterHeaderLines;
            }

            if (_headerDictionary.TryGetValue("##FORMAT=", out multiStrands))
            {
                multiStrands.AddRange(_formatHeaderLines);
            }
            else
            {
                _headerDictionary["##FORMAT="] = _formatHeaderLines;
            }

            // A "##source=" line is added only when the input lacks one.
            if (!(_headerDictionary.ContainsKey("##source=")))
            {
                _headerDictionary["##source="] = new List<string> {"##source=GATK 1.6"};
            }
            _headerColumns = headerLines[headerLines.Count - 1].Split('\t');

            // Index 8 must be FORMAT, since sample columns are taken to start at index 9. A line
            // with fewer than nine columns throws `IndexOutOfRangeException` here instead.
            if (_headerColumns[8] != GenotypeFormatHeader)
            {
                throw new
                    ApplicationException(
                    string.Format(
                        "Expected column {0} to contain the genotype header ({1}), but found {2}. Does this vcf file contain genotypes?",
                        8, GenotypeFormatHeader, _headerColumns[8]));
            }

            // For example, 11 columns gives 2 samples and multi-sample mode. 10 columns gives 1
            // sample, so the input INFO is preserved.
            _sampleCount = _headerColumns.Length - 9;
            _preserveInfoFields = _sampleCount == 1;

            // In single-sample mode, input INFO lines are appended after the built-in ones,
            // skipping exact duplicates. In multi-sample mode they are discarded, because `Split`
            // replaces the INFO column.
            if (_headerDictionary.TryGetValue("##INFO=", out multiStrands))
            {
                if (_preserveInfoFields)
                {
                    foreach (string infoHeaderLine in multiStrands)
                    {
                        if (!(_infoHeaderLines.Contains(infoHeaderLine)))
                        {
                            _infoHeaderLines.Add(infoHeaderLine);
                        }
                    }
                }
            }
            _headerDictionary["##INFO="] = _infoHeaderLines;

            var sampleIDs = new List<string>();
            for (var i = 9; i < _headerColumns.Length; ++i)
            {
                sampleIDs.Add(_headerColumns[i]);
            }
            // Writers are indexed by sample position, matching column `9 + i`.
            _sampleWriters = new StreamWriter[_sampleCount];

            for (var i = 0; i < _sampleCount; ++i)
            {
                string sampleVcfPath;
                // Every sample column needs an output path. A missing ID throws, and writers
                // opened for earlier samples are closed by the `finally` block in `Split`.
                if (!(sampleIDToSampleVcfPath.TryGetValue(sampleIDs[i], out sampleVcfPath)))
                {
                    throw new
                        ApplicationException(
                        string.Format(
                            "Could not find the sample ID ({0}) in the sample ID-to-sample vcf filename dictionary.",
                            sampleIDs[i]));
                }
                // Uses "\n" line endings regardless of platform.
                _sampleWriters[i] = new StreamWriter(sampleVcfPath) {NewLine = "\n"};
                foreach (var headerTag in _vcfHeaderTagOrder)
                {
                    if (_headerDictionary.TryGetValue(headerTag, out multiStrands))
                    {
                        foreach (var eachHeaderLine in multiStrands)
                        {
                            _sampleWriters[i].WriteLine(eachHeaderLine);
                        }
                    }
                }
                // Remaining tag groups follow the fixed ones, in the dictionary's enumeration
                // order.
                foreach (var entry in _headerDictionary)
                {
                    if (!(_vcfHeaderTagOrder.Contains(entry.Key)))
                    {
                        foreach (var line in entry.Value)
                        {
                            _sampleWriters[i].WriteLine(line);
                        }
                    }
                }
                // Each output's column header keeps the nine fixed columns plus only this sample's
                // name.
                for (var j = 0; j < 9; ++j)
                {
                    _sampleWriters[i].Write("{0}\t", _headerColumns[j]);
                }
                _sampleWriters[i].WriteLine("{0}", _headerColumns[9 + i]);
            }
        }

        /// <summary>
        /// Maps each recognised FORMAT key to its position. Unknown keys are ignored, and a
        /// repeated key keeps its last position.
        /// </summary>
        private static GenotypeFormatIndex ParseGenotypeFormatColumn(string formatCol)
        {
            var formatCols = formatCol.Split(':');
            var retVal = new GenotypeFormatIndex();
            for (var i = 0; i < formatCols.Length; ++i)
            {
                switch (formatCols[i])
                {
                    case "GT":
                        retVal.GenotypeIndex = i;
                        break;
                    case "AD":
                        retVal.AlleleDepthIndex = i;
                        break;
                    case "GQX":
                        retVal.GQXIndex = i;
                        break;
                    case "DP":
                        retVal.DepthIndex = i;
                        break;
                    case "GQ":
                        retVal.GenotypeQualityIndex = i;
                        break;
                    case "PL":
                        retVal.PhredLikelihoodIndex = i;
                        break;
                    case "VF":
                        retVal.VariantFreqIndex = i;
                        break;
                    case "SB":
                        retVal.VariantStrandBiasIndex = i;
                        break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads the input VCF and writes each sample's calls to the path mapped from its ID.
        /// Returns without creating any output when the input file does not exist.
        /// </summary>
        public void Split(string vcfPath, Dictionary<string, string> sampleIDToSampleVcfPath)
        {
            var alleleCountSB = new System.Text.StringBuilder();
            var alleleFreqSB = new System.Text.StringBuilder();

            if (!File.Exists(vcfPath))
            {
                return;
            }
            var calculator = new GatkQualCalculator(1, 2);
            var variant = new SequencingFiles.VcfVariant();
            string line = null;

            // Read in the vcf, work out where each genotype sub-field sits, recalculate quality and info values,
            // add the variant frequency (0.0 when AD is missing) and write each sample to its own vcf.
            try
            {
                using (var reader = new SequencingFiles.VcfReader(vcfPath, true /* collapseMultiFilters */, false /* ignoreCase */))
                {
                    HandleHeader(reader.HeaderLines, vcfPath, sampleIDToSampleVcfPath);

                    // Each call fills `variant` with the parsed record and `line` with its raw
                    // text; the raw text is what gets split and rewritten.
                    while (reader.GetNextVariant(variant, ref line))
                    {
                        var vcfFields = line.Split('\t');
                        // Copies the nine fixed columns into a ten-slot array whose last slot
                        // receives the current sample's column.
                        var vcfFields_8 = new string[10];
                        for (var i = 0; i < 9; ++i)
                        {
                            vcfFields_8[i] = vcfFields[i];
                        }
                        var infoFields = vcfFields[7].Split(';');

                        var genoFormatIndex = ParseGenotypeFormatColumn(vcfFields[8]);
                        // Applied once per record, before the sample loop, so every sample line
                        // carries the VF key. Each branch below appends a matching VF value.
                        vcfFields[8] = string.Format("{0}:VF", vcfFields[8]);
                        for (var sampleNum = 0; sampleNum < _sampleCount; ++sampleNum)
                        {
                            var sampleGenoField = vcfFields[9 + sampleNum];
                            var sampleSubgenoFields = sampleGenoField.Split(':');
                            var genoType = sampleSubgenoFields[0];
                            // Reads alleles as single characters at positions 0 and 2, as in "0/1"
                            // or "1|2". A haploid call like "1" leaves the second allele as '.'.
                            var allele0 = genoType[0];
                            var allele1 = genoType.Length > 2 ? genoType[2] : '.';
                            // Homozygous reference and no-call genotypes (for example "0/0", "./."
                            // or "0/.") produce no line in that sample's file.
                            if ((allele0 == '.' || allele0 == '0') &&
                                (allele1 == '.' || allele1 == '0')) {
                                continue;
                            }
                            // figure out allele count and allele frequency, save as 'AC' and 'AF' in INFO field
                            var alleleCount = 0;
                            // For example, "0/1" gives allele indices 0 and 1 and an allele count
                            // (AN) of 2; "1" alone gives AN 1.
                            var allele0Int = (allele0 != '.') ? int.Parse(genoType.Substring(0, 1)) : 0;
                            var allele1Int = (allele1 != '.') ? int.Parse(genoType.Substring(2, 1)) : 0;
                            alleleCount = (allele0 != '.' ? 1 : 0) + (allele1 != '.' ? 1 : 0);

                            if (genoFormatIndex.GenotypeQualityIndex != -1)
                            {
                                double.Parse(sampleSubgenoFields[genoFormatIndex.GenotypeQualityIndex]);
                            }
                            // Taken from the record's QUAL column; a QUAL of "." makes
                            // `double.Parse` throw.
                            var qual = double.Parse(vcfFields[5]);
                            if (!_preserveInfoFields)
                            {
                                vcfFields_8[9] = sampleGenoField;
                                // When not preserving info (e.g. for multiple samples), we re-calculate quality and apply the
                                // emit filter before writing out the line, from this sample's genotype alone.
                                var sampleVariant = new SequencingFiles.VcfVariant { Quality = variant.Quality };
                                // Assumes the reader's genotype list is in the same order as the
                                // sample columns.
                                sampleVariant.Genotypes.Add(variant.Genotypes[sampleNum]);
                                calculator.RecalculateQual(sampleVariant);
                                qual = sampleVariant.Quality;

                                // QUAL and FILTER are overwritten in the shared field array. This
                                // is harmless for later samples, since their quality comes from
                                // `variant.Quality` and `RemoveFilter` can be repeated.
                                vcfFields[5] = string.Format("{0:0.00}", qual); // QUAL
                                RemoveFilter(ref vcfFields[6], "LowQual"); // FILTER
                            }

                            // In multi-sample mode this compares the recalculated quality; in
                            // single-sample mode it compares the file's QUAL.
                            if (qual < _emitFilter) // This variant didn't pass, so move on
                            {
                                continue;
                            }

                            // Accumulates the total of all AD depths, which becomes DP and the QD
                            // denominator; it stays 0 when AD is absent.
                            var genoQual = 0;
                            var newInfo = vcfFields[7];
                            if (!_preserveInfoFields)
                            {
                                // Builds one AC and AF entry per ALT allele, counting genotype
                                // alleles equal to that ALT's one-based index. For example, "0/1"
                                // with ALT "A,T" gives "AC=1,0;AF=0.5,0.0;AN=2".
                                var alleles = vcfFields[4].Split(',');
                                alleleCountSB.Length = 0;
                                alleleFreqSB.Length = 0;
                                for (var i = 0; i < alleles.Length; ++i)
                                {
                                    if (i > 0)
                                    {
                                        alleleCountSB.Append(",");
                                        alleleFreqSB.Append(",");
                                    }
                                    var alleleCountValue = 0;
                                    if (allele0Int == (i + 1))
                                    {
                                        alleleCountValue++;
                                    }
                                    if (allele1Int == (i + 1))
                                    {
                                        alleleCountValue++;
                                    }
                                    alleleCountSB.AppendFormat("{0}", alleleCountValue);
                                    var alleleFreqValue = (float)0.0;
                                    if (allele0Int == (i + 1))
                                    {
                                        alleleFreqValue += (float)0.5;
                                    }
                                    if (allele1Int == (i + 1))
                                    {
                                        alleleFreqValue += (float)0.5;
                                    }
                                    alleleFreqSB.AppendFormat("{0:F1}", alleleFreqValue);
                                }
                                newInfo = string.Format("AC={0};AF={1};AN={2}", alleleCountSB, alleleFreqSB, alleleCount);
                            }
                            // The first AD entry is the reference depth and the rest are ALT
                            // depths. For example, AD "10,5" gives a total of 15, a variant depth
                            // of 5, and VF "0.333"; in multi-sample mode it also adds DP=15.
                            if (genoFormatIndex.AlleleDepthIndex != -1)
                            {
                                var alleleDepths = sampleSubgenoFields[genoFormatIndex.AlleleDepthIndex].Split(',');
                                var variantDepth = 0;
                                for (var i = 0; i < alleleDepths.Length; ++i)
                                {
                                    var depthValue = int.Parse(alleleDepths[i]);
                                    genoQual += depthValue;
                                    if (i > 0)
                                    {
                                        variantDepth += depthValue;
                                    }
                                }
                                var variantFreq = ((double)variantDepth) / genoQual;
                                vcfFields[9 + sampleNum] = string.Format("{0}:{1:0.000}", vcfFields[9 + sampleNum],
                                                                    variantFreq);
                                if (!_preserveInfoFields)
                                {
                                    newInfo += string.Format(";DP={0}", genoQual);
                                }
                            }
                            else
                            {
                                // Without AD, VF is written as 0.0 and no DP is added to INFO.
                                vcfFields[9 + sampleNum] = string.Format("{0}:0.0", vcfFields[9 + sampleNum]);
                            }
                            // Quality divided by total allele depth. In multi-sample mode it is
                            // written as QD with two decimals; in single-sample mode it is taken
                            // from the input QD entry instead.
                            var qualityByDepth = qual / genoQual;
                            if (!_preserveInfoFields)
                            {
                                newInfo += string.Format(";QD={0:0.00}", qualityByDepth);
                            }
                            else
                            {
                                GetInfoValue("QD", infoFields, ref qualityByDepth);
                            }

                            // Writes the nine fixed columns with INFO at index 7 replaced by
                            // `newInfo`, which equals the original INFO in single-sample mode,
                            // then this sample's column.
                            for (var j = 0; j < 9; ++j)
                            {
                                _sampleWriters[sampleNum].Write("{0}\t",
                                                                        (j == 7) ? newInfo : vcfFields[j]);
                            }
                            _sampleWriters[sampleNum].WriteLine("{0}",
                                                                        vcfFields[9 + sampleNum]);
                        }
                    }
                }
            }
            finally
            {
                // Closes every opened writer even when reading fails. The null check covers
                // writers never created because `HandleHeader` threw partway through.
                for (var i = 0; i < _sampleCount; ++i)
                {
                    if (_sampleWriters[i] != null)
                    {
                        _sampleWriters[i].Close();
                        _sampleWriters[i] = null;
                    }
                }
            }
        }
    }
}
