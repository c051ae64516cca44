using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Represents paths to the files needed for analysis with starling2.  Used for temporary storage of the paths between creating them and exporting them.
    /// </summary>
    public class Starling2VariantCallingSet
    {
        public string BamPath;
        public string ChromosomeDepthPath;
        public string IndelCandidatesPath;
        public int GenomeIndex;                       
        public long GenomeSize;                     
        public string RawGenomeVcfPath;
        /// <summary>
        /// Pairs with ReferenceStart to bound the region being called.
        /// </summary>
        public long ReferenceEnd;
        public string ReferenceFASTAPath;              
        public string RefMinorAlleleBedPath;
        public string ReferenceName;
        /// <summary>
        /// The default of 1 matches the 1-based start, so an unset start begins at the first base.
        /// </summary>
        public long ReferenceStart = 1;                    // original chr start input (1-based)
    }
}
