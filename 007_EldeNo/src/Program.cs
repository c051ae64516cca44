/*
 * Parses the command line of the annotation tool into an AnnotationParameters object and
 * dispatches the run. Main logs the full invocation. It then either routes one of the special
 * --source values (binary, binary2, binary3, mergebinary) to a BinaryComparer helper, or hands the
 * parameters to a one-pass or two-pass chunked annotator whose Annotate result becomes the exit
 * code. ParseCommandLine loads any --config file first, so option defaults and help text come from
 * it. It then applies the command-line options over those settings and validates them, returning
 * null on any error or help request, which Main turns into a failure exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NDesk.Options;

namespace EldeNo
{
    internal class Program
    {
        /// <summary>
        /// Returns the annotator's exit code, ExitCodes.Failure when parsing fails or help is
        /// shown, and ExitCodes.Success after any special binary mode, whatever the helper did.
        /// </summary>
        private static int Main(string[] arguments)
        {
	        // GetCommandLineArgs includes the program path as its first element, so the log
	        // records the whole invocation rather than just the arguments.
	        AnnotatorBase.Log(string.Join(" ", Environment.GetCommandLineArgs()));
            AnnotationParameters parameters = ParseCommandLine(arguments);
            if (parameters == null)
            {
                return ExitCodes.Failure;
            }
			// These exact comparisons work because ParseCommandLine lowercases the source value,
			// so --source=Binary also reaches this branch. They run before the annotator choice,
			// so --onepass and --twopass have no effect in these modes.
			if (parameters.AnnotationDatabase == "binary")
			{
				// Special case for comparing binary files
	            CompareBinaries(parameters);
                return ExitCodes.Success;
			}
			if (parameters.AnnotationDatabase == "binary3")
			{
				// Special case for testing load from protobuf format
				LoadBinary(parameters);
				return ExitCodes.Success;
			}
			if (parameters.AnnotationDatabase == "binary2")
			{
				// Special case for comparing a binary file to a vcf file
				CompareBinaryToVcf(parameters);
				return ExitCodes.Success;
			}
			if (parameters.AnnotationDatabase == "mergebinary")
			{
				// Special case for merging binary files
				MergeBinary(parameters);
				return ExitCodes.Success;
			}
            // TwoPasses starts from the config value and is changed only by --onepass or
            // --twopass.
            if (parameters.TwoPasses)
            {
                var annotator = new ChunkedAnnotatorTwoPass(parameters);
                return annotator.Annotate();
            }
            else
            {
                var annotator = new ChunkedAnnotator(parameters);
                return annotator.Annotate();
            }
        }


		private static void CompareBinaryToVcf(AnnotationParameters parameters)
		{
			BinaryComparer.CompareBinaryToVcf(parameters);
		}

		private static void CompareBinaries(AnnotationParameters parameters)
        {
            BinaryComparer.CompareBinaries(parameters);
        }
		
		private static void LoadBinary(AnnotationParameters parameters)
		{
			// Only the --input path is passed to the loader, together with the fixed format name;
			// the output path is not used.
			BinaryComparer.LoadBinary(parameters.InputVcfPath, "protobuf");
		}
		
		private static void MergeBinary(AnnotationParameters parameters)
		{
			BinaryComparer.MergeBinary(parameters);
		}
		
		/// <summary>
		/// Returns null after printing an error or the help text, and otherwise the filled,
		/// validated parameters. Validation runs in a fixed order: parse errors, conflicting pass
		/// flags, numeric ranges, source name, empty argument list, leftover arguments or help,
		/// input existence, output directory, then input and output path equality.
		/// </summary>
		public static AnnotationParameters ParseCommandLine(string[] arguments)
		{
			// The config file must be known before AnnotationParameters is built, because its
			// settings supply the defaults shown in the help text and used for absent options.
			// With several --config= arguments the last one wins, and only this exact prefix is
			// scanned.
			string configFile = null;
			// Find the config file first
			for (int i = 0; i < arguments.Length; i++)
			{
				if (arguments[i].StartsWith("--config="))
				{
					// 9 is the length of the prefix --config=, so --config=my.config yields
					// my.config.
					configFile = arguments[i].Substring(9);
				}
			}
			var parameters = new AnnotationParameters(configFile);
			bool showHelpMenu = false;
			bool onePass = false;
			bool twoPass = false;
			string skipAnnotationForVariantFilter = null;
			// Each lambda writes into parameters when its option is seen, so a repeated option
			// keeps its last value; defaults in the help text are read when this set is built.
			// chunktimeout turns seconds into milliseconds (2.5 becomes 2500), and totaltimeout
			// turns hours into milliseconds (1.5 becomes 5400000). A stored long.MaxValue shows as
			// Infinite. For the onepass and twopass flags, the value is non-null when the flag is
			// given, so --onepass sets TwoPasses to false and --twopass sets it to true.
			var ops = new OptionSet
                            {
                                {
                                    "input=", "{PATH} to input vcf file", v => parameters.InputVcfPath = v
                                    },
                                {
                                    "output=", "{PATH} to output vcf file", v => parameters.OutputVcfPath = v
                                    },
                                {
                                    "chunksize=","{NUMBER} of vcf records per chunk (default: " + parameters.ChunkSize + ")",v => parameters.ChunkSize = int.Parse(v)
                                    },
                                {
                                    "config=",
                                    "Config file (overriding settings from AnnotateVCF.exe.config)",
                                    v => parameters.ConfigPath = v
                                    },
				                {
					                "source=",
					                "Annotation {DATABASE}: RefSeq or Ensembl (default: " + parameters.AnnotationDatabase + ")",
					                v => parameters.AnnotationDatabase = v
				                },
				                {
					                "hgmd",
					                "Enable HGMD annotation",
					                v => parameters.HGMD = v != null
				                },
				                {
					                "structural",
					                "Annotate a vcf of structural calls (gene ids only)",
					                v => parameters.Structural = v != null
				                },
                                {
                                    "reference=",
                                    "{PATH} to reference genome folder (default: get from .vcf header, or if missing, assume hg19)",
                                    v => parameters.ReferenceFolder = v
                                    },
                                {
                                    "uri=","uri to EldeNoService (default: " + parameters.BaseUri + ")",
                                    v => parameters.BaseUri = v
                                },
                                {
                                    "token=","BaseSpace token (default: " + parameters.BaseSpaceToken + ")",
                                    v => parameters.BaseSpaceToken = v
                                },
                                {
                                    "requests=","{NUMBER} of concurrent chunk requests (default: " + parameters.ConcurrentRequestCount + ")",
                                    v => parameters.ConcurrentRequestCount= int.Parse(v)
                                },
				                {
					                "chunktimeout=","{NUMBER} of seconds to wait to receive a chunk request before retrying. Set to 0 for no timeout limit. " +
							                "The timeout will increase linearly with each retry (default: " + (parameters.ChunkRequestTimeout == long.MaxValue ? "Infinite" : ((int)parameters.ChunkRequestTimeout/1000).ToString()) + ")",
					                v => parameters.ChunkRequestTimeout = (long)(1000.0 * double.Parse(v))
				                },
								{
									"totaltimeout=","{NUMBER} of hours to wait before the entire run is aborted. Set to 0 for no timeout limit (default: " + (parameters.TotalTimeout == long.MaxValue ? "Infinite" : string.Format("{0:F2}", parameters.TotalTimeout/1000L/60.0/60.0)) + ")",
									v => parameters.TotalTimeout = (long)(60.0 * 60.0 * 1000.0 * double.Parse(v))
				                },
		                        {
			                        "version=","Select a particular annotation {VERSION}" + (parameters.AnnotationVersion == null ? "" : " (default: " + parameters.AnnotationVersion + ")"),
			                        v => parameters.AnnotationVersion = v
		                        },
                                {
                                    "onepass", "Perform annotation in one pass" + (parameters.TwoPasses ? "" : " (default)"), v => { parameters.TwoPasses = (v == null); onePass = true; }
                                    },
                                {
                                    "twopass", "Perform annotation in two passes" + (parameters.TwoPasses ? " (default)" : ""), v => { parameters.TwoPasses = !(v == null); twoPass = true;  }
                                    },
                                {
                                    "skip=", "List of variant filters seprarated by semicolon (preferred), colon or comma. Annotation will be skipped for all variants that were called with at least one of the specified filters.",
                                    v => skipAnnotationForVariantFilter = v
                                    },
                                {
                                    "h|help", "displays the help menu", v => showHelpMenu = v != null
                                    },
                            };
            List<string> extraParameters;
            try
            {
                // Parse returns the arguments that matched no option; any left over later leads to
                // the help text and a null result.
                extraParameters = ops.Parse(arguments);
            }
            catch (OptionException e)
            {
                Console.Error.WriteLine("ERROR: The command line parameters could not be parsed: {0}",
                                                e.Message);
                ShowHelp(ops);
                return null;
            }
            // The two flags record only whether each option appeared, so giving both is rejected
            // even though the later one would already have decided TwoPasses.
            if (onePass)
            {
                if (twoPass)
                {
                    Console.Error.WriteLine("ERROR: Cannot specify both twopass AND onepass");
                    ShowHelp(ops);
                    return null;
                }
            }
            // These range checks cover values taken from the config file as well as from the
            // command line.
            if (parameters.ChunkSize <= 0)
            {
                Console.Error.WriteLine("ERROR: ChunkSize must be greater than 0.");
                return null;
            }
            if (parameters.ConcurrentRequestCount <= 0)
            {
                Console.Error.WriteLine("ERROR: requests must be greater than 0.");
                return null;
            }
			// Lowercasing here lets Main and the check below compare against lowercase names, so
			// RefSeq, REFSEQ and refseq are all accepted.
			parameters.AnnotationDatabase = parameters.AnnotationDatabase.ToLowerInvariant();
	        if (parameters.AnnotationDatabase != "refseq" && parameters.AnnotationDatabase != "ensembl" && parameters.AnnotationDatabase != "file" && parameters.AnnotationDatabase != "binary" && parameters.AnnotationDatabase != "binary2" && parameters.AnnotationDatabase != "binary3" && parameters.AnnotationDatabase != "mergebinary")
			{
				Console.Error.WriteLine("Only supported annotation databases (--source=) are RefSeq amd Ensembl");
				ShowHelp(ops);
				return null;
			}
			// This runs after the checks above, so with no arguments those checks see only the
			// config defaults before the help is shown.
			if (arguments.Length == 0)
			{
				// No arguments provided, so show help menu and return
				ShowHelp(ops);
				return null;
			}
			// Unrecognized arguments and --help both end with the help text and a null result,
			// which Main reports as a failure.
			if (extraParameters.Count > 0 || showHelpMenu)
            {
                ShowHelp(ops);
                return null;
            }
            // The input file must exist for every source, including the binary modes.
            if (!File.Exists(parameters.InputVcfPath))
            {
                Console.Error.WriteLine("ERROR: The input file {0} does not exist", parameters.InputVcfPath);
                return null;
            }
            // Check if output directory exists (if not, try to create it)
            var outputDirName = Path.GetDirectoryName(parameters.OutputVcfPath);
            if (outputDirName != "" && !Directory.Exists(outputDirName))
            {
                try
                {
                    Directory.CreateDirectory(outputDirName);
                }
                catch
                {
                    Console.Error.WriteLine("ERROR: Could not create output directory {0}", outputDirName);
                    return null;    // Directory creation failed
                }
            }
            // Runs after the output directory may already have been created, so a rejected run can
            // still leave that directory behind.
            if (parameters.InputVcfPath == parameters.OutputVcfPath)
            {
                Console.Error.WriteLine("ERROR: Output file name must be different from intput file name");
                return null;
            }
            // The list is split on semicolon, comma and colon, and each token is trimmed and
            // lowercased. For example, 'PASS; LowQ,lowq' becomes the set {pass, lowq}, since the
            // set drops duplicates. When the option is absent, SkipAnnotationForVariantFilter
            // keeps whatever value the parameters object started with.
            if (!string.IsNullOrEmpty(skipAnnotationForVariantFilter))
            {
                string[] tokens = skipAnnotationForVariantFilter.Split(new char[] {';', ',', ':'});
                if (tokens != null && tokens.Length > 0)
                {
                    parameters.SkipAnnotationForVariantFilter = new HashSet<string>();
                    foreach (string token in tokens)
                    {
                        parameters.SkipAnnotationForVariantFilter.Add(token.Trim().ToLower());
                    }
                }
            }
            return parameters;
        }

        private static void ShowHelp(OptionSet ops)
        {
            // Element 0 of GetCommandLineArgs is the program path, used as the command name in the
            // usage line; all help output goes to standard error.
            Console.Error.WriteLine("Usage: {0} --input=in.vcf --output=out.vcf ", Environment.GetCommandLineArgs()[0]);
            Console.Error.WriteLine("Annotate variants from a .vcf file using EldeNo Service (IAS).\n");
            Console.Error.WriteLine("Options:");
            ops.WriteOptionDescriptions(Console.Error);
        }
    }
}
