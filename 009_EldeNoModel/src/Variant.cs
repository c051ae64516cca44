namespace EldeNo.Model
{
    /// <summary>
    /// Represents a variant description
    /// </summary>
    public class Variant
    {
        /// <summary>
        /// Virtually, primary key.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Chromosome variant is on.   f.e. "chr2" == 2
        /// </summary>
        public string Chromosome { get; set; }

        /// <summary>
        /// Position on chromosome.
        /// </summary>
        public long Position { get; set; }

        /// <summary>
        /// Reference value at chromosome position.
        /// </summary>
        public string ReferenceAllele { get; set; }

        /// <summary>
        /// String of variant alleles. 
        /// Example: 
        ///    ref = 'A'
        ///    alt = 'A/G'
        ///    var = 'G'
        ///    
        /// forward = ref/ref
        /// single variant = ref/var
        /// multiple variants = ref/var/var .... 
        /// </summary>
        public string VariantAlleles { get; set; }
    }
}
