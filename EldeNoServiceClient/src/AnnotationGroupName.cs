namespace EldeNo.ServiceClient
{
    /// <summary>
    /// The groups of an annotation result. Each value is the group's index in an .ant file
    /// (014's RandomExtensions.GroupNameLookup: Allelic, ClinVar, Cosmic, Ensembl, Hgmd,
    /// Positional, RefSeq, Regulatory), so the binary chunks write it as it is.
    /// </summary>
    public enum AnnotationGroupName : ushort
    {
        Allelic = 0,
        Clinvar = 1,
        Cosmic = 2,
        EnsemblTranscripts = 3,
        Hgmd = 4,
        Positional = 5,
        RefSeqTranscripts = 6,
        Regulatory = 7,
    }
}
