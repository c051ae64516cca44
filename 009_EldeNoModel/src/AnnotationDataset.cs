namespace EldeNo.Model
{
    /// <summary>
    /// A release of the annotation data, f.e. version "72.5" (the part before the first dot names
    /// the VEP release it was predicted with).
    /// </summary>
    public class AnnotationDataset
    {
        public virtual string Version { get; set; }
    }
}
