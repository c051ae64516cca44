namespace EldeNo.Model
{
    /// <summary>
    /// One annotation data set for one transcript source: the packed files of a collection lie
    /// under &lt;database&gt;/&lt;Dataset.Version&gt;/&lt;transcript source in lower case&gt;/.
    /// </summary>
    public class AnnotationCollection
    {
        /// <summary>
        /// Virtually, primary key; an .ant file records it in its header.
        /// </summary>
        public virtual int Id { get; set; }

        public virtual AnnotationDataset Dataset { get; set; }

        public virtual TranscriptSource TranscriptSource { get; set; }
    }
}
