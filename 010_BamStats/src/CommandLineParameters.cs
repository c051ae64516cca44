/*
 * Turns command-line arguments into an input path and an output path, and prints usage text.
 * ParseCommandLine reads flag and value pairs and returns null on an unknown flag or a missing
 * path, so the caller can fall back to PrintUsageInfo.
 */
using System;

namespace BamStats
{
    class CommandLineParameters
    {
        public string InputFile;
        public string OutputFile;

        /// <summary>
        /// Print usage info to standard output
        /// </summary>
        public static void PrintUsageInfo()
        {
            Console.WriteLine("Arguments:");
            Console.WriteLine("-i InputFile");
            Console.WriteLine("-o OutputFile");
        }

        public static CommandLineParameters ParseCommandLine(string[] Arguments)
        {
            CommandLineParameters clp = new CommandLineParameters();

            int i = 0;
            while (i < Arguments.Length)
            {
                // Null or empty entries are skipped one at a time instead of being reported as
                // unknown flags.
                if (null == Arguments[i] || 0 == Arguments[i].Length)
                {
                    i++;
                    continue;
                }

                string nextArg = null;
                // A flag in the last position gets a null value, which then fails the
                // required-path check below.
                if (i < Arguments.Length - 1)
                    nextArg = Arguments[i + 1];

                switch (Arguments[i])
                {
                    case "-i":
                        clp.InputFile = nextArg;
                        // Stepping by two uses up the flag and its value; a repeated flag
                        // overwrites the earlier path.
                        i += 2;
                        break;
                    case "-o":
                        clp.OutputFile = nextArg;
                        i += 2;
                        break;
                    default:
                        Console.WriteLine("Error: Unknown argument '{0}'", Arguments[i]);
                        return null;
                }
            }

            if (clp.InputFile == null ||
                clp.OutputFile == null)
            {
                return null;
            }

            return clp;
        }

    }
}
