using System.IO;
using System.Linq;

namespace SequencingFiles
{
    /// <summary>File-name helpers for names that come from sample sheets and genomes.</summary>
    public static class FileCommon
    {
        /// <summary>
        /// The name with every character other than a letter, digit or '-' replaced by '-', as
        /// output file names use it ("Sample 1_A" gives "Sample-1-A").
        /// </summary>
        public static string GetStrictFilenameFriendlyName(string name)
        {
            return new string(name.Select(c => char.IsLetterOrDigit(c) && c < 128 || c == '-' ? c : '-').ToArray());
        }

        /// <summary>
        /// A chromosome name made safe for a file name: characters other than letters, digits,
        /// '-', '_' and '.' become '_' ("HLA-A*01:01" gives "HLA-A_01_01").
        /// </summary>
        public static string GetChromosomeFilenameFriendlyName(string name)
        {
            return new string(name.Select(c => char.IsLetterOrDigit(c) && c < 128 || c == '-' || c == '_' || c == '.' ? c : '_').ToArray());
        }

        /// <summary>The path without its last extension ("out/x.sorted.bam" gives "out/x.sorted").</summary>
        public static string GetPathWithoutExtension(string path)
        {
            return Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>The values joined by commas, as one command-line argument takes a list.</summary>
        public static string StringArrayToListOfParams(string[] values)
        {
            return string.Join(",", values);
        }
    }
}
