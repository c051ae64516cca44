namespace EldeNo.Model
{
    /// <summary>
    /// Settings that travel with a chunk of variants to be annotated (VariantChunk.Settings).
    /// </summary>
    public class AnnotationSettings
    {
    }
}
