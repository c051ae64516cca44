using System.Collections.Generic;
using EldeNo.Model;

namespace EldeNo.ServiceClient
{
    /// <summary>
    /// One variant with its annotation: per group, per entry (a transcript, a regulatory feature,
    /// "Site", ...), the entry's fields by name.
    /// </summary>
    public class AnnotationResult
    {
        /// <summary>
        /// The annotation starts empty, so a variant without any still has one after a round trip.
        /// </summary>
        public AnnotationResult()
        {
            Annotation = new Dictionary<AnnotationGroupName, Dictionary<string, Dictionary<string, string>>>();
        }

        public Variant Variant { get; set; }

        public Dictionary<AnnotationGroupName, Dictionary<string, Dictionary<string, string>>> Annotation { get; set; }
    }
}
