/*
 * Command-line entry point for VCF annotation. Main first calls ParseCommandLine and returns
 * Failure (-1) if that yields null. Otherwise it passes the parameters to VcfAnnotator.Run and
 * returns Run's own exit code. ParseCommandLine reads the options, checks them, derives a default
 * output path and creates the output directory. ShowHelp prints usage to standard error after a
 * parse error or a missing input path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NDesk.Options;
using SequencingFiles;
using EldeNo.Model;
using Ralnedex.Annotator;
using Ralnedex.Annotator.Model;

namespace Annotate
{
    /// <summary>
    /// Options for one run. TranscriptSource and AnnotationDatabaseVersion keep their defaults when
    /// --source or --version are not given. SkipMito has no option of its own and is set only by
    /// the hg19 check in ParseCommandLine.
    /// </summary>
    public class AnnotationParameters
    {
        public string InputVcfPath;
        public string OutputPath;
        public string OutputVCFPath;
        public string AnnotationDatabase;
        public string TranscriptSource = "refseq";
        public string AnnotationDatabaseVersion = "72.5";
        public bool VerboseLogging;
        public bool HGMD;
        public bool Structural; // Include structural variants
        public bool SkipMito;
        public string RefMinorAlleleBedPath;
    }

    class Program
    {
        static int Main(string[] arguments)
        {
            Console.WriteLine("Annotate.exe starting at {0}", DateTime.Now);
            var parameters = ParseCommandLine(arguments);
            if (parameters == null) return ExitCodes.Failure;

            var annot = new VcfAnnotator(parameters);
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var exitCode = annot.Run();
            // The timer covers only Run, not argument parsing; for example 12345 ms prints as
            // "Completed in 12.3s".
            Console.WriteLine("Completed in {0:F1}s", stopwatch.ElapsedMilliseconds / 1000.0f);
            Console.WriteLine("Annotate.exe finishing at {0}", DateTime.Now);
            return exitCode;
        }

        /// <summary>
        /// Returns null on every error path, which Main turns into ExitCodes.Failure; any non-null
        /// result has InputVcfPath and OutputPath set to different strings.
        /// </summary>
        public static AnnotationParameters ParseCommandLine(string[] arguments)
        {
            var parameters = new AnnotationParameters();

            // Options ending in "=" take a value. "verbose" and "structural" are switches whose
            // value is non-null when the switch is given, which sets the flag to true.
            var ops = new OptionSet()
            {
                { "input=", "{PATH} to input vcf/gvcf file", v => parameters.InputVcfPath = v },
                { "output=", "{PATH} to output vcf/gvcf file", v => parameters.OutputPath = v },
                { "outputVCF=", "{PATH} to output variants-only vcf file", v => parameters.OutputVCFPath = v },
                { "database=", string.Format("Annotation database path"), v => parameters.AnnotationDatabase = v },
                { "refMinorAllele=", string.Format("Path to .bed file listing positions where reference is minor allele"), v => parameters.RefMinorAlleleBedPath = v },
                { "source=", string.Format("Annotation transcript source"), v => parameters.TranscriptSource = v },
                { "version=", string.Format("Annotation database version"), v => parameters.AnnotationDatabaseVersion = v },
                { "verbose", string.Format("Print verbose developer logging"), v => parameters.VerboseLogging = (v != null) },
                { "structural", string.Format("Annotate a vcf of structural calls (gene ids only)"), v => parameters.Structural = (v != null) },
            };

            try
            {
                ops.Parse(arguments);
            }
            catch (OptionException e)
            {
                Console.Error.WriteLine("ERROR: The command line parameters could not be parsed: {0}", e.Message);
                ShowHelp(ops);
                return null;
            }

            // check for required parameters
            if (parameters.InputVcfPath == null)
            {
                Console.Error.WriteLine("ERROR: Please specify an input file name");
                ShowHelp(ops);
                return null;
            }

            // if no output file is specified, make infile.annotated in same dir as infile
            if (parameters.OutputPath == null)
            {
                // Builds the default output path from the input path, e.g. /data/s1.vcf becomes
                // /data/s1.annotated.vcf. Only the last extension is removed, so s1.genome.vcf
                // becomes s1.genome.annotated.vcf.
                var dir = Path.GetDirectoryName(parameters.InputVcfPath);
                var basename = Path.GetFileNameWithoutExtension(parameters.InputVcfPath);
                parameters.OutputPath = Path.Combine(dir, string.Format("{0}.annotated.vcf", basename));
            }

            // The paths are compared as plain strings, exactly as given or derived.
            if (parameters.InputVcfPath == parameters.OutputPath)
            {
                Console.Error.WriteLine("ERROR: Output file name must be different from input file name");
                return null;
            }

            // attempt to make output directory if it doesn't exist
            var dirName = Path.GetDirectoryName(parameters.OutputPath);
            // GetDirectoryName returns "" for a bare file name, meaning the current directory, so
            // nothing needs to be created in that case.
            if (dirName != "" && !Directory.Exists(dirName))
            {
                try
                {
                    Directory.CreateDirectory(dirName);
                }
                catch
                {
                    Console.Error.WriteLine("ERROR: Could not create output directory '{0}'", dirName);
                    return null;
                }
            }

            // if includes hg19, set skip to true
            if (parameters.AnnotationDatabase != null && parameters.AnnotationDatabase.Contains("hg19"))
            {
                parameters.SkipMito = true;
            }

            return parameters;
        }

        private static void ShowHelp(OptionSet ops)
        {
            // Element 0 of GetCommandLineArgs is the program name, so the usage line shows how the
            // program was invoked.
            Console.Error.WriteLine("Usage: {0} --input=in.vcf --output=out.vcf ", Environment.GetCommandLineArgs()[0]);
            Console.Error.WriteLine("Annotate variants from a .vcf file using Ralnedex Annotation Service (IAS).\n");
            Console.Error.WriteLine("Options:");
            ops.WriteOptionDescriptions(Console.Error);       
        }

    }
}
