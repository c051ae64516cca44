using System;
using System.IO;
using System.Xml.Serialization;
using SequencingFiles;

namespace Isis.Shared
{
    /// <summary>
    /// One analysis request: the run folder, where the output goes, the workflow settings, and the
    /// outcome. The worker writes it out as CompletedJobInfo.xml when the job ends.
    /// </summary>
    public class AnalysisJobInfo
    {
        public string RunFolder;

        /// <summary>
        /// The alignment (output) folder. Until the analysis starts it holds the folder asked for
        /// on the command line, if any: a path, a folder name under BaseCalls, or "resume".
        /// </summary>
        public string AlignmentFolder;

        /// <summary>
        /// Files to copy off the instrument are queued here as request files.
        /// </summary>
        public string CopyQueueFolder;

        /// <summary>
        /// Where output files are copied to when the configuration asks for it; unset otherwise.
        /// </summary>
        public string RTAOutputFolder;

        public string AnalysisSoftwareVersion;
        public SecondaryAnalysisWorkflow Workflow;
        public RunInfo RTARunInfo;

        [XmlIgnore]
        public SampleSheet Sheet;

        public DateTime StartTime;
        public DateTime CompletionTime;
        public string Error;
        public string Warning;

        public AnalysisJobInfo()
        {
        }

        public AnalysisJobInfo(string runFolder, string analysisSoftwareVersion, string alignmentFolder)
        {
            RunFolder = runFolder;
            AnalysisSoftwareVersion = analysisSoftwareVersion;
            AlignmentFolder = alignmentFolder;
            CopyQueueFolder = Path.Combine(runFolder, "CopyQueue");
        }
    }
}
