using System.Collections.Generic;

namespace EldeNo.ServiceClient
{
    /// <summary>
    /// What a job asks the service for; it goes with the job when it is initiated.
    /// </summary>
    public class AnnotationRequestSettings
    {
        /// <summary>Canonical transcripts only.</summary>
        public bool CanonicalOnly { get; set; }

        public bool IncludeIntronic { get; set; }

        /// <summary>Regulatory features too.</summary>
        public bool IncludeRegulatory { get; set; }

        public bool IncludeVep { get; set; }

        /// <summary>The fields wanted, or null for all.</summary>
        public List<string> AnnotationSources { get; set; }
    }
}
