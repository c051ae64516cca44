namespace EldeNo.Model
{
    /// <summary>
    /// The institution that provided this reference and annotation data set.
    /// </summary>
    public class ReferenceProvider
    {
        /// <summary>
        /// Virtually, primary key.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Name of the providing institution.
        /// </summary>
        public virtual string InstitutionName { get; set; }
    }
}
