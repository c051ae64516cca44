/*
 * Holds the folder layout and genome list for one analysis. The constructor chooses or accepts an
 * alignment output folder, makes it absolute and derives the logging folder from it. The helper
 * methods map a sample to its genome entry and to the BAM path built from the alignment folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Isis.Shared;
using SequencingFiles;
using static SequencingFiles.SampleSheet;
using Path = System.IO.Path;

namespace Ralnedex.SecondaryAnalysis
{
    public class AnalysisInfo
    {
        public List<int> AlignReadNumbers;
        public string BaseCallsFolder;
        public string AlignmentFolder;
        public string LoggingFolder;
        public string ExecutableFolder;
        public string[] GenomeFolders;
        public List<GenomeMetadata> GenomeInfo;
        public List<int> ReportAlignReadNumbers;
        public bool ReuseAlignmentFolder;

        public static readonly string VariantFolder = "Variants";
        public static readonly string UndeterminedSample = "Undetermined";

        public AnalysisInfo(string baseCallsFolder, string hardCodedAlignmentFolder)
        {
            BaseCallsFolder = baseCallsFolder;
            AlignmentFolder = hardCodedAlignmentFolder;
            if (AlignmentFolder == null)
            {
                // With no folder given, the first of Alignment, Alignment2, Alignment3… under the
                // base-calls folder that does not exist yet is chosen; if Alignment and Alignment2
                // exist, Alignment3 is used.
                AlignmentFolder = Path.Combine(BaseCallsFolder, "Alignment");
                int i = 1;
                if (!ReuseAlignmentFolder)
                {
                    while (Directory.Exists(AlignmentFolder))
                    {
                        i++;
                        AlignmentFolder = Path.Combine(BaseCallsFolder, string.Format("Alignment{0}", i));
                    }
                }
            }
            else
            {
                // A folder supplied by the caller is used as it is, even if it already exists.
                ReuseAlignmentFolder = true;
            }
            // Made absolute before the logging folder is derived, so that derivation always starts
            // from a full path.
            AlignmentFolder = Path.GetFullPath(AlignmentFolder);
            LoggingFolder = IsisFilePaths.GetLoggingFolder(AlignmentFolder);
        }

        /// <summary>
        /// Get the run folder by navigating up the directory hierarchy from BaseCalls
        /// </summary>
        public string GetRunFolder()
        {
            // Goes three levels up from the base-calls folder; for example,
            // /run/Data/Intensities/BaseCalls yields /run.
            string runFolder = Path.GetDirectoryName(BaseCallsFolder); //Unaligned
            runFolder = Path.GetDirectoryName(runFolder); // F or A
            runFolder = Path.GetDirectoryName(runFolder); // FlowCell
            return runFolder;
        }

        public GenomeMetadata GetGenome(int genomeNumber)
        {
            // Genome numbers are 1-based: number 1 reads GenomeInfo[0], and 0 or a number beyond
            // the list throws ArgumentOutOfRangeException.
            return GenomeInfo[genomeNumber - 1];
        }

        public GenomeMetadata GetGenome(Sample sample)
        {
            return GetGenome(sample.GenomeNumber);
        }

        public string GetBamPath(Sample sample)
        {
            return AnalysisWorker.GetBamPath(AlignmentFolder, sample.Index, sample.Name);
        }
    }
}
