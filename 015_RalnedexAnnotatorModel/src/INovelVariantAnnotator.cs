/*
 * Contract that maps a sequence of variants to a sequence of annotation results.
 */
using System.Collections.Generic;
using EldeNo.Model;

namespace Ralnedex.Annotator.Model
{
    public interface INovelVariantAnnotator
    {
        IEnumerable<AnnotationResult> Annotate(IEnumerable<Variant> variants);
    }
}
