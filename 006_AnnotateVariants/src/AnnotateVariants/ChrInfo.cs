/*
 * Holds a loaded chromosome's name, its bases and their cached length.
 */
namespace AnnotateVariants
{
    public class ChrInfo
    {
        public string ChrName;
        public int LengthChr;
        public string ReferenceChromosome;
    }
}
