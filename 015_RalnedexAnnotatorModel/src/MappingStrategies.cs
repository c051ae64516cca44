/*
 * Static helpers, each turning one annotation category of a record into a map of entry key to
 * field map. Site and transcript values are split on delimiters by the two extension methods at
 * the end. Entries are keyed by their "Id" or "FeatureId" field, and that field is dropped from
 * the inner map. Single() throws when an entry has no key field or has more than one.
 */
using System.Collections.Generic;
using System.Linq;
using EldeNo.Model;

namespace Ralnedex.Annotator.Model
{
    public static class MappingStrategies
    {
        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Positional(AnnotationRecord record, TranscriptSource transcriptSource)
        {
            var result = new Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();

            //Site level annotations
            if (record.PositionalAnnotation != null && record.PositionalAnnotation.Any())
            {
                // Only the HGNC key of the other transcript source is dropped, and any key
                // starting with "Hgnc" is cut to its first four characters. With RefSeq,
                // "HgncRefSeq" becomes "Hgnc" and "HgncEnsembl" is removed. Two surviving Hgnc
                // keys without delimiters would make the split's Add throw.
                result.Add("Site", record.PositionalAnnotation.Where(p =>
                (transcriptSource == TranscriptSource.RefSeq) ? !p.Key.Equals("HgncEnsembl") : !p.Key.Equals("HgncRefSeq")
                ).
                Select(p => p.Key.StartsWith("Hgnc") ? new KeyValuePair<string, string>(p.Key.Substring(0, 4), p.Value) : p ).SplitDelimitedValues());
            }
            return result;
        }

        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Allelic(AnnotationRecord record, TranscriptSource transcriptSource)
        {
            var result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();

            if (record.AllelicAnnotation != null && record.AllelicAnnotation.Any())
            {
                // Unlike Positional, no keys are filtered or renamed here.
                result.Add("Allelic", record.AllelicAnnotation.SplitDelimitedValues());
            }

            return result;
        }

        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Cosmic(AnnotationRecord record, TranscriptSource transcriptSource)
        {
            var result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();

            if (record.CosmicAnnotation != null && record.CosmicAnnotation.Any())
            {
                foreach (var item in record.CosmicAnnotation)
                {
                    // Add below throws if two COSMIC entries share an Id.
                    var id = item.Where(p => p.Key.Equals("Id")).Select(p => p.Value).Single();
                    result.Add(id, item.Where(p => !p.Key.Equals("Id")).ToDictionary(kv => kv.Key, kv => kv.Value));
                }
            }

            return result;
        }

        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Hgmd(AnnotationRecord record, TranscriptSource transcriptSource)
        {
            var result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();

            if (record.HgmdVariantAnnotation != null && record.HgmdVariantAnnotation.Any())
            {
                foreach (var item in record.HgmdVariantAnnotation)
                {
                    var id = item.Where(p => p.Key.Equals("Id")).Select(p => p.Value).Single();
                    var dictionary = new System.Collections.Generic.Dictionary<string, string>();                    
                    // Fields whose value is the literal string "NULL" are left out. Only the
                    // disease description has its double quotes stripped.
                    foreach (var value in item.Where(p =>  !p.Key.Equals("Id") && !p.Value.Equals("NULL")))
                    {
                        if (value.Key.Equals("DiseaseDescription"))
                        {
                            dictionary.Add(value.Key, value.Value.Replace("\"", ""));
                        }
                        else
                        {
                            dictionary.Add(value.Key, value.Value);
                        }
                    }
                    result.Add(id, dictionary);
                }
            }

            return result;
        }

        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Regulatory(AnnotationRecord record, TranscriptSource transcriptSource)
        {
	        var result = new Dictionary<string, Dictionary<string, string>>();

	        // Requires at least one non-empty entry, and empty entries are skipped inside the
	        // loop.
	        if ((record.RegulatoryAnnotation != null) && record.RegulatoryAnnotation.Any(p=>p.Any()))
	        {
		        foreach (var item in record.RegulatoryAnnotation)
		        {
			        if (!item.Any()) continue;
			        var geneId = item.Single(p=>p.Key.Equals("FeatureId")).Value;
			        if (string.IsNullOrEmpty(geneId)) continue;
			        var dictionary = item.Where(p => !p.Key.Equals("FeatureId")).SplitAmpersandDelimitedValues();
			        // When two entries share a feature id, the first one wins and later ones are
			        // dropped silently.
			        if (!result.ContainsKey(geneId)) result.Add(geneId, dictionary);
		        }
	        }
	        return result;
        }
 
        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> Transcript(AnnotationRecord _record, TranscriptSource transcriptSource)
        {
	        // Record must be a VepAnnotationRecord. For any other type the cast gives null and the
	        // property access on the next lines throws.
	        var record = _record as VepAnnotationRecord;
	        var result = new Dictionary<string, Dictionary<string, string>>();

	        // Any source other than RefSeq falls back to the Ensembl annotations.
	        var transcripts = (transcriptSource == TranscriptSource.RefSeq) ? record.RefSeqAnnotation : record.EnsemblAnnotation;

	        if ((transcripts != null) && transcripts.Any())
	        {
		        foreach (var item in transcripts)
		        {
			        // Unlike Regulatory, empty entries are not skipped, so an entry without
			        // FeatureId makes Single throw.
			        var geneId = item.Single(p=>p.Key.Equals("FeatureId")).Value;
			        if (string.IsNullOrEmpty(geneId)) continue;
			        var dictionary = item.Where(p => !p.Key.Equals("FeatureId")).SplitAmpersandDelimitedValues();
			        if (!result.ContainsKey(geneId)) result.Add(geneId, dictionary);
		        }
	        }
	        return result;
        }

        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> ClinVar(AnnotationRecord record, TranscriptSource transcriptSource)
        {
            var result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();

            if (record.ClinVarAnnotation != null && record.ClinVarAnnotation.Any())
            {
                foreach (var item in record.ClinVarAnnotation)
                {
                    var id = item.Single(p => p.Key.Equals("Id")).Value;
                    // Empty ids and repeated ids are skipped, so the first ClinVar entry for an id
                    // is kept.
                    if (!string.IsNullOrEmpty(id) && !result.ContainsKey(id))
                        result.Add(id, item.Where(p => !p.Key.Equals("Id")).ToDictionary(kv => kv.Key, kv => kv.Value));
                }
            }

            return result;
        }

