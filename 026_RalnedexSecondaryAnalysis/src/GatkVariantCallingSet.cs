using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// This is only http://en.wikipedia.org/wiki/Plain_Old_C_ClassPlain Old C Class and should not contain logic
    /// </summary>
    public class GatkVariantCallingSet:IComparable<GatkVariantCallingSet>
    {
        public string AggregateVcfPath;
        public List<string> BamPaths= new List<string>();
        public string ChromosomeDepthFile;
        public string FlankingBasesPath;
        public int GenomeIndex;
        public int ID;
        public string IntervalPath; //full path to file 
        public int ManifestIndex;
        public bool OutputGenomeVcf;
        public string RawGenomeVcfPath;
        public List<string> RawSampleVcfPaths = new List<string>();
        public string ReferencePath;
        public List<string> SegmentVcfPaths;
        public List<string> SegmentChromosomes;

        /// <summary>
        /// Ordering uses ID alone, so sets with equal IDs compare as equal whatever their paths; a
        /// null argument sorts before this instance.
        /// </summary>
        public int CompareTo(GatkVariantCallingSet variantSet)
        {
            if (variantSet == null)
            {
                return 1; // IF other is not valid, and this is valid then this is greater
            }
            return ID.CompareTo(variantSet.ID);
        }
    }
}
