using EldeNo.Model;

namespace EldeNo.ServiceClient
{
    /// <summary>
    /// An annotation collection as the service lists it: the collection (id, data set, transcript
    /// source) with the reference genome it was made for, named by species, provider and genome
    /// (f.e. Homo_sapiens, Ensembl, GRCh37; Revision, when set, names the genome more closely).
    /// </summary>
    public class AnnotationCollection
    {
        public int Id { get; set; }

        public string Species { get; set; }

        public string Provider { get; set; }

        public string ReferenceGenome { get; set; }

        public string Revision { get; set; }

        public AnnotationDataset Dataset { get; set; }

        public TranscriptSource TranscriptSource { get; set; }
    }
}
