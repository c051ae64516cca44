/*
 * Command-line entry point that calls variants in every BAM file of a folder. Main starts from
 * SomaticVariantCallerOptions.xml beside the assembly when it exists, lets command-line pairs
 * override it, checks the folders, then runs one shared SomaticVariantCaller over the BAMs in
 * parallel. Each BAM's sample number, from its file name, picks its genome through the sample
 * sheet when several genome folders are given, and its intervals file when interval calling is on.
 * Any exception ends the run with its message and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SequencingFiles;

namespace CallSomaticVariants
{
    /// <summary>
    /// CallSomaticVariants.exe -B bamFolder -g genomeFolder[,genomeFolder...] [option value]...:
    /// calls each X_S&lt;n&gt;.bam of the folder into X_S&lt;n&gt;.genome.vcf (-gVCF true) or
    /// X_S&lt;n&gt;.vcf beside it. Prints its version first; exits 1 on an error.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("Version: " + GenomeVcfWriter.Version);
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: CallSomaticVariants.exe -B bamFolder -g genomeFolder[,...] [-f minFrequency] [-fo bool] [-b minBaseQ]" +
                                  " [-q maxQ] [-c minDepth] [-s strandBias] [-a minQ] [-F filterQ] [-gVCF bool] [-i bool] [-PhaseSNPs bool]" +
                                  " [-MaxPhaseSNPLength n] [-p bool] [-QModel poisson|sigmoid] [-r runFolder] [-t threads]");
                return 1;
            }
            try
            {
                string defaultsPath = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "SomaticVariantCallerOptions.xml");
                ApplicationOptions options = File.Exists(defaultsPath) ? ApplicationOptions.LoadFromFile(defaultsPath) : new ApplicationOptions();
                // Parsed after loading, so each option given on the command line replaces the
                // file's value and the others keep it.
                ParseArguments(args, options);
                if (string.IsNullOrEmpty(options.BAMFolder) || !Directory.Exists(options.BAMFolder))
                    throw new ArgumentException(string.Format("BAM folder {0} not found", options.BAMFolder));
                if (options.GenomePaths == null || options.GenomePaths.Length == 0)
                    throw new ArgumentException("No genome folder given (-g)");
                // The ordinal sort fixes the order BAMs are handed out, though finishing order and
                // console lines still depend on the threads.
                string[] bamPaths = Directory.GetFiles(options.BAMFolder, "*.bam").OrderBy(p => p, StringComparer.Ordinal).ToArray();
                if (bamPaths.Length == 0)
                    throw new ArgumentException(string.Format("No BAM files in {0}", options.BAMFolder));

                // genomeIndex later indexes both this list and GenomePaths with the same value.
                List<GenomeMetadata> genomes = SequenceUtilities.GetGenomeMetadata(options.GenomePaths, null, true, true, false);
                // A sample sheet is read only when there is a choice of genome; with one genome
                // every sample uses index 0.
                SampleSheet sheet = genomes.Count > 1 ? SampleSheet.LoadSampleSheetWithRename(Path.Combine(options.RunFolder, "SampleSheet.csv"), false) : null;
                var caller = new SomaticVariantCaller(options);
                // A thread count of 0 or below becomes 1. All threads share the caller, whose only
                // field is the options.
                Parallel.ForEach(bamPaths, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.MaxNumThreads) }, bamPath =>
                {
                    // The trailing _S number names the sample: Tumor_S3 gives 3, and a name
                    // without it gives 0.
                    Match sample = Regex.Match(Path.GetFileNameWithoutExtension(bamPath), @"_S(\d+)$");
                    int sampleNumber = sample.Success ? int.Parse(sample.Groups[1].Value) : 0;
                    // Sample n is row n-1 of the sheet, and its 1-based genome number becomes a
                    // 0-based index: a GenomeNumber of 2 selects the second genome folder.
                    int genomeIndex = sheet == null ? 0 : sheet.Samples[sampleNumber - 1].GenomeNumber - 1;
                    string intervalsPath = Path.Combine(options.BAMFolder, string.Format("Intervals_{0}.picard", sampleNumber));
                    Dictionary<string, List<int[]>> regions = null;
                    // With interval calling on but no file for the sample, regions stays null and
                    // the whole reference is called.
                    if (options.OnlyCallInIntervals && File.Exists(intervalsPath))
                        regions = LoadIntervals(intervalsPath);
                    else if (options.OnlyCallInIntervals)
                        Console.WriteLine("No intervals file {0}: calling {1} over the whole reference", intervalsPath, bamPath);
                    // The .bam extension is replaced: X_S1.bam becomes X_S1.genome.vcf in gVCF
                    // mode, X_S1.vcf otherwise.
                    string outputPath = Path.ChangeExtension(bamPath, options.OutputgVCFFiles ? ".genome.vcf" : ".vcf");
                    int count = caller.CallVariants(bamPath, genomes[genomeIndex], options.GenomePaths[genomeIndex], regions, outputPath);
                    Console.WriteLine("{0}: {1} variants called, written to {2}", bamPath, count, outputPath);
                });
                return 0;
            }
            catch (Exception e)
            {
                // Parallel.ForEach wraps errors from its threads in an AggregateException; the
                // first inner exception's message is the one printed.
                if (e is AggregateException)
                    e = e.InnerException;
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Arguments come in option, value pairs; a trailing option with no value or an unknown
        /// option throws, as does a value its Parse call rejects, and Main reports each as an
        /// error.
        /// </summary>
        private static void ParseArguments(string[] args, ApplicationOptions options)
        {
            for (int i = 0; i < args.Length; i += 2)
            {
                if (i + 1 >= args.Length)
                    throw new ArgumentException(string.Format("No value for {0}", args[i]));
                string value = args[i + 1];
                switch (args[i])
                {
                    case "-B": options.BAMFolder = value; break;
                    case "-g": options.GenomePaths = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); break;
                    case "-f": options.MinimumFrequency = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "-fo": options.FilterOutVariantsPresentOnlyOneStrand = bool.Parse(value); break;
                    case "-b": options.MinimumBaseCallQuality = int.Parse(value); break;
                    case "-q": options.MaximumVariantQScore = int.Parse(value); break;
                    case "-c": options.MinimumCoverage = int.Parse(value); break;
                    case "-s": options.StrandBiasAcceptanceCriteria = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "-a": options.MinimumVariantQScore = int.Parse(value); break;
                    case "-F": options.FilteredVariantQScore = int.Parse(value); break;
                    case "-gVCF": options.OutputgVCFFiles = bool.Parse(value); break;
                    case "-i": options.OnlyCallInIntervals = bool.Parse(value); break;
                    case "-PhaseSNPs": options.PhaseSNPs = bool.Parse(value); break;
                    case "-MaxPhaseSNPLength": options.MaxPhaseSNPLength = int.Parse(value); break;
                    case "-p": options.OnlyUseProperPairs = bool.Parse(value); break;
                    // Case-insensitive, so poisson and Sigmoid are both accepted.
                    case "-QModel": options.QualityModel = (ApplicationOptions.QualityModelEnum)Enum.Parse(typeof(ApplicationOptions.QualityModelEnum), value, true); break;
                    case "-r": options.RunFolder = value; break;
                    case "-t": options.MaxNumThreads = int.Parse(value); break;
                    default: throw new ArgumentException(string.Format("Unknown option {0}", args[i]));
                }
            }
        }

        /// <summary>
        /// Reads "chromosome, start, end" lines (1-based, inclusive; tab-separated) into 0-based,
        /// end-exclusive regions, sorted and with overlaps merged.
        /// </summary>
        private static Dictionary<string, List<int[]>> LoadIntervals(string path)
        {
            var regions = new Dictionary<string, List<int[]>>();
            // Tab-separated lines with at least three fields are read; header lines starting with
            // @ and shorter lines are skipped, and columns past the third are ignored.
            foreach (string[] bits in File.ReadLines(path).Select(l => l.Split('\t')).Where(b => b.Length >= 3 && !b[0].StartsWith("@")))
            {
                if (!regions.ContainsKey(bits[0]))
                    regions[bits[0]] = new List<int[]>();
                // The start moves to 0-based and the inclusive 1-based end serves unchanged as the
                // exclusive end: chr1 101 200 gives [100, 200].
                regions[bits[0]].Add(new[] { int.Parse(bits[1]) - 1, int.Parse(bits[2]) });
            }
            // Keys are copied because each chromosome's list is replaced inside the loop.
            foreach (string chromosome in regions.Keys.ToList())
            {
                var merged = new List<int[]>();
                foreach (int[] region in regions[chromosome].OrderBy(r => r[0]))
                {
                    // Sorted by start, a region that begins at or before the last merged end is
                    // folded into it, so touching regions join: [100, 200] then [200, 300] gives
                    // [100, 300], while [150, 180] leaves [100, 200] as it is.
                    if (merged.Count > 0 && region[0] <= merged[merged.Count - 1][1])
                        merged[merged.Count - 1][1] = Math.Max(merged[merged.Count - 1][1], region[1]);
                    else
                        merged.Add(region);
                }
                regions[chromosome] = merged;
            }
            return regions;
        }
    }
}
