/*
 * Extends AnnotationRecord with RefSeq and Ensembl annotation, each holding one inner name/value
 * list per transcript, plus a short value parsed from the VEP Allelic column. Both lists start
 * empty.
 */
using System.Collections.Generic;

namespace EldeNo.Model
{
    public class VepAnnotationRecord : AnnotationRecord
    {
        public VepAnnotationRecord()
        {
            // for serialization, initialialize lists
            RefSeqAnnotation = new List< List<KeyValuePair<string, string>>>();
            EnsemblAnnotation = new List<List<KeyValuePair<string, string>>>();
        }

        public virtual List<List<KeyValuePair<string, string>>> RefSeqAnnotation { get; set; }

        public virtual List<List<KeyValuePair<string, string>>> EnsemblAnnotation { get; set; }

        public virtual short VepAllelic { get; set; }
    }
}
