using System;
using System.IO;
using System.Linq;

namespace SequencingFiles
{
    /// <summary>
    /// Species, provider and version of a reference genome, read off its folder's place in a
    /// genome library laid out as Species/Provider/Version/Sequence/..., e.g.
    /// Homo_sapiens/UCSC/hg19/Sequence/WholeGenomeFasta.
    /// </summary>
    public class Reference
    {
        public string Species;
        public string Provider;
        public string Version;

        /// <summary>
        /// folder is the genome folder or a file in it, with '/' or '\' separators and an optional
        /// "file://" prefix. Throws ArgumentException when it is not under a Sequence folder.
        /// </summary>
        public Reference(string folder)
        {
            if (string.IsNullOrEmpty(folder))
                throw new ArgumentException("No reference folder given");
            string path = folder.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? folder.Substring(7) : folder;
            string[] parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            int sequence = Array.LastIndexOf(parts, "Sequence");
            if (sequence < 3)
                throw new ArgumentException(string.Format("Reference folder {0} is not laid out as Species/Provider/Version/Sequence", folder));
            Species = parts[sequence - 3];
            Provider = parts[sequence - 2];
            Version = parts[sequence - 1];
        }

        /// <summary>The reference named by a VCF file's ##reference= header line.</summary>
        public static Reference GetReference(string vcfPath)
        {
            foreach (string line in File.ReadLines(vcfPath))
            {
                if (!line.StartsWith("##"))
                    break;
                if (line.StartsWith("##reference="))
                    return new Reference(line.Substring("##reference=".Length).Trim());
            }
            throw new ArgumentException(string.Format("No ##reference line in the header of {0}", vcfPath));
        }

        public static Reference GetReference(GenomeMetadata genome)
        {
            var first = genome.Sequences.FirstOrDefault();
            if (first == null)
                throw new ArgumentException("The genome has no sequences");
            return new Reference(Path.GetDirectoryName(first.FastaPath));
        }
    }
}
