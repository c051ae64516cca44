/*
 * Turns one tab-separated VEP output line into a VepAnnotationRecord, or into the model record for
 * a chosen transcript source. Column names in Fields are paired by position with the tab-split
 * values. The other static name arrays decide where each column goes: a Variant property set by
 * reflection, a dedicated parser for COSMIC, HGMD, EVS coverage or ClinVar text, a per-transcript
 * list, or plain positional or allelic name/value pairs. The sub-field parsers split entries on
 * ';' and parts on '|', naming parts by position from their own arrays. Malformed entries are
 * written to the console and skipped rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EldeNo.Model.Helpers;

namespace EldeNo.Model.Mappers
{
    /// <summary>
    /// Stateless static mapper. Its only state is the readonly name arrays below, which fix both
    /// the expected column order and how each column is routed.
    /// </summary>
    public class VepMappers
    {
        /// <summary>
        /// Expected column order of a VEP line: the i-th tab-separated value gets the i-th name.
        /// Zip stops at the shorter sequence, so extra columns are dropped and missing trailing
        /// columns leave their targets unset.
        /// </summary>
        protected static readonly string[] Fields = new[]
                                                        {
                                                            "Chromosome",
                                                            "Position",
                                                            "EndPosition",
                                                            "DbSnpId",                                                            
                                                            "ReferenceAllele",
                                                            "VariantAlleles",
                                                            "HgncRefSeq",
                                                            "HgncEnsembl",
                                                            "AncestralAllele",
                                                            "AlleleFreqGlobalMinor",
                                                            "GlobalMinorAllele",
                                                            "AlleleFreq",
                                                            "AlleleFreqAmr",
                                                            "AlleleFreqAsn",
                                                            "AlleleFreqAf",
                                                            "AlleleFreqEur",
                                                            "AlleleFreqEvs",
                                                            "EvsCoverage",
                                                            "ConservedOverlap",
                                                            "CosmicVariant",
                                                            "HgmdVariant",
                                                            "RefSeq",
                                                            "Ensembl",
                                                            "Regulatory",
                                                            "ClinVar",                                                           
                                                            "Allelic"
                                                        };

        /// <summary>
        /// Columns stored as raw name/value pairs in PositionalAnnotation. CosmicVariant,
        /// HgmdVariant, EvsCoverage and ClinVar are also special cases, which are tested first, so
        /// they never land here as raw text.
        /// </summary>
        protected static readonly string[] PositionalFields = new[]
                                                                   {
                                                                       "DbSnpId",
                                                                       "HgncRefSeq",
                                                                       "HgncEnsembl",
                                                                       "AncestralAllele",
                                                                       "AlleleFreqGlobalMinor",
                                                                       "GlobalMinorAllele",
                                                                       "EvsCoverage",
                                                                       "ConservedOverlap",
                                                                       "CosmicVariant",
                                                                       "HgmdVariant",
                                                                       "ClinVar"
                                                                   };

        /// <summary>
        /// Columns stored as raw name/value pairs in AllelicAnnotation. RefSeq, Ensembl and
        /// Regulatory are also per-transcript fields, which are tested first, so only the
        /// AlleleFreq columns reach this list.
        /// </summary>
        protected static readonly string[] AllelicFields = new[]
                                                               {
                                                                   "AlleleFreq",
                                                                   "AlleleFreqAmr",
                                                                   "AlleleFreqAsn",
                                                                   "AlleleFreqAf",
                                                                   "AlleleFreqEur",
                                                                   "AlleleFreqEvs",
                                                                   "RefSeq",
                                                                   "Ensembl",
                                                                   "Regulatory"
                                                               };

        /// <summary>
        /// Columns copied onto rec.Variant by reflection. Each name must match a Variant property
        /// exactly, and the text is converted to that property's type, such as long for Position.
        /// </summary>
        protected static readonly string[] VariantFields = new[]
                                                               {
                                                                   "Chromosome",
                                                                   "Position",
                                                                   "ReferenceAllele",
                                                                   "VariantAlleles"
                                                               };

        /// <summary>
        /// Columns whose text needs its own parser. They are routed before the per-transcript and
        /// positional/allelic checks.
        /// </summary>
        protected static readonly string[] SpecialCaseFields = new[]
                                                                   {
                                                                       "CosmicVariant",
                                                                       "HgmdVariant",
                                                                       "EvsCoverage",
                                                                       "ClinVar",                                                                       
                                                                       "Allelic"
                                                                   };

        /// <summary>
        /// Names skipped both for whole columns and inside per-transcript entries. EndPosition
        /// applies to the line and Allele to the first per-transcript sub-field.
        /// </summary>
        protected static readonly string[] IgnoreFields =
            new[]
                {
                    "EndPosition", // make it easier to write VEP output to VCF, which requires this field, but ignore
                    "Allele"
                };

        /// <summary>
        /// Position-ordered names for the 12 '|' parts of a COSMIC entry. An entry with any other
        /// part count is rejected, and three names are renamed on output.
        /// </summary>
        protected static readonly string[] CosmicVariantSubFields = new[]
                                                                        {
                                                                            "Id",
                                                                            "Wildtype",
                                                                            "Mutant",
                                                                            "Gene",
                                                                            "Strand",                                                                            
                                                                            "cDnaChange",
                                                                            "ProteinChange",                                                                            
                                                                            "NumSamples",
                                                                            "PrimarySite",
                                                                            "SiteSubtype",
                                                                            "PrimaryHistology",
                                                                            "HistologySubtype",
                                                                        };

        /// <summary>
        /// Position-ordered names for up to 11 '|' parts of an HGMD entry. Shorter entries are
        /// named from the start of this list.
        /// </summary>
        protected static readonly string[] HgmdVariantSubFields = new[]
                                                                      {
                                                                          "Id",
                                                                          "Classification",
                                                                          "AlleleWildType",
                                                                          "AlleleMutant",
                                                                          "Hgnc",
                                                                          "DiseaseDescription",
                                                                          "Transcript",
                                                                          "Change",
                                                                          "OmimId",
                                                                          "PubMedId",
                                                                          "MutationDescription"
                                                                      };

        /// <summary>
        /// Position-ordered names for the 13 '|' parts that every ClinVar entry must have.
        /// </summary>
        protected static readonly string[] ClinVarSubFields = new[]
                                                                  {
                                                                      "Id",
                                                                      "Ref",
                                                                      "Alleles",
                                                                      "AlleleType",
                                                                      "ClinicalSignificance",
                                                                      "Hgnc",
                                                                      "ClinVarAccession",
                                                                      "DiseaseName",
                                                                      "NcbiUrl",
                                                                      "OmimUrl",
                                                                      "OrphanetUrl",
                                                                      "GeneReviewsUrl",
                                                                      "SnoMedCtUrl"
                                                                  };

        /// <summary>
        /// Columns parsed into per-transcript lists and stored in the record property named after
        /// the column plus Annotation, such as RefSeqAnnotation.
        /// </summary>
        protected static readonly string[] PerTranscriptFields = new[]
                                                                     {
                                                                         "RefSeq",
                                                                         "Ensembl",
                                                                         "Regulatory"
                                                                     };

        /// <summary>
        /// Position-ordered names for the 29 '|' parts of one transcript entry. Allele, the first,
        /// is dropped through IgnoreFields, and IsCanonical is expanded into flag pairs.
        /// </summary>
        protected static readonly string[] PerTranscriptSubFields = new[]
                                                           {
                                                               "Allele",
                                                               "GeneId",
                                                               "FeatureId",
                                                               "FeatureType",
                                                               "Consequence",
                                                               "CDnaPos",
                                                               "CdsPos",
                                                               "ProteinPos",
                                                               "AminoAcids",
                                                               "Codons",
                                                               "ExistingVariation",
                                                               "Exon",
                                                               "Intron",
                                                               "Hgnc",
                                                               "MotifName",
                                                               "MotifPos",
                                                               "HighInfPos",
                                                               "MotifScoreChange",
                                                               "Distance",
                                                               "IsCanonical",
                                                               "Sift",
                                                               "PolyPhen",
                                                               "Gmaf",
                                                               "Ensp",
                                                               "Domains",
                                                               "CcdsId",
                                                               "HgvsC",
                                                               "HgvsP",
                                                               "CellType"
                                                           };

        public static AnnotationRecord VepLineToAnnotationRecord(string line, TranscriptSource transcriptSource)
        {
            // Parses the line into the VEP record first, then converts it with ToModel for the
            // requested transcript source.
            return VepLineToVepAnnotationRecord(line).ToModel(transcriptSource);
        }

        public static VepAnnotationRecord VepLineToVepAnnotationRecord(string line)
        {
            // The constructor gives the record empty RefSeq and Ensembl lists, so a line without
            // those columns still yields empty lists for them rather than null.
            var rec = new VepAnnotationRecord();

            // Pairs each value with its column name by position. Example:
            // "chr1\t12345\t12345\trs1\tA\tA/G" names chr1 Chromosome, 12345 Position, rs1
            // DbSnpId, A ReferenceAllele and A/G VariantAlleles. The second 12345 is EndPosition
            // and is filtered out below.
            var columns = Fields.Zip(line.Split('\t'),
                                     (field, val) => new {FieldName = field, Value = val});

            // Ignored names are removed before any value checks, so their text is never inspected.
            foreach (var column in columns.Where(column => !IgnoreFields.Contains(column.FieldName)))
            {
                // Empty and '.' values mean no data and leave the record untouched.
                if (column.Value != null && !string.IsNullOrEmpty(column.Value) && !column.Value.Equals(".")) // must have a value
                {
                    // handle variant fields
                    if (VariantFields.Contains(column.FieldName))
                    {
                        // The property is looked up by the column name itself.
                        PropertyInfo propInfo = typeof (Variant).GetProperty(column.FieldName);
                        // SafeSet converts the text, for example "12345" to the long Position, and
                        // logs instead of throwing if the conversion fails.
                        SafeSet(propInfo, rec.Variant, column.Value);
                    }
                    else if (SpecialCaseFields.Contains(column.FieldName))
                    {
                        // Besides the '.' already excluded above, '-' and '.\n' also mean no data
                        // for these columns.
                        if (column.Value.Equals(".") || column.Value.Equals("-") || column.Value.Equals(".\n"))
                            continue;

                        switch (column.FieldName)
                        {
                            case "CosmicVariant":
                                // A value shorter than two characters makes the parser return
                                // null, so CosmicAnnotation can end up null rather than empty.
                                rec.CosmicAnnotation = ParseCosmicVariantField(column.Value);
                                break;

                            case "HgmdVariant":
                                // HGMD entries that are too long are skipped inside the parser, so
                                // the stored list may hold fewer entries than the text.
                                rec.HgmdVariantAnnotation = ParseHgmdVariantField(column.Value);
                                break;

                            case "EvsCoverage":
                                // The coverage parts are appended to the positional pairs under
                                // their own names instead of being stored as one value.
                                rec.PositionalAnnotation.AddRange(ParseEvsCoverageField(column.Value));
                                break;                            

                            case "ClinVar":
                                // ClinVar entries with the wrong part count are skipped inside the
                                // parser, so the stored list can be empty.
                                rec.ClinVarAnnotation = ParseClinVarField(column.Value);
                                break;

                            case "Allelic":
                                // The text must be a whole number that fits in a short, because
                                // Convert.ToInt16 throws on anything else.
                                rec.VepAllelic = Convert.ToInt16(column.Value);
                                break;
                        }
                    }
                    else if (PerTranscriptFields.Contains(column.FieldName))
                    {
                        // Builds the target property name from the column, so RefSeq becomes
                        // RefSeqAnnotation. If no such property exists, GetProperty returns null,
                        // and SafeSet catches and logs the resulting error without setting
                        // anything.
                        PropertyInfo propInfo = typeof (VepAnnotationRecord).GetProperty(column.FieldName + "Annotation");
                        // The parsed list replaces any list already held by that property, such as
                        // the empty one from the constructor.
                        SafeSet(propInfo, rec, ParsePerTranscriptAnnotation(column.Value));
                    }
                    // all remaining non-special cases are either positional or allelic
                    else if (!string.IsNullOrWhiteSpace(column.Value))
                    {
                        // These plain fields also drop whitespace-only text, which the earlier
                        // empty check lets through.
                        if (PositionalFields.Contains(column.FieldName))
                        {
                            rec.PositionalAnnotation.Add(new KeyValuePair<string, string>(column.FieldName, column.Value));
                        }
                        else if (AllelicFields.Contains(column.FieldName))
                        {
                            rec.AllelicAnnotation.Add(new KeyValuePair<string, string>(column.FieldName, column.Value));
                        }
                    }
                }
            }

            return rec;
        }

        protected static List<List<KeyValuePair<string, string>>> ParsePerTranscriptAnnotation(string inputString)
        {
            var transcriptAnnotation = new List<List<KeyValuePair<string, string>>>();
            
            // Each ';' entry describes one transcript or feature and becomes one inner list.
            foreach (var splitVal in inputString.Split(';'))
            {
                // Empty entries, such as after a trailing ';', and lone '.' entries produce no
                // list at all.
                if (splitVal.Length == 0)
                    continue;

                if (splitVal.Length == 1 && splitVal.Equals("."))
                    continue;

                // repackage the Vep data as a per transcript view of annotations
                var pta = new List<KeyValuePair<string, string>>();

                // Parts beyond the 29 named sub-fields are dropped by Zip. Fewer parts leave the
                // later names absent.
                var transcriptFieldVals = PerTranscriptSubFields.Zip(splitVal.Split('|'),
                                                                  (field, val) => new { FieldName = field, Value = val });

                foreach (var fldVal in transcriptFieldVals)
                {
                    // Ignored, empty, '.' and '-' parts are omitted, so a transcript list holds
                    // only populated names. Example: "A|ENSG1|ENST1|Transcript|missense_variant"
                    // yields GeneId, FeatureId, FeatureType and Consequence, while the leading A
                    // is the ignored Allele.
                    if (!IgnoreFields.Contains(fldVal.FieldName))
                        if (!string.IsNullOrEmpty(fldVal.Value)
                            && !fldVal.Value.Equals(".")
                            && !fldVal.Value.Equals("-"))
                        {
                            if (fldVal.FieldName.Equals("IsCanonical"))
                            {
                                // IsCanonical adds zero, one or two flag pairs instead of its raw
                                // text.
                                pta.AddRange(ParseIsCanonicalSubField(fldVal.Value));
                            }
                            else
                            {
                                pta.Add(new KeyValuePair<string, string>(fldVal.FieldName, fldVal.Value));
                            }
                        }                        
                }

                // The list is added even when every part was blank, for example "|||", so each
                // non-empty entry keeps its own list.
                transcriptAnnotation.Add(pta);

            }

            return transcriptAnnotation;

        }

        /// <summary>
        /// Parses ';'-separated COSMIC entries into one name/value list each. It returns null, not
        /// an empty list, for input under two characters.
        /// </summary>
        protected static List<List<KeyValuePair<string, string>>> ParseCosmicVariantField(string inputString)
        {
            if (inputString.Length < 2)
                return null;

            var cosmicVariantAnnotation = new List<List<KeyValuePair<string, string>>>();

            foreach (var split in inputString.Split(';'))
            {
                var cosmicVariant = new List<KeyValuePair<string, string>>();
                var cosmicFieldVals = split.Split('|');

                // Each entry must have exactly 12 parts. Otherwise the whole input is logged and
                // only this entry is skipped. An empty entry after a trailing ';' has one part and
                // is reported this way.
                if (cosmicFieldVals.Length != CosmicVariantSubFields.Length)
                {
                    Console.WriteLine(string.Format("Bad COSMIC row: {0}",
                                                    inputString));
                    continue;
                }

                for(int i = 0; i < CosmicVariantSubFields.Length; ++i)
                {
                    // Empty parts are left out, so each list keeps the sub-field order with gaps.
                    if (!string.IsNullOrEmpty(cosmicFieldVals[i]))
                    {
                        string fieldName = CosmicVariantSubFields[i];
                        // Three names are renamed on output: Mutant becomes Allele, ProteinChange
                        // becomes AminoAcid and cDnaChange becomes Nucleotide. All other names are
                        // kept.
                        if (fieldName.Equals("Mutant"))
                        {
                            fieldName = "Allele";
                        }
                        else if (fieldName.Equals("ProteinChange"))
                        {
                            fieldName = "AminoAcid";
                        }
                        else if (fieldName.Equals("cDnaChange"))
                        {
                            fieldName = "Nucleotide";
                        }
                        cosmicVariant.Add(new KeyValuePair<string, string>(fieldName, cosmicFieldVals[i]));
                    }
                }

                cosmicVariantAnnotation.Add(cosmicVariant);
            }
            return cosmicVariantAnnotation;
        }

        /// <summary>
        /// Splits coverage text by position into EvsSamples and EvsCoverage, so "6500|45" gives
        /// EvsSamples=6500 and EvsCoverage=45. A single part yields only EvsSamples. Empty parts
        /// are kept here, unlike in the other parsers.
        /// </summary>
        protected static List<KeyValuePair<string, string>> ParseEvsCoverageField(string inputString)
        {
            var fieldNames = new[] {"EvsSamples", "EvsCoverage"};

            // The text must have at most two parts, because a third index would run past
            // fieldNames and throw.
            return inputString.Split('|').Select(
                (split, i) => new KeyValuePair<string, string>(fieldNames[i], split)).ToList();            

        }

        /// <summary>
        /// Parses ';'-separated HGMD entries, each trimmed, into one name/value list per entry.
        /// Unlike the COSMIC and ClinVar parsers, it accepts entries with fewer parts than there
        /// are names.
        /// </summary>
        protected static List<List<KeyValuePair<string, string>>> ParseHgmdVariantField(string inputString)
        {
            var hgmdVariantAnnotation = new List<List<KeyValuePair<string, string>>>();

            var splits = inputString.Split(new[] {';'}).Select(p => (p.Trim())).ToList();
            foreach (var split in splits)
            {
                var splitVals = split.Split('|');
                // More than 11 parts would leave some parts without a name, so such entries are
                // logged and skipped.
                if (splitVals.Length > HgmdVariantSubFields.Length)
                {
                    Console.WriteLine("Encountered a misformatted HGMD value: {0}", split);
                    continue;
                }

                // Empty parts and the literal value NO are dropped. Example: "CM1|DM||NO" gives
                // only Id=CM1 and Classification=DM. An empty entry still adds an empty list.
                hgmdVariantAnnotation.Add(
                    split.Split('|').Select(
                        (splitVal, i) => new KeyValuePair<string, string>(HgmdVariantSubFields[i], splitVal))
                        .Where(p => (!string.IsNullOrEmpty(p.Value) && !p.Value.Equals("NO"))).ToList());
            }

            return hgmdVariantAnnotation;
        }

        /// <summary>
        /// Reads '&amp;'-separated flags without regard to case. "YES&amp;hgmd" gives
        /// IsCanonical=true and IsCanonicalHgmd=true. Other tokens add nothing, and repeated tokens
        /// add repeated pairs.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> ParseIsCanonicalSubField(string inputString)
        {
            var annotation = new List<KeyValuePair<string, string>>();

            foreach (var split in inputString.Split('&'))
            {
                if (split.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    annotation.Add(new KeyValuePair<string, string>("IsCanonical", "true"));
                }
                else if (split.Equals("hgmd", StringComparison.OrdinalIgnoreCase))
                {
                    annotation.Add(new KeyValuePair<string, string>("IsCanonicalHgmd", "true"));
                }
            }

            return annotation;
        }

        /// <summary>
        /// Parses ';'-separated ClinVar entries, each trimmed, into one name/value list per entry.
        /// </summary>
        protected static List<List<KeyValuePair<string, string>>> ParseClinVarField(string inputString)
        {
            var clinVarAnnotation = new List<List<KeyValuePair<string, string>>>();

            var splits = inputString.Split(new[] {';'}).Select(p => (p.Trim())).ToList();
            foreach (var split in splits)
            {
                var splitVals = split.Split('|');
                // Every entry must split into exactly 13 '|' parts; otherwise it is logged and
                // skipped while later entries are still parsed.
                if (splitVals.Length != ClinVarSubFields.Length)
                {
                    Console.WriteLine("Encountered a misformatted ClinVar value: {0}", split);
                    continue;
                }

                var clinVarSections = new List<KeyValuePair<string, string>>();
                for (int i = 0; i < ClinVarSubFields.Length; ++i)
                {
                    var splitVal = splitVals[i];
                    // Empty parts, such as blank URL columns, are omitted from the entry's list.
                    if (!string.IsNullOrEmpty(splitVal))
                    {
                        clinVarSections.Add(new KeyValuePair<string, string>(ClinVarSubFields[i], splitVal));
                    }
                }
                // One list is added per accepted entry, in input order.
                clinVarAnnotation.Add(clinVarSections);
            }

            return clinVarAnnotation;
        }

        // null safe, conversion safe setting of a property        
        protected static void SafeSet(PropertyInfo propInfo, object record, object value)
        {
            // A null record or value is logged and nothing is set. A null propInfo instead fails
            // inside the try below and is logged there.
            if (record == null || value == null)
            {
                Console.WriteLine("Invalid args: null.");
                return;
            }

            try
            {
                // For a string property, a value that is not itself a string also returns early,
                // because value as string gives null and IsNullOrWhiteSpace is then true.
                if (propInfo.PropertyType == typeof (string))
                {
                    //strings with spaces or just spaces are
                    //treated as null values
                    if (string.IsNullOrWhiteSpace(value as string)
                        || value.Equals(".") || value.Equals("-"))
                    {
                        return;
                    }
                }

                // Convert.ChangeType turns text into the property type, such as "12345" into a
                // long. A value already of exactly the property type, such as a transcript list,
                // passes through unchanged.
                propInfo.SetValue(record, Convert.ChangeType(value, propInfo.PropertyType), null);
            }
            catch (Exception)
            {
                // Any conversion or reflection error, including a missing property, is logged with
                // the value and swallowed so the line keeps parsing.
                Console.WriteLine("Failure setting value: {0}", value ?? "null");
            }
        }
    }
}
