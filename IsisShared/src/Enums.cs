namespace Isis.Shared
{
    /// <summary>
    /// Aligners a run can be reported as; BamCrawler reads the tile and barcode out of the read
    /// name in the form the aligner writes it.
    /// </summary>
    public enum SupportedAligners
    {
        Bwa,
        Isaac,
        DRAGEN,
        CONTRAIL,
        HYBRID,
    }

    /// <summary>
    /// Variant callers chosen by the "VariantCaller" sample sheet setting.
    /// </summary>
    public enum SupportedVariantCallers
    {
        None,
        Gatk,
        Starling,
        SomaticVariantCaller,
        FreeBayes,
        ISAAC,
    }

    /// <summary>
    /// Annotators for small variants (VariantCallerSettings.Annotation) and structural variants
    /// (VariantCallerSettings.SVAnnotation).
    /// </summary>
    public enum SupportedVariantAnnotators
    {
        None,
        Mars,
        Watson,
        IAS,
        LocalIAS,
        GeminiServerIAS,
        Annovar,
        SnpEffAndSnpSift,
        SVAnnotate,
        Ralnedex,
    }

    /// <summary>
    /// Structural variant callers; None turns SV calling off.
    /// </summary>
    public enum SupportedSVCallers
    {
        None,
        Manta,
    }

    /// <summary>
    /// How indels are realigned after alignment; None and INVALID both skip realignment.
    /// </summary>
    public enum IndelRealignment
    {
        INVALID = -1,
        None = 0,
        IndelRealignerIsis,
        Gatk,
        Manta,
        GatkAndManta,
    }
}
