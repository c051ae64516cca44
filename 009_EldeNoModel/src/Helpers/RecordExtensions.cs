namespace EldeNo.Model.Helpers
{
    public static class RecordExtensions
    {
        /// <summary>
        /// The record for one transcript source: the same variant and annotations, with the
        /// transcripts of that source only (the other source's list is left empty).
        /// </summary>
        public static AnnotationRecord ToModel(this VepAnnotationRecord record, TranscriptSource transcriptSource)
        {
            var model = new VepAnnotationRecord
            {
                Variant = record.Variant,
                PositionalAnnotation = record.PositionalAnnotation,
                AllelicAnnotation = record.AllelicAnnotation,
                CosmicAnnotation = record.CosmicAnnotation,
                HgmdVariantAnnotation = record.HgmdVariantAnnotation,
                ClinVarAnnotation = record.ClinVarAnnotation,
                RegulatoryAnnotation = record.RegulatoryAnnotation,
                VepAllelic = record.VepAllelic
            };
            if (transcriptSource == TranscriptSource.RefSeq)
                model.RefSeqAnnotation = record.RefSeqAnnotation;
            else
                model.EnsemblAnnotation = record.EnsemblAnnotation;
            return model;
        }
    }
}
