using System.Collections.Generic;
using EldeNo.Model;
using Ralnedex.Annotator.Model;
using SequencingFiles;

namespace Annotate
{
    /// <summary>
    /// Attached to KnownVariantAnnotator to return empty AnnotationResults, used when
    /// variant is not allowed to request Ralnedex Annotation Service
    /// </summary>
    class DummyNovelAnnotator : INovelVariantAnnotator
    {
        /// <summary>
        /// Yields one result per input variant, in the same order, with only Variant set. The
        /// results are produced lazily as the caller enumerates them.
        /// </summary>
        public IEnumerable<AnnotationResult> Annotate(IEnumerable<Variant> variants)
        {
            foreach (var variant in variants)
            {
                var result = new AnnotationResult
                {
                    Variant = variant
                };

                yield return result;
            }
        }
    }
}
