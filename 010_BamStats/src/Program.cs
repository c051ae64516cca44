/*
 * Parses the arguments and, if parsing returns null, prints usage and returns from Main; otherwise
 * it passes both paths to BamCrawler.ApplyBamCrawler.
 */
using System;
using Ralnedex.SecondaryAnalysis;

namespace BamStats
{
    class Program
    {
        static void Main(string[] arguments)
        {
            CommandLineParameters clp = CommandLineParameters.ParseCommandLine(arguments);
            if (clp == null)
            {
                CommandLineParameters.PrintUsageInfo();
                return;
            }

            BamCrawler.ApplyBamCrawler(clp.InputFile, clp.OutputFile);
        }

        public static void OnLog(string Message)
        {
            System.Console.WriteLine(Message);
        }
        /// <summary>
        /// The percent value is ignored, and only the message is printed.
        /// </summary>
        public static void OnLog(string Message, int Percent)
        {
            System.Console.WriteLine(Message);
        }
    }
}
