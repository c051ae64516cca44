using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ralnedex.Common;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
/// <summary>
/// A wrapper class to control bwa invocation. Normally invoked by the 
/// AlignementWrapper.
/// </summary>
public class BwaWrapperBase : ToolWrapper
{
    // Minimum size of a gzip file (such as a fastq or a bam) that contains no data except an EOF block.  
    // This is just a constant, do not expect or test against the Gzip file actually being 25 bytes.
    protected const int EmptyGzipFileSize = 25;

    protected readonly List<UnitOfWork> _bwaAlignmentJobs = new List<UnitOfWork>();
    protected readonly List<UnitOfWork> _bwaBamJobs = new List<UnitOfWork>();
    /// <summary>
    /// This set is not created here. It must be assigned before CheckReferenceIndexes runs, because
    /// that method adds to it.
    /// </summary>
    protected HashSet<string> _fastaFilesToBeConverted;

    protected readonly AlignmentWrapper.AlignmentParameters _alignParameters;
    protected readonly Regex _fastqR1Regex;
    protected readonly bool _flagDuplicates;
    protected readonly int _numProcessorCores;

    public Dictionary<string, string> CustomPaths;

    protected Dictionary<string, string> indexedFastaPaths = new Dictionary<string, string>();

    /// <summary>
    /// Class constructor. Used by the BwaMemWrapper and BwaSaWrapper.
    /// </summary>
    /// <param name="config"></param>
    /// <param name="log"></param>
    /// <param name="error"></param>
    /// <param name="customPaths"></param>
    /// <param name="alignmentParameters"></param>
    /// <param name="flagDuplicates"></param>
    public BwaWrapperBase(AlignmentWrapper.AlignmentParameters alignmentParameters,
                          bool flagDuplicates, 
                          IsisConfiguration config, 
                          ErrorHandler log, 
                          ErrorHandler error, 
                          Dictionary<string, string> customPaths)
        : base(error, log, customPaths, config)
    {
        _alignParameters = alignmentParameters;
        _flagDuplicates = flagDuplicates;
        // Matches read-1 names such as Sample_S1_L001_R1_001.fastq.gz, ignoring case. The groups
        // are name, sample number, lane and a trailing number; the first three may not contain
        // underscores.
        _fastqR1Regex = new Regex(@"^([^_]+)_S([^_]+)_L([^_]+)_R1_(\d+).fastq.gz$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        _numProcessorCores = Environment.ProcessorCount;
        // If the user set an upper bound on the thread count to be less
        // than the number of available cores, recalculate the number of
        // cores that can be used in code below, based on job count.
        if ( alignmentParameters.MaximumThreadCount > 0 )
        {
            _numProcessorCores = Math.Min( _numProcessorCores, alignmentParameters.MaximumThreadCount );
        }
    }

    /// <summary>
    /// Deletes the sorted bam files of each set whose final bam, or a non-empty merged bam, exists. This is done to save space on the appliance.
    /// </summary>
    protected void CleanSortedBamFiles(Dictionary<string, PostAlignmentSet> postAlignmentSets)
    {
        foreach (var kvp in postAlignmentSets)
        {
            var set = kvp.Value;

            if (File.Exists(set.FinalBamPath) == false)
            {
                if (File.Exists(set.MergedBamPath) == false)
                    continue;

                var fileInfo = new FileInfo(set.MergedBamPath);

                // Don't erase if file is an empty gzip file
                if (fileInfo.Length == EmptyGzipFileSize)
                    continue;
            }

            // Remove the now unneeded sorted bam file
            foreach (string sortedBamPath in set.SortedBamPaths)
            {
                Utilities.SafeDelete(sortedBamPath);
            }
        }
    }

    /// <summary>
    /// Uses the escape chars from bwa 0.5.9+, which is currently supported by BWA in GenomeComparison
    /// </summary>
    protected string EscapeSampleNameForReadgroup(string sampleName)
    {
        if (String.IsNullOrEmpty(sampleName)) return "";

        string replaceName = sampleName;

        // Backslashes are doubled first. Doing it later would double the backslashes added for
        // backticks and quotes. Example: a"b becomes a\"b, and a\b becomes a\\b. Null or empty
        // names give an empty string.
        if (replaceName.Contains("\\"))
            replaceName = replaceName.Replace("\\", "\\\\");
        if (replaceName.Contains('`'))
            replaceName = replaceName.Replace("`", "\\`");
        if (replaceName.Contains('"'))
            replaceName = replaceName.Replace("\"", "\\\"");
        return replaceName;
    }

    /// <summary>
    /// Given the # of threads user wants to use, update the threads range to the nearest correct multiple of 16
    /// or reduce the total number of jobs to the nearest multiple of 16. Smallest thread range supported is 16.
    /// </summary>
    protected int GetThreadsPerJob(int jobCount)
    {
        // A job count below 1 gives 1. Otherwise the result is at least 1, because
        // _numProcessorCores is at least 1.
        if (jobCount < 1)
            return 1;

        // Worked examples. With 32 cores and 4 jobs: 8 is raised to 16, which fits 2 jobs at once,
        // so 16 threads each. With 32 cores and 1 job: 32. With 8 cores and 4 jobs: 8 threads, one
        // job at a time. With 40 cores and 3 jobs: 16 fits 2 jobs, so 20 each.
        int threadsPerJob = _numProcessorCores / jobCount;
        if (threadsPerJob < 16)
        {
            threadsPerJob = Math.Min(16, _numProcessorCores);
        }

        int newJobCount = Math.Max(1, _numProcessorCores / threadsPerJob);
        threadsPerJob = _numProcessorCores / newJobCount;
        return threadsPerJob;
    }

    protected void CheckReferenceIndexes()
    {
        // Get the paths to all the fasta files that need to be changed                
        var indexedFastaFiles = indexedFastaPaths.Keys.ToArray();

        // Keys are copied to an array first because the loop assigns into indexedFastaPaths, which
        // would invalidate an enumerator over its live keys.
        foreach (string indexedFastaFile in indexedFastaFiles)
        {
            // Old-format index files are removed before the .bwt check, so a leftover pre-0.6.0
            // .bwt is not taken as a usable index.
            DeleteOldBwaRefSeqFiles(indexedFastaFile, new ErrorHandler(OnLog), new ErrorHandler(OnError));

            // Are there BWA index files in the "BWAIndex" subfolder?
            var directory = Path.GetDirectoryName(indexedFastaFile);
            // BWAIndex is a sibling of the fasta's folder: for a fasta at
            // G/WholeGenomeFasta/genome.fa it looks for G/BWAIndex/genome.fa.
            directory = Path.Combine(Path.GetDirectoryName(directory), "BWAIndex");
            string fileName = Path.GetFileName(indexedFastaFile);

            string existingIndexFile = Path.Combine(directory, fileName + ".bwt");
            string indexedFastaPath = Path.Combine(directory, fileName);

            // An index in BWAIndex, together with its fasta copy, takes precedence. Otherwise a
            // fasta without its own .bwt is queued for indexing.
            if (File.Exists(existingIndexFile) && File.Exists(indexedFastaPath))
            {
                indexedFastaPaths[indexedFastaFile] = indexedFastaPath;
            }
            else
            {
                var bwtFile = String.Format("{0}.bwt", indexedFastaFile);
                if (!File.Exists(bwtFile))
                {
                    _fastaFilesToBeConverted.Add(indexedFastaFile);
                }
            }
        }
    }

    protected void OnError(string message)
    {
        // Falls back to the console when no handler is set; OnLog does the same.
        if (Error != null)
        {
            Error(message);
        }
        else
        {
            Console.WriteLine(message);
        }
    }

    protected void OnLog(string message)
    {
        if (Log != null)
        {
            Log(message);
        }
        else
        {
            Console.WriteLine(message);
        }
    }
    
    public static void DeleteOldBwaRefSeqFiles(string fastaFile, ErrorHandler log, ErrorHandler error)
    {
        var ambFile = String.Format("{0}.amb", fastaFile);
        var annFile = String.Format("{0}.ann", fastaFile);
        var bwtFile = String.Format("{0}.bwt", fastaFile);
        var pacFile = String.Format("{0}.pac", fastaFile);
        var rbwtFile = String.Format("{0}.rbwt", fastaFile);
        var rpacFile = String.Format("{0}.rpac", fastaFile);
        var rsaFile = String.Format("{0}.rsa", fastaFile);
        var saFile = String.Format("{0}.sa", fastaFile);
        // Any one of the three old-format files triggers deleting all eight, the current-format
        // names included. Only IOException is caught and reported; other exceptions propagate.
        if (File.Exists(rbwtFile) || File.Exists(rpacFile) || File.Exists(rsaFile))
        {
            try
            {
                log(String.Format("Deleting pre-bwa 0.6.0 reference sequence files associated with {0}.", fastaFile));
                Utilities.SafeDelete(ambFile);
                Utilities.SafeDelete(annFile);
                Utilities.SafeDelete(bwtFile);
                Utilities.SafeDelete(pacFile);
                Utilities.SafeDelete(rbwtFile);
                Utilities.SafeDelete(rpacFile);
                Utilities.SafeDelete(rsaFile);
                Utilities.SafeDelete(saFile);
            }
            catch (IOException)
            {
                error(String.Format("ERROR: Unable to remove the existing bwa reference sequence files associated with {0}. Alignment with bwa will probably fail.",
                                     fastaFile));
            }
        }
    } 
}
}
