using System;
using System.Collections.Generic;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
/// <summary>
/// This wrapper runs the appropriate alignment protocol. 
/// The default is BWA/Picard/Novoalign but Isaac demands
/// Novoalign/Samtools. We can pass a different wrapper in each case.
/// </summary>
public class AlignmentWrapper : ToolWrapper
{
    public Dictionary<string, string> CustomPaths;             
    /// <summary>
    /// Assigned once in the constructor. It is never null afterwards, because unknown aligner types
    /// throw before construction completes.
    /// </summary>
    private readonly IAlignmentProtocol _alignmentProtocol;

    /// <summary>
    /// We need the sample set, the master path to the genome size files,
    /// where to find manifests and alignment execs, meta data and last but not least
    /// the all important ErrorHandlers.
    /// </summary>
    public AlignmentWrapper( ISequencingFilesFactory fileFactory,
                             AlignmentParameters parameters,
                             IsisConfiguration config,
                             ErrorHandler log,
                             ErrorHandler error,
                             Dictionary<string, string> customPaths )
        : base( error, log, customPaths, config )
    {
        // Bwa and BwaMem share BWAProtocol, and any other AlignerType value throws, so a new
        // aligner type needs its own case here. The base call takes error before log, the reverse
        // of this constructor's parameter order.
        switch ( parameters.AlignerToUse )
        {
            case Constants.AlignerType.Isaac:
                _alignmentProtocol = new IsaacProtocol( fileFactory, parameters, config, log, error, customPaths );
                break;
            case Constants.AlignerType.Bcl2Fastq:
                _alignmentProtocol = new CASAVAProtocol( parameters, config, log, error, customPaths );
                break;
            case Constants.AlignerType.Bwa:
            case Constants.AlignerType.BwaMem:
                _alignmentProtocol = new BWAProtocol( parameters, config, log, error, customPaths );
                break;
            default:
                throw new ApplicationException( "Unknown Aligner to Use" );
        }
    }

    /// <summary>
    /// Outermost calling function from the CLI. The specifics of alignment reside
    /// in the various protocols.
    /// </summary>
    public void Align()
    {
        // Every public method here forwards to the protocol picked in the constructor, so what
        // each does depends on AlignerToUse. AlignmentParameters is handed to that protocol
        // unchanged.
        _alignmentProtocol.Align();
    }

    /// <summary>
    /// Used in conjunction with calculate seeds. Nearly every protocol
    /// has this function.
    /// </summary>
    /// <returns></returns>
    public int GetThreadsPerJob()
    {
        return _alignmentProtocol.GetThreadsPerJob();
    }

    /// <summary>
    /// Used by the HPA protocol
    /// </summary>
    /// <returns></returns>
    public string GetAlignedBamFilePath()
    {
        return _alignmentProtocol.GetAlignedBamFilePath();
    }

    /// <summary>
    /// Used by the HPA protocol
    /// </summary>
    /// <returns></returns>
    public bool InputIsAligned()
    {
        return _alignmentProtocol.InputIsAligned();
    }

    /// <summary>
    /// Used by the HPA protocol
    /// </summary>
    public Dictionary<string, Dictionary<string, PostAlignmentGenomeResult>> GetIterationGenomeResults()
    {
        return _alignmentProtocol.GetIterationGenomeResults();
    }

    /// <summary>
    /// Alignment behavioral options
    /// </summary>
    public class AlignmentParameters
    {
        /// <summary>
        /// The type of algorithm to use for aligning the reads.
        /// </summary>
        public Constants.AlignerType AlignerToUse { get; set; }

        /// <summary>
        /// Whether the input is CRAM or BAM.
        /// Used for read access and deciding whether conversions
        /// to fastq are needed.
        /// </summary>
        public InputReadsFormat InputReadsFormat { get; set; }

        /// <summary>
        /// True if the input data is already aligned
        /// This influences the protocol selected and 
        /// the read access methods.
        /// </summary>
        public Boolean InputIsAligned { get; set; }

        /// <summary>
        /// Should indels be realigned before variant calling 
        /// or IGV viewing?
        /// </summary>
        public bool RealignWithGATK { get; set; }

        /// <summary>
        /// Used to set the sort order in bam files
        /// </summary>
        public bool SortOutputToStdout { set; get; }

        /// <summary>
        /// If we have an amplicon experiment or a
        /// hyrid protocol with amplicon hits
        /// then the alignment data must be passed
        /// to a special file for secondary analysis
        /// </summary>
        public Boolean CreateAmpliconFile { get; set; }

        /// <summary>
        /// When clipping primers, keeps track of how much
        /// primer sequence was clipped.
        /// </summary>
        public bool TrackPrimerClipping 
        { get; set; }

        /// <summary>
        /// WGS or WES samples can request to output 
        /// a sites only vcf file instead of the whole thing.
        /// By default we should not output any sites only vcf files
        /// </summary>
        public bool CreateSitesVcfFile 
        { get; set; }

        /// <summary>
        /// Dalmatian can align against a single genome.
        /// Alignment should be to the genome with the least mismatches,
        /// in the event of a tie, we should favor the flowcell GenomeFolder genome
        /// </summary>
        public bool OnlyAlignToChosenGenome 
        { get; set; }

        /// <summary>
        /// The number of threads the aligner is allowed to use.
        /// When 0, then the aligner can use as many threads as 
        /// it deems appropriate.
        /// </summary>
        public int MaximumThreadCount { get; set; }
    }
}
}
