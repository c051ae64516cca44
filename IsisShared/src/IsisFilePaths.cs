using System.IO;
using System.Linq;

namespace Isis.Shared
{
    /// <summary>
    /// Where the files of a run and of its analysis live.
    /// </summary>
    public static class IsisFilePaths
    {
        /// <summary>
        /// BaseCalls folder of a run folder, relative to it.
        /// </summary>
        public static string FastqSubFolderPath()
        {
            return Path.Combine("Data", "Intensities", "BaseCalls");
        }

        /// <summary>
        /// A standard folder of the job's run folder: "Data", "Intensities" or "BaseCalls"; any
        /// other name is taken as a folder directly under the run folder.
        /// </summary>
        public static string GetDefaultFolderPath(AnalysisJobInfo jobInfo, string folderName)
        {
            switch (folderName)
            {
                case "Data":
                    return Path.Combine(jobInfo.RunFolder, "Data");
                case "Intensities":
                    return Path.Combine(jobInfo.RunFolder, "Data", "Intensities");
                case "BaseCalls":
                    return Path.Combine(jobInfo.RunFolder, FastqSubFolderPath());
                default:
                    return Path.Combine(jobInfo.RunFolder, folderName);
            }
        }

        public static string GetDefaultFilePath(AnalysisJobInfo jobInfo, string fileName)
        {
            return Path.Combine(jobInfo.RunFolder, fileName);
        }

        public static string GetLoggingFolder(string alignmentFolder)
        {
            return Path.Combine(alignmentFolder, "Logging");
        }

        /// <summary>
        /// Data access files (.daf) of an analysis.
        /// </summary>
        public static string DafFolder(string alignmentFolder)
        {
            return Path.Combine(alignmentFolder, "DataAccessFiles");
        }

        public static string VariantConcordance(string alignmentFolder)
        {
            return Path.Combine(alignmentFolder, "VariantConcordance.txt");
        }

        /// <summary>
        /// Sample index of each cluster of one tile, written by demultiplexing under the lane's
        /// BaseCalls folder; the run folder number tells apart runs analysed together.
        /// Example: lane 1, tile 1101, run folder 1 gives ...\BaseCalls\L001\s_1_1101_1.demux.
        /// </summary>
        public static string DemuxFilePath(string runFolder, int laneNumber, int tileNumber, int runFolderNumber)
        {
            return Path.Combine(runFolder, FastqSubFolderPath(), string.Format("L{0:D3}", laneNumber),
                string.Format("s_{0}_{1}_{2}.demux", laneNumber, tileNumber, runFolderNumber));
        }

        /// <summary>
        /// The BAM of a sample is named "name_Sn.bam"; with only its number, the one such file in
        /// the folder is taken. Returns a path that does not exist when there is none.
        /// </summary>
        public static string GetBamPathFromSampleNumber(int sampleNumber, string alignmentFolder)
        {
            string suffix = string.Format("_S{0}.bam", sampleNumber);
            if (Directory.Exists(alignmentFolder))
            {
                string found = Directory.GetFiles(alignmentFolder, "*" + suffix)
                    .Where(f => Path.GetFileName(f).EndsWith(suffix))
                    .OrderBy(f => f)
                    .FirstOrDefault();
                if (found != null) return found;
            }
            return Path.Combine(alignmentFolder, string.Format("S{0}.bam", sampleNumber));
        }
    }
}
