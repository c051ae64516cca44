namespace EldeNo.Model
{
    /// <summary>
    /// Represents a species type. f.e. Human.
    /// </summary>
    public class Species
    {
        /// <summary>
        /// Virtually, primary key.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Human/Homo sapiens type names.
        /// </summary>
        public virtual string CommonName { get; set; }

        /// <summary>
        /// Scientific type name. 
        /// </summary>
        public virtual string ScientificName { get; set; }
    }
}
