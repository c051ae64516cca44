/*
 * Makes sure that a reference folder's single FASTA has a complete bowtie index, and builds one
 * with bowtie-build only when an index file is missing. GenerateBowtieIndexesOnDemand finds the
 * FASTA and checks it through ReferenceHasBowtieIndex. It then queues the build job, with logs
 * under the job's alignment folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Isis.Shared;

namespace Ralnedex.SecondaryAnalysis.Alignment
{
    public class BowtieWrapper : ToolWrapper
    {

        /// <summary>
        /// Its AlignmentFolder decides where the index build logs are written.
        /// </summary>
        public AnalysisJobInfo RunJob;

        public BowtieWrapper(ErrorHandler onError, ErrorHandler onLog, AnalysisJobInfo runJob)
            : base(onError, onLog, runJob.Workflow.WorkflowSettings.CustomExecutablePaths, null)
        {
            RunJob = runJob;
        }

        /// <summary>
        /// Index files sit beside the FASTA under its name without the extension. For
        /// /ref/genome.fa it checks six files, from /ref/genome.1.ebwt to /ref/genome.rev.1.ebwt,
        /// and returns false at the first one that is absent.
        /// </summary>
        public static bool ReferenceHasBowtieIndex(string referencePath)
        {
            string bowtieConst = ".ebwt";
            string fastaPathNoExt = Path.Combine(Path.GetDirectoryName(referencePath), Path.GetFileNameWithoutExtension(referencePath));

            string[] bowtieExtentions = { ".1", ".2", ".3", ".4", ".rev.2", ".rev.1" };
            foreach (string ext in bowtieExtentions)
            {
                string expectedIndexPath = fastaPathNoExt + ext + bowtieConst;
                if (!File.Exists(expectedIndexPath))
                {
                    return false;
                }
            }
            return true;
        }

        public string GenerateBowtieIndexesOnDemand(string referenceGenome)
        {
            string fastAPath = null;
            List<string> referenceToIndex = new List<string>();
            // Only the folder's top level is scanned, and the extension test ignores case, so a
            // second .fa or .fasta file throws.
            foreach (string file in Directory.GetFiles(referenceGenome))
            {
                switch (Path.GetExtension(file).ToLowerInvariant())
                {
                    case ".fa":
                    case ".fasta":
                        if (fastAPath != null)
                        {
                            throw new Exception(String.Format("Error: Multiple FASTA files found at {0}", referenceGenome));
                        }
                        fastAPath = file;
                        break;
                }
            }

            if (fastAPath == null)
            {
                throw new Exception(String.Format("Error: No reference FASTA file found at {0}", referenceGenome));
            }

            if (!ReferenceHasBowtieIndex(fastAPath))
            {
                referenceToIndex.Add(fastAPath);
            }

            // A reference that is already indexed returns here without running bowtie-build.
            if (referenceToIndex.Count == 0)
            {
                return fastAPath;
            }

            string loggingFolder = IsisFilePaths.GetLoggingFolder(RunJob.AlignmentFolder);

            List<UnitOfWork> indexJobs = new List<UnitOfWork>();
            string bowtieBuildPath = Utilities.GetExecutablePath("bowtie-build", CustomExecutablePaths);
            foreach (string fastaPath in referenceToIndex)
            {
                // bowtie-build gets the same extension-less base that ReferenceHasBowtieIndex
                // checks, so the files it writes are the ones that check looks for.
                UnitOfWork bwaIndexJob = new UnitOfWork
                {
                    ExecutablePath = bowtieBuildPath,
                    LoggingFolder = loggingFolder,
                    LoggingStub = Path.GetFileName(fastaPath),
                    CommandLine = String.Format("\"{0}\" \"{1}\"", fastaPath, Path.Combine(Path.GetDirectoryName(fastaPath), Path.GetFileNameWithoutExtension(fastaPath))),
                };
                indexJobs.Add(bwaIndexJob);
            }

            Utilities.DoWorkParallelThreads(Config, Log, Error, indexJobs, 1);

            return fastAPath;
        }
    }
}
