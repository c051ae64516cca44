/*
 * Converts one VEP annotation record into an AnnotationResult by filling its three-level
 * dictionary. It always writes a "Positional" category and a transcript category, and writes
 * Cosmic, ClinVar and Regulatory only when the record holds entries for them, using the
 * MappingStrategies methods to build each of those.
 */
using System.Linq;
using EldeNo.Model;

namespace Ralnedex.Annotator.Model
{
    public static class MappingExtensions
    {
        public static AnnotationResult ToModel(this VepAnnotationRecord vepRecord, TranscriptSource transcriptSource)
        {
            var result = new AnnotationResult
            {
                Annotation = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>>()
            };

            result.Variant = vepRecord.Variant;

            result.Annotation.Add("Positional", new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>());
            // Site and Allelic are plain copies with no value splitting. ToDictionary throws if
            // either source collection is null.
            result.Annotation["Positional"].Add("Site", vepRecord.PositionalAnnotation.ToDictionary(p => p.Key, p => p.Value));
            result.Annotation["Positional"].Add("Allelic", vepRecord.AllelicAnnotation.ToDictionary(p => p.Key, p => p.Value));
            // Add throws if the positional annotation already holds a VEP_ALLELIC key.
            result.Annotation["Positional"]["Site"].Add("VEP_ALLELIC", vepRecord.VepAllelic.ToString());
            
            if(vepRecord.CosmicAnnotation != null && vepRecord.CosmicAnnotation.Any())
                result.Annotation.Add("Cosmic", MappingStrategies.Cosmic(vepRecord, transcriptSource));
            if (vepRecord.ClinVarAnnotation != null && vepRecord.ClinVarAnnotation.Any())
                result.Annotation.Add("ClinVar", MappingStrategies.ClinVar(vepRecord, transcriptSource));
            if (vepRecord.RegulatoryAnnotation != null && vepRecord.RegulatoryAnnotation.Any())
                result.Annotation.Add("Regulatory", MappingStrategies.Regulatory(vepRecord, transcriptSource));
            // Added unconditionally, so the result may hold an empty transcript category. Its
            // top-level key changes with the chosen source.
            result.Annotation.Add(transcriptSource.ToString(), MappingStrategies.Transcript(vepRecord, transcriptSource));

            return result;
        }
    }
}
