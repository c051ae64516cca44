/*
 * Runs the external SVAnnotate.exe on VCF files to write gene-annotated copies. AnnotateVCFFile
 * wraps one path pair into lists for AnnotateVCFFiles. That method finds the executable and a gene
 * table, builds one UnitOfWork per pair with GetAnnotateJob, and hands them all to the parallel
 * runner. If any step throws, every output is replaced by its input file, so callers always get a
 * VCF at each output path, annotated or not.
 */
using SequencingFiles;
using System;
using System.Collections.Generic;
using System.IO;

namespace Ralnedex.SecondaryAnalysis
{
    public class SVAnnotateWrapper
    {
        #region Members
        #endregion

        #region Methods

        public static void AnnotateVCFFile(string inputPath, string outputPath, string logFolder, string annotationSource, string referenceFolder, string annotationFolder, ErrorHandler error, ErrorHandler log)
        {
            List<string> inputs = new List<string>() { inputPath };
            List<string> outputs = new List<string>() { outputPath };
            AnnotateVCFFiles(inputs, outputs, logFolder, annotationSource, referenceFolder, annotationFolder, error, log);
        }

        public static void AnnotateVCFFiles(List<string> inputPaths, List<string> outputPaths, string logFolder, string annotationSource, string referenceFolder, string annotationFolder, ErrorHandler error, ErrorHandler log)
        {
            log(">>>SVAnnotateWrapper start...");
            try
            {
                // The executable is looked up in the folder of the assembly that holds
                // BwaAlnWrapperLowMemory.
                string assemblyFolder = Utilities.GetAssemblyFolder(typeof(BwaAlnWrapperLowMemory));
                string SVAnnotateExecutable = Path.Combine(assemblyFolder, "SVAnnotate.exe");
                if (!File.Exists(SVAnnotateExecutable)) throw new Exception(string.Format("Unable to annotate - SVAnnotate.exe not found at {0}", SVAnnotateExecutable));
                // A null or empty source becomes "refseq", which GetGenesPath maps to the RefSeq
                // gene table.
                if (string.IsNullOrEmpty(annotationSource)) annotationSource = "refseq";
                string genesPath = GetGenesPath(annotationSource, referenceFolder, annotationFolder);
                if (string.IsNullOrEmpty(genesPath)) throw new ApplicationException("No genes file found - no SV annotation will be performed");


                List<UnitOfWork> jobs = new List<UnitOfWork>();
                // Inputs and outputs are paired by index, so outputPaths needs at least as many
                // entries as inputPaths. A shorter list throws here, and the catch block then
                // falls back.
                for (int i = 0; i < inputPaths.Count; i++)
                {
                    UnitOfWork job = GetAnnotateJob(SVAnnotateExecutable, genesPath, inputPaths[i], outputPaths[i], logFolder, annotationSource, error, log);
                    jobs.Add(job);
                }

                Utilities.DoWorkParallelThreads(IsisConfiguration.GetConfiguration(), log, error, jobs, 1, true, true, true);


            }
            catch (Exception ex)
            {
                error(string.Format("Errors encountered in SV annotation - falling back to un-annotated vcf files.  Error details: {0}", ex.ToString()));

                //fall back to the unannotated vcf files!
                for (int i = 0; i < inputPaths.Count; i++)
                {
                    // Fallback covers every pair, including any that were annotated before the
                    // failure. Delete and move errors are swallowed so one bad pair does not stop
                    // the rest. File.Move leaves no file at the input path.
                    if (File.Exists(outputPaths[i])) { try { File.Delete(outputPaths[i]); } catch { } }
                    try
                    {
                        File.Move(inputPaths[i], outputPaths[i]);
                    }
                    catch
                    {
                    }
                }
            }
            log(">>>SVAnnotateWrapper complete.");
        }

        private static UnitOfWork GetAnnotateJob(string SVAnnotateExecutable, string genesPath, string inputPath, string outputPath, string logFolder, string annotationSource, ErrorHandler error, ErrorHandler log)
        {
            // build the annotation job
            UnitOfWork job = new UnitOfWork() { LoggingFolder = logFolder, LoggingStub = Path.GetFileNameWithoutExtension(inputPath) };
            // Under Mono the exe path is the first argument to the mono binary, e.g.
            // "/app/SVAnnotate.exe"  --input="a.vcf" ...; otherwise the exe is launched directly.
            if (Utilities.IsThisMono())
            {
                job.CommandLine = string.Format("\"{0}\" ", SVAnnotateExecutable);
                job.ExecutablePath = Utilities.GetMonoPath();
            }
            else
            {
                job.CommandLine = "";
                job.ExecutablePath = SVAnnotateExecutable;

            }

            job.CommandLine += string.Format(" --input=\"{0}\"", inputPath);
            job.CommandLine += string.Format(" --output=\"{0}\"", outputPath);
            job.CommandLine += string.Format(" --genes=\"{0}\"", genesPath);
            // Quotes are removed from the source so it cannot break out of the quoted argument.
            job.CommandLine += string.Format(" --source=\"{0}\"", annotationSource.Replace("\"", ""));
            return job;
        }

        static private string GetGenesPath(string annotationSource, string referenceFolder, string annotationFolder)
        {
            string genesPath = null;
            string genesFile = "ensembl_66_genes.txt.gz";
            // Only a null or "refseq" source (any case) picks the RefSeq file; any other value
            // picks the Ensembl file.
            if ((annotationSource == null) || (annotationSource.ToLowerInvariant() == "refseq")) genesFile = "refseq_hg19_genes.txt.gz";
            if (!string.IsNullOrEmpty(annotationFolder))
            {
                genesPath = Path.Combine(annotationFolder, "Genes", genesFile);
                if (!File.Exists(genesPath)) genesPath = Path.Combine(annotationFolder, genesFile);
            }
            // The parameter is reused for the folder derived from the reference. The search order
            // is annotationFolder/Genes, annotationFolder, the reference annotation folder/Genes,
            // then that folder itself.
            annotationFolder = SequenceUtilities.GetAnnotationFolder(referenceFolder);
            if ((!File.Exists(genesPath)) && (!string.IsNullOrEmpty(annotationFolder))) genesPath = Path.Combine(annotationFolder, "Genes", genesFile);
            if ((!File.Exists(genesPath)) && (!string.IsNullOrEmpty(annotationFolder))) genesPath = Path.Combine(annotationFolder, genesFile);
            // File.Exists(null) is false, so null is returned when no candidate was found.
            if (!File.Exists(genesPath))
                return null;
            return genesPath;

        }

        #endregion
    }
}
