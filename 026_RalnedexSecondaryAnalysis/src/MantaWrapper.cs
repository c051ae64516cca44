/*
 * Runs structural variant calling for each sample on the sample sheet and moves the results into
 * the alignment folder. For each sample, DetectSVs points the shared SVTempFolder field at a fresh
 * run folder. RunMantaSetup then configures a workflow there and RunMantaMain runs it, so the two
 * must be called in that order with the same folder. RunMantaMain decompresses the diploid SV
 * calls into a per-sample VCF, moves the candidate SV file and its index next to the BAM, and
 * annotates the VCF. Run folders are removed at the end unless the configuration keeps temporary
 * files.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using SequencingFiles;
using static SequencingFiles.SampleSheet;
using Isis.Shared;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Wrapper for Manta - calls workflow to call structural variants
    /// </summary>
    public class MantaWrapper
    {
        /// <summary>
        /// Loaded when the wrapper is created; RetainTempFiles and the annotation service settings
        /// are read from it.
        /// </summary>
        public IsisConfiguration Config = IsisConfiguration.GetConfiguration();

        //Context
        public ErrorHandler OnError;
        public ErrorHandler OnLog;
        /// <summary>
        /// Supplies the SV annotation settings and the annotation folder used after calling.
        /// </summary>
        public AnalysisJobInfo RunJob;
        public SequencingFiles.SampleSheet Sheet;
        /// <summary>
        /// Provides the alignment and logging folders; run folders, BAM paths and final VCFs all
        /// sit under the alignment folder.
        /// </summary>
        public AnalysisInfo AnalysisInfo;

        // Manta workflow config files need a unique folder
        private string SVTempFolder;
        
        /// <summary>
        /// Runs Manta structural variant calling for each sample
        /// </summary>
        public void DetectSVs()
        {
            // Collected so cleanup happens only after every sample has run.
            List<string> uniqueSVtemporarydirectories = new List<string>();
            // one temp directory per case sample
            for (int index = 0; index < Sheet.Samples.Count; ++index)
            {
                // Folder numbers are one-based: the sample at index 0 uses SVTemp1.
                SVTempFolder = Path.Combine(AnalysisInfo.AlignmentFolder, string.Format("SVTemp{0}", index + 1));

                // A leftover folder from an earlier run is removed first, so RunMantaMain cannot
                // pick up stale workflow files or results.
                if (Directory.Exists(SVTempFolder))
                {
                    Utilities.SafeDeleteFolder(SVTempFolder);
                }

                // A missing BAM makes setup return without creating the folder; RunMantaMain then
                // reports the missing workflow script and skips the sample.
                RunMantaSetup(index);
                RunMantaMain(index);
                
                uniqueSVtemporarydirectories.Add(SVTempFolder);
            }

            // Folders are listed even for samples that failed, so their partial contents are
            // removed too.
            if (!Config.RetainTempFiles)
            {
                foreach (string dir in uniqueSVtemporarydirectories)
                {
                    Utilities.SafeDeleteFolder(dir);
                }
            }
        }
        /// <summary>
        /// Puts the file in a TempSVCandidateIndels folder beside the BAM, named after the BAM
        /// without its extension; for example /data/Align/S1.bam gives
        /// /data/Align/TempSVCandidateIndels/S1.SV.IndelCandidates.vcf.gz.
        /// </summary>
        public static string GetStarlingCandidateIndelsPath(string bamPath)
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(bamPath), "TempSVCandidateIndels");
            string bamname = System.IO.Path.GetFileNameWithoutExtension(bamPath);
            return System.IO.Path.Combine(folder, String.Format("{0}.SV.IndelCandidates.vcf.gz", bamname));
        }

        /// <summary>
        /// Prepares a value for a double-quoted argument inside the single-quoted bash -c string.
        /// Backslash, double quote, dollar and backtick get a leading backslash for the inner
        /// shell. A single quote becomes '\'' so that it closes the outer quote, adds a literal
        /// quote and reopens it. For example a$b'c becomes a\$b'\''c; null returns null.
        /// </summary>
        private static string EscapeForBash(string value)
        {
            if (value == null)
                return null;
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '\\' || c == '"' || c == '$' || c == '`')
                    escaped.Append('\\');
                if (c == '\'')
                    escaped.Append("'\\''");
                else
                    escaped.Append(c);
            }
            return escaped.ToString();
        }

        private void RunMantaMain(int sampleIndex)
        {
            // Written into SVTempFolder by the setup step; if it is absent, setup did not run for
            // this sample.
            string workflowExecutable = Path.Combine(SVTempFolder, "runWorkflow.py");

            if (!File.Exists(workflowExecutable))
            {
                OnError(string.Format("Error - missing script file at {0} - SV calling not running for sample", workflowExecutable));
                return;
            }

            List<UnitOfWork> jobs = new List<UnitOfWork>();
            // The workflow script runs through bash -c, and -m local runs the workflow on this
            // machine.
            UnitOfWork u = new UnitOfWork
            {
                ExecutablePath = "bash",
                LoggingFolder = AnalysisInfo.LoggingFolder,
                LoggingStub = String.Format("Manta.Run{0}", sampleIndex + 1)
            };

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("-c '");
            sb.AppendFormat(" \"{0}\" ", EscapeForBash(workflowExecutable));
            sb.AppendFormat(" -m local ");
            sb.AppendFormat("'");
            u.CommandLine = sb.ToString();
            jobs.Add(u);

            Utilities.DoWorkParallelThreads(Config, OnLog, OnError, jobs, 1, true, true, true);

            // Cleanup Manta files - The workflow calls vcftools which zip/index the vcf files.  
            // To keep things consistent, we need to decompress these files and copy to the alignment folder.

            string damagedOutputPath = Path.Combine(SVTempFolder, "results", "variants", "diploidSV.vcf.gz");
            // Without the diploid VCF the sample stops here: the candidate file is not moved and
            // no annotation runs.
            if (!File.Exists(damagedOutputPath))
            {
                OnError(string.Format("Error: SV calls not found at '{0}'", damagedOutputPath));
                return;
            }

            SequencingFiles.SampleSheet.Sample sample = Sheet.Samples[sampleIndex];
            // The name is the filename-friendly sample name plus its sheet index, in the form
            // name_S<index>.SV.vcf.
            string finalOutputPath = Path.Combine(AnalysisInfo.AlignmentFolder, string.Format("{0}_S{1}.SV.vcf", SequencingFiles.FileCommon.GetStrictFilenameFriendlyName(sample.Name), sample.Index));
            if (File.Exists(finalOutputPath))
                File.Delete(finalOutputPath);
            // The final VCF is plain text, copied line by line out of the bgzip output.
            UncompressFile(damagedOutputPath, finalOutputPath);

            // Move the candidate indels file next to the bam file

            string alignedname = Isis.Shared.IsisFilePaths.GetBamPathFromSampleNumber(sampleIndex + 1, AnalysisInfo.AlignmentFolder);
            // The BAM path comes from the one-based sample number, the same path the setup step
            // passed to Manta.
            string candidateIndelsPathFinal = GetStarlingCandidateIndelsPath(alignedname);
            string candidateIndelsFileFolder = Path.GetDirectoryName(candidateIndelsPathFinal);

            if (!Directory.Exists(candidateIndelsFileFolder))
                Directory.CreateDirectory(candidateIndelsFileFolder);

            string candidateIndelsPathDamaged = Path.Combine(SVTempFolder, "results", "variants", "candidateSV.vcf.gz");

            if (!File.Exists(candidateIndelsPathDamaged))
            {
                OnError(string.Format("Error: didn't find expected SV output file {0}", candidateIndelsPathDamaged));
            }

            if (File.Exists(candidateIndelsPathFinal))
                File.Delete(candidateIndelsPathFinal);

            // An existing destination is deleted first because File.Move does not overwrite an
            // existing file.
            File.Move(candidateIndelsPathDamaged, candidateIndelsPathFinal);

            // index file
            string candidateIndelsPathFinalIndex = candidateIndelsPathFinal + ".tbi";

            if (!File.Exists(candidateIndelsPathDamaged + ".tbi"))
            {
                OnError(string.Format("Error: didn't find expected SV output file {0}.tbi", candidateIndelsPathDamaged));
            }

            if (File.Exists(candidateIndelsPathFinalIndex))
                File.Delete(candidateIndelsPathFinalIndex);

            // The tabix index is moved too, so the .tbi stays paired with the moved file under the
            // matching name.
            File.Move(candidateIndelsPathDamaged + ".tbi", candidateIndelsPathFinalIndex);

            // annotation
            SupportedVariantAnnotators annotationClient = RunJob.Workflow.WorkflowSettings.VarCallerSettings.SVAnnotation;
            string annotationSource = RunJob.Workflow.WorkflowSettings.VarCallerSettings.AnnotationSource;
            string genomeFolder = Path.GetDirectoryName(sample.WholeGenomeFastaPath);
            string annotationFolder = RunJob.Workflow.WorkflowSettings.AnnotationFolder;

            // Annotates the final SV VCF; the returned path names the annotation file that was
            // used, and it is deleted afterwards unless temporary files are kept.
            string svAnnotationFileUsed = AnalysisWorker.AnnotateSVVCFFile(finalOutputPath, annotationClient, AnalysisInfo.LoggingFolder, RunJob.Workflow.WorkflowSettings.VarCallerSettings.AnnotationConfig,
                annotationSource, Config.EldeNoServiceUri, Config.EldeNoServiceBaseSpaceToken, Config.EldeNoServiceChunkTimeOut, Config.EldeNoServiceTotalTimeOut,
                genomeFolder, annotationFolder, OnError, OnLog);
            if (!Config.RetainTempFiles)
            {
                Utilities.SafeDelete(svAnnotationFileUsed);
            }
        }

        /// <summary>
        /// Reads from BgzipReader until ReadLine returns null and writes each line back, so the
        /// target holds the uncompressed text.
        /// </summary>
        private void UncompressFile(string sourcePath, string targetPath)
        {
            using (StreamWriter writer = new StreamWriter(targetPath))
            using (BgzipReader reader = new BgzipReader(sourcePath))
            {
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                        break;
                    writer.WriteLine(line);
                }
            }
        }

        private void RunMantaSetup(int sampleIndex)
        {
            List<UnitOfWork> jobs = new List<UnitOfWork>();

            // Manta is expected in a Manta folder beside the assembly, with configManta.py under
            // its bin folder.
            string executableFolder = Utilities.GetAssemblyFolder(typeof(BwaAlnWrapperLowMemory));
            string root = Path.Combine(executableFolder, "Manta");
            // Sample numbers are one-based, so index 0 reads the first sample's BAM; if it does
            // not exist, setup returns without any message.
            string inputPath = IsisFilePaths.GetBamPathFromSampleNumber(sampleIndex + 1, AnalysisInfo.AlignmentFolder);
            if (!File.Exists(inputPath))
                return;

            string refpath = Sheet.Samples[sampleIndex].WholeGenomeFastaPath;


            StringBuilder sb = new StringBuilder();
            UnitOfWork u = new UnitOfWork
            {
                ExecutablePath = "bash",
                LoggingFolder = AnalysisInfo.LoggingFolder,
                LoggingStub = String.Format("Manta.Setup{0}", sampleIndex + 1)
            };

            string workflowExecutable = Path.Combine(root, "bin", "configManta.py");

            sb.AppendFormat("-c '");
            sb.AppendFormat(" \"{0}\" ", EscapeForBash(workflowExecutable)); // note the python in mono requires the script as the first arg 
            sb.AppendFormat(" --normalBam=\"{0}\" ", EscapeForBash(inputPath));
            sb.AppendFormat(" --referenceFasta=\"{0}\" ", EscapeForBash(refpath));
            // --runDir is the per-sample SVTempFolder, where RunMantaMain later looks for
            // runWorkflow.py and the results.
            sb.AppendFormat(" --runDir=\"{0}\" ", EscapeForBash(SVTempFolder));

            sb.AppendFormat("'");
            u.CommandLine = sb.ToString();
            jobs.Add(u);
            Utilities.DoWorkParallelThreads(Config, OnLog, OnError, jobs, 1, true, true, true);
        }
    }
}
