/*
 * Pairs a variant with its annotations, nested as category, then entry key, then field name to
 * value.
 */
using System.Collections.Generic;
using EldeNo.Model;

namespace Ralnedex.Annotator.Model
{
    public class AnnotationResult
    {
        public Variant Variant { get; set; }
        public Dictionary<string, Dictionary<string,Dictionary<string,string>>> Annotation { get; set; }
    }
}
