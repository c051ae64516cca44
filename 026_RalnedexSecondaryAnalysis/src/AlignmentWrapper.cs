using System.Collections.Generic;
using Ralnedex.Common;
using Isis.Shared;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
  /// <summary>
  /// Holds only parameter types; one instance of each is filled and handed to an aligner.
  /// </summary>
  public class AlignmentWrapper
  {
    /// <summary>
    /// Alignment parameters shared by all aligners
    /// </summary>
    public class AlignmentParameters
    {
      /// <summary>
      /// Additional options passed to BWA Aln (appended to the command line)
      /// </summary>
      public string AdditionalBwaAlignOptions;
      /// <summary>
      /// Additional options passed to BWA Sam (appended to the command line)
      /// </summary>
      public string AdditionalBwaSamOptions;

      /// <summary>
      /// Base calls folder for the sample being aligned (sample specific parameter)
      /// </summary>
      public string BaseCallsFolder;

      /// <summary>
      /// The first and last cycles for each of the reads that are to be aligned
      /// </summary>
      public List<int> CycleCounts;

      /// <summary>
      /// Enable Indel Realignment - either Fast or Full Dynamic realignment
      /// </summary>
      public IndelRealignment EnableIndelRealignment;

      /// <summary>
      /// //Paths to the folders containing the Whole Genomes
      /// </summary>
      public string[] GenomeFolders;

      /// <summary>
      /// A list with the genome index for each sample (sample specific parameter)
      /// </summary>
      public int[] GenomeNumbersBySample;

      /// <summary>
      /// Maximium number of threads allowed
      /// </summary>
      public int MaximumThreadCount;

      //A place for all the intermediary output files
      public string OutputFolder;

      /// <summary>
      /// Retain the temporary files; defaults to false
      /// </summary>
      public bool RetainTempFiles;

      /// <summary>
      /// //Sample names to be aligned - sample specific parameters
      /// </summary>
      public string[] SampleNames;

      /// <summary>
      /// //Paths to the whole genomes for the whole genome files used by each sample
      /// </summary>
      public string[] SampleWholeGenomeReferencePaths;

      /// <summary>
      /// Use Fast Alignment (BwaSW)
      /// </summary>
      public bool UseFastAlignment;

      /// <summary>
      /// The constructor used by all aligners.
      /// </summary>
      public AlignmentParameters()
      {
      }

      /// <summary>
      /// The maximum lenght of all reads.
      /// </summary>
      public int MaxReadLength;

      /// <summary>
      /// The total number of cycles in all reads.
      /// </summary>
      public int TotalReadLength;

      /// <summary>
      /// The lower threshold of a base quality at either end of read.
      /// </summary>
      public int BWAQualityTrimming = 15;
    }

    /// <summary>
    /// Parameters for the Isaac aligner
    /// </summary>
    public class IsaacAlignmentParameters
    {

      /// <summary>
      /// A list of the 3' sequences to clip
      /// </summary>
      public List<string> AdapterSequences;

      /// <summary>
      /// A list of 3' sequences to clip as a second read, if it exists
      /// </summary>
      public List<string> AdapterSequences2;

      /// <summary>
      /// Additional options passed to ISAAC command-line
      /// </summary>
      public string AdditionalIsaacOptions;

      /// <summary>
      /// A list of the read numbers to align
      /// </summary>
      public List<int> AlignReadNumbers = new List<int>();

      //Paths to the folders containing the Whole Genomes
      public string[] GenomeFolders;

      /// <summary>
      /// Maximium number of threads allowed
      /// </summary>
      public int MaximumThreadCount;

      //A place for all the intermediary output files
      public string OutputFolder;

      /// <summary>
      /// Perform indel realignment if set
      /// </summary>
      public IndelRealignment Realignment;

      /// <summary>
      /// Lower threshold of a base quality at either end of a read.
      /// </summary>
      public int QualityTrimLevel = 15;

      /// <summary>
      /// Seed length used to hash reads for the alignment. Shorter seed (e.g. 22 bases) is good for greater sensitivity. Longer seed (e.g. 36 bases) is better for faster processing. 
      /// </summary>
      public int SeedLength = 32;

      /// <summary>
      /// Paths to the folders containing the Whole Genomes
      /// </summary>
      public string[] SampleWholeGenomeReferencePaths;

      /// <summary>
      /// Use K-Uniqueness algorithm
      /// </summary>
      public bool UseKUniqueness = true;

      /// <summary>
      /// RTA RunInfo 
      /// </summary>
      public string RunFolder;
      /// <summary>
      /// Not initialized here, so it stays null until the caller assigns it, unlike
      /// AlignReadNumbers which starts as an empty list.
      /// </summary>
      public List<RunInfo> RTARunInfo;
      /// <summary>
      /// A HashSet, so each tile key is held once; adding a duplicate returns false and changes
      /// nothing.
      /// </summary>
      public HashSet<string> TileKeys;

      /// <summary>
      /// These alignment parameters are Isaac-specific, and do not pertain across aligners.
      /// Isaac can accept input as fastq ( else default is IDAT ).
      /// Isaac can be affected by the bam header tag that is included.
      /// </summary>
      public bool FastQInput;
      /// <summary>
      /// Null unless the caller assigns it; no default header tag is set here.
      /// </summary>
      public string BamHeaderTag;

      /// <summary>
      /// Optionally specify custom paths for isaac executables
      /// key = executable type (e.g. align, bam2bcl, recalcualte)
      /// value = path to exe
      /// </summary>
      public Dictionary<string, string> CustomPaths;
    }
  }
}
