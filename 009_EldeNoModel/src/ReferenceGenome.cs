using System.Collections.Generic;

namespace EldeNo.Model
{
    /// <summary>
    /// Reference Genome description. 
    /// </summary>
    public class ReferenceGenome
    {
        /// <summary>
        /// Virtually, primary key.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Species this reference genome is for.
        /// </summary>
        public virtual Species Species { get; set; }

        /// <summary>
        /// Provider that produced this genome.
        /// </summary>
        public virtual ReferenceProvider Provider { get; set; }

        /// <summary>
        /// Genome build. f.e. hg19.
        /// </summary>
        public virtual string GenomeBuild { get; set; }

        /// <summary>
        /// All annotation collections that reference this reference genome.
        /// </summary>
        public virtual ICollection<AnnotationCollection> AnnotationCollections { get; set; }
    }
}