        /// <summary>
        /// Splits each value on a comma or a semicolon, removing empty, "-" and "." parts and
        /// repeats, and joins what remains with ", ".
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> SplitDelimitedValues(
	        this IEnumerable<KeyValuePair<string,string>> input)
        {
	        var result = new System.Collections.Generic.Dictionary<string, string>();

	        foreach (var item in input)
	        {
		        char delimiter =new char();

		        // A comma takes precedence, so "a,b;c" splits only on commas into "a" and "b;c".
		        if (item.Value.Contains(","))
		        {
			        delimiter = ',';
		        }
		        else if (item.Value.Contains(";"))
		        {
			        delimiter = ';';
		        }
		        else
		        {
			        // Undelimited values are kept verbatim, even "-" or ".". A repeated key here
			        // throws, because Add has no ContainsKey guard.
			        result.Add(item.Key, item.Value);
			        continue;
		        }

		        var values = item.Value.Split(delimiter);

		        // Example: "A,-,B,,A" gives "A, B". If every part is filtered out, the key is left
		        // out of the result.
		        foreach (var value in values.Where(p => !string.IsNullOrEmpty(p) && !p.Equals("-") && !p.Equals(".")).Distinct())
		        {
			        if (!result.ContainsKey(item.Key)) result.Add(item.Key, value);
			        else result[item.Key] = string.Format("{0}, {1}", result[item.Key], value);
		        }
	        }
	        return result;
        }

        /// <summary>
        /// Splits values on '&amp;' in the same way, but repeated keys are merged with ", " rather
        /// than throwing.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> SplitAmpersandDelimitedValues(
	        this IEnumerable<KeyValuePair<string, string>> input)
        {
	        var result = new System.Collections.Generic.Dictionary<string, string>();

	        foreach (var item in input)
	        {
		        // A value without '&' is appended whole, so "-" and "." survive on this branch.
		        if (!item.Value.Contains("&"))
		        {
			        if (!result.ContainsKey(item.Key)) result.Add(item.Key, item.Value);
			        else result[item.Key] = string.Format("{0}, {1}", result[item.Key], item.Value);
			        continue;
		        }

		        var values = item.Value.Split('&');

		        // Example: "x&&-&y&x" gives "x, y". When that key already held "w", the result
		        // becomes "w, x, y".
		        foreach (var value in values.Where(p => !string.IsNullOrEmpty(p) && !p.Equals("-") && !p.Equals(".")).Distinct())
		        {
			        if (!result.ContainsKey(item.Key)) result.Add(item.Key, value);
			        else result[item.Key] = string.Format("{0}, {1}", result[item.Key], value);
		        }
	        }
	        return result;
        }
    }
}
