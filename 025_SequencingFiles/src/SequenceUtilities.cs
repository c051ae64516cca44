/*
 * Builds sequence metadata for each genome folder and offers base-string helpers. For each folder,
 * GetGenomeMetadata takes the records either from GenomeSize.xml or from the folder's FASTA files.
 * FASTA records come from a byte scanner (ReadFastaRecords) or from .fai index lines
 * (ReadFastaIndex). SetBuildAndSpecies then stamps the records with build and species taken from
 * the folder's place in the genome library, and checksums are added on request.
 * GetAnnotationFolder finds the Annotation folder near a genome, and the complement methods share
 * one base-pairing switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SequencingFiles
{
    public static class SequenceUtilities
    {
        /// <summary>
        /// Metadata of each genome folder. GenomeSize.xml is used when useGenomeSizeFile is set and
        /// the folder has one; otherwise the folder's .fa and .fasta files are read in name order,
        /// through their .fai index where useExistingIndex is set and one exists. computeChecksums
        /// fills the MD5 of sequences that have none. tempFolder is not needed by this reader.
        /// </summary>
        public static List<GenomeMetadata> GetGenomeMetadata(string[] genomeFolders, string tempFolder, bool useGenomeSizeFile,
            bool useExistingIndex, bool computeChecksums)
        {
            var genomes = new List<GenomeMetadata>();
            foreach (string folder in genomeFolders)
            {
                if (!Directory.Exists(folder))
                    throw new DirectoryNotFoundException(string.Format("Genome folder {0} not found", folder));
                var genome = new GenomeMetadata();
                string sizeFile = Path.Combine(folder, "GenomeSize.xml");
                // On this branch SetBuildAndSpecies is not called, so Build and Species are only
                // what the size file holds.
                if (useGenomeSizeFile && File.Exists(sizeFile))
                {
                    genome.Deserialize(sizeFile);
                }
                else
                {
                    // Ordinal ordering keeps sequence order the same on every platform; for
                    // example chr10.fa sorts before chr2.fa.
                    var fastaFiles = Directory.GetFiles(folder)
                        .Where(f => f.EndsWith(".fa", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".fasta", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(f => f, StringComparer.Ordinal);
                    foreach (string fasta in fastaFiles)
                    {
                        // A .fai line gives only name, length and offset, so records read this way
                        // keep KnownBases at zero.
                        bool fromIndex = useExistingIndex && File.Exists(fasta + ".fai");
                        genome.Sequences.AddRange(fromIndex ? ReadFastaIndex(fasta) : ReadFastaRecords(fasta));
                    }
                    SetBuildAndSpecies(genome, folder);
                }
                if (computeChecksums)
                {
                    // Only records with an empty checksum are filled, so checksums already read
                    // from GenomeSize.xml are kept.
                    foreach (GenomeMetadata.SequenceMetadata sequence in genome.Sequences.Where(s => string.IsNullOrEmpty(s.Checksum)))
                        sequence.Checksum = GenomeMetadata.GetChecksum(sequence);
                }
                genomes.Add(genome);
            }
            return genomes;
        }

        /// <summary>
        /// Each record of a FASTA file: name (the header up to the first blank), length, bases other
        /// than N, and where its bases start.
        /// </summary>
        internal static List<GenomeMetadata.SequenceMetadata> ReadFastaRecords(string fastaPath)
        {
            var records = new List<GenomeMetadata.SequenceMetadata>();
            GenomeMetadata.SequenceMetadata current = null;
            var header = new StringBuilder();
            // inHeader lasts from a '>' to the next newline. A '>' opens a header only at the
            // start of the file or right after a '\n'.
            bool inHeader = false, atLineStart = true;
            // position counts bytes across all buffer reads, so offsets are absolute within the
            // file, not within one buffer.
            long position = 0;
            var buffer = new byte[1 << 20];
            using (var stream = new FileStream(fastaPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++, position++)
                    {
                        byte b = buffer[i];
                        if (inHeader)
                        {
                            if (b == '\n')
                            {
                                current = new GenomeMetadata.SequenceMetadata
                                {
                                    Name = header.ToString().Trim().Split(' ', '\t')[0],
                                    FastaPath = fastaPath
                                };
                                // position is the header's newline byte, so +1 is the first
                                // sequence byte; for ">chr1\n" the newline is at 5 and the offset
                                // is 6.
                                current.SetFileOffset(position + 1);
                                records.Add(current);
                                inHeader = false;
                                atLineStart = true;
                            }
                            else
                            {
                                // A '\r' from a CRLF header line is appended here and then removed
                                // by the Trim above.
                                header.Append((char)b);
                            }
                            continue;
                        }
                        if (atLineStart && b == '>')
                        {
                            header.Clear();
                            inHeader = true;
                            continue;
                        }
                        // After a '\r' this stays false until the following '\n', so '>' is only
                        // recognised right after a line feed.
                        atLineStart = b == '\n';
                        // Bytes before the first header are skipped because current is still null.
                        if (b == '\n' || b == '\r' || current == null)
                            continue;
                        // Length counts every byte that is not a line break; KnownBases leaves out
                        // N and n.
                        current.Length++;
                        if (b != 'N' && b != 'n')
                            current.KnownBases++;
                    }
                }
            }
            return records;
        }

        private static List<GenomeMetadata.SequenceMetadata> ReadFastaIndex(string fastaPath)
        {
            var records = new List<GenomeMetadata.SequenceMetadata>();
            foreach (string line in File.ReadLines(fastaPath + ".fai"))
            {
                string[] bits = line.Split('\t');
                // The first three tab fields are name, length and byte offset; shorter lines, such
                // as blank ones, are skipped.
                if (bits.Length < 3)
                    continue;
                var record = new GenomeMetadata.SequenceMetadata { Name = bits[0], Length = long.Parse(bits[1]), FastaPath = fastaPath };
                record.SetFileOffset(long.Parse(bits[2]));
                records.Add(record);
            }
            return records;
        }

        internal static void SetBuildAndSpecies(GenomeMetadata genome, string folder)
        {
            Reference reference;
            // A folder outside the Species/Provider/Version/Sequence layout makes Reference throw.
            // Catching it leaves Build and Species unset instead of failing the whole genome load.
            try
            {
                reference = new Reference(folder);
            }
            catch (ArgumentException)
            {
                return;
            }
            foreach (GenomeMetadata.SequenceMetadata sequence in genome.Sequences)
            {
                sequence.Build = reference.Version;
                sequence.Species = reference.Species;
            }
        }

        /// <summary>
        /// The Annotation folder that goes with a genome folder (Species/Provider/Build/Annotation
        /// beside Sequence/WholeGenomeFasta, or an Annotation folder one level up or inside), or
        /// null when there is none.
        /// </summary>
        public static string GetAnnotationFolder(string genomeFolder)
        {
            if (string.IsNullOrEmpty(genomeFolder))
                return null;
            // The first candidate that exists wins. From .../hg19/Sequence/WholeGenomeFasta, the
            // first candidate is .../hg19/Annotation.
            string[] candidates =
            {
                Path.Combine(genomeFolder, "..", "..", "Annotation"),
                Path.Combine(genomeFolder, "..", "Annotation"),
                Path.Combine(genomeFolder, "Annotation")
            };
            string found = candidates.FirstOrDefault(Directory.Exists);
            // GetFullPath collapses the ".." segments into a plain absolute path.
            return found == null ? null : Path.GetFullPath(found);
        }

        /// <summary>Each base replaced by its partner, case kept; other letters stay as they are.</summary>
        public static string GetComplement(string bases)
        {
            var complement = new char[bases.Length];
            for (int i = 0; i < bases.Length; i++)
                complement[i] = Complement(bases[i]);
            return new string(complement);
        }

        public static string GetReverseComplement(string bases)
        {
            var complement = new char[bases.Length];
            for (int i = 0; i < bases.Length; i++)
                complement[bases.Length - 1 - i] = Complement(bases[i]);
            return new string(complement);
        }

        private static char Complement(char b)
        {
            switch (b)
            {
                case 'A': return 'T';
                case 'C': return 'G';
                case 'G': return 'C';
                case 'T': return 'A';
                case 'a': return 't';
                case 'c': return 'g';
                case 'g': return 'c';
                case 't': return 'a';
                // Any other character is returned unchanged, so N stays N.
                default: return b;
            }
        }
    }
}
