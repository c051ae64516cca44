using System;
using System.Collections.Generic;
using System.IO;

namespace BaseAnalysisWorkflow.Utilities
{
    public static class ConfigHelper
    {
        /// <summary>
        /// Retrieve configuration parameters from the IsisConfigSettings.tsv found in the given directory
        /// </summary>
        /// <param name="directory">Folder containing the IsisConfigSettings.tsv to look in</param>
        /// <param name="genomeInstallDirectory">The /GenomesFolder directory in LIMs</param>
        /// <returns>A dictionary containing the isis config keys and values</returns>
        public static Dictionary<string, string> GetIsisConfigSettings(string directory, string genomeInstallDirectory)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            //  Load key/value pairs from the localization settings tsv file
            string localizeSettingsPath = Path.Combine(directory, "IsisConfigSettings.tsv");
            char separator = '\t';
            if (File.Exists(localizeSettingsPath))
            {
                using (StreamReader reader = new StreamReader(localizeSettingsPath))
                {
                    while (!reader.EndOfStream)
                    {
                        string currentLine = reader.ReadLine();

                        // Trim both sides whitespace before and after tab
                        string[] pair = currentLine.Trim(' ').Split(separator);

                        // Older files may not have a value
                        parameters[pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : string.Empty;
                    }
                }
            }

            // If any genome installation directory then it will override any parameters from settings file
            if (!string.IsNullOrEmpty(genomeInstallDirectory))
            {
                if (parameters.ContainsKey("GenomePath"))
                {
                    parameters["GenomePath"] = genomeInstallDirectory;
                }
                else
                {
                    parameters.Add("GenomePath", genomeInstallDirectory);
                }
            }

            return parameters;
        }
    }
}
