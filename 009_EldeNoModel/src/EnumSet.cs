namespace EldeNo.Model
{
    /// <summary>
    /// Picks which transcript annotation list ToModel uses.
    /// </summary>
    public enum TranscriptSource { RefSeq, Ensembl, };

    /// <summary>
    /// The type of values for each annotation value
    /// </summary>
    public enum AnnotationType { String, Bool, Int, Double, };

    /// <summary>
    /// How the annotator groups data to organize it when it's stored per annotation run.
    /// </summary>
    public enum StructureType { PerPosition, PerVariant, PerTranscript, };

    /// <summary>
    /// Defines the source of a VCF
    /// </summary>
    public enum VcfSourceType
    {
        /// <summary>
        /// The VCF came from a human using Ralnedex sequencing
        /// </summary>
        Ralnedex,

        /// <summary>
        /// The VCF came from a human using an Ion Torrent sequencer
        /// </summary>
        IonTorrent
    }
}
