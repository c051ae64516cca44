/*
 * One variant record on its way through annotation: the VCF entry, its split fields, the converted
 * variant and its annotation result. IsReadyToWrite becomes true once annotation is skipped or a
 * result is attached.
 */
using EldeNo.Model;
using Ralnedex.Annotator.Model;
using SequencingFiles;

namespace Annotate
{
    class VariantNode
    {
        public VcfVariant vcfVariant;
        public string[] Bits;
        public Variant variant;
        public AnnotationResult result;
        public bool SkipAnnotation;
        public bool IsVariant;
        public bool IsRefMinor;

        public bool IsReadyToWrite()
        {
            return SkipAnnotation || result != null;
        }
    }
}
