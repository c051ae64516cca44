using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using ProtoBuf;

namespace SequencingFiles
{
    /// <summary>
    /// The sequences of one reference genome folder, in genome order. It is read from the folder's
    /// GenomeSize.xml (sequenceSizes: genomeName; one chromosome element per sequence with
    /// fileName, contigName, totalBases, md5, knownBases and isCircular) or, by SequenceUtilities, from the
    /// folder's FASTA files.
    /// </summary>
    [XmlRoot("sequenceSizes")]
    public class GenomeMetadata
    {
        [XmlAttribute("genomeName")]
        public string Name;

        [XmlElement("chromosome")]
        public List<SequenceMetadata> Sequences = new List<SequenceMetadata>();

        /// <summary>Bases other than N, added up over the sequences; 0 when the file gives none.</summary>
        public long KnownBases
        {
            get { return Sequences.Sum(s => s.KnownBases); }
        }

        public long Length
        {
            get { return Sequences.Sum(s => s.Length); }
        }

        /// <summary>
        /// One FASTA record. FastaPath is the file that holds it; the bases start at GetFileOffset,
        /// broken into lines.
        /// </summary>
        [ProtoContract]
        public class SequenceMetadata
        {
            [XmlAttribute("contigName"), ProtoMember(1)]
            public string Name;
            [XmlAttribute("totalBases"), ProtoMember(2)]
            public long Length;
            [XmlAttribute("md5"), ProtoMember(3)]
            public string Checksum;
            [XmlAttribute("knownBases"), ProtoMember(4)]
            public long KnownBases;
            [XmlAttribute("isCircular"), ProtoMember(5)]
            public bool IsCircular;
            [XmlAttribute("fileName")]
            public string FileName
            {
                get { return Path.GetFileName(FastaPath); }
                set { FastaPath = value; }
            }
            [XmlIgnore, ProtoMember(6)]
            public string FastaPath;
            /// <summary>Assembly and species, from the genome folder's place (Species/Provider/Build/Sequence/...).</summary>
            [XmlIgnore, ProtoMember(7)]
            public string Build;
            [XmlIgnore, ProtoMember(8)]
            public string Species;

            private long _fileOffset = -1;

            internal void SetFileOffset(long offset)
            {
                _fileOffset = offset;
            }

            /// <summary>
            /// Byte offset of the first base in FastaPath, from the .fai index beside it or else by
            /// finding the record's header line.
            /// </summary>
            public long GetFileOffset()
            {
                if (_fileOffset >= 0)
                    return _fileOffset;
                string indexPath = FastaPath + ".fai";
                if (File.Exists(indexPath))
                {
                    foreach (string line in File.ReadLines(indexPath))
                    {
                        string[] bits = line.Split('\t');
                        if (bits.Length >= 3 && bits[0] == Name)
                            return _fileOffset = long.Parse(bits[2]);
                    }
                }
                foreach (SequenceMetadata record in SequenceUtilities.ReadFastaRecords(FastaPath))
                {
                    if (record.Name == Name)
                        return _fileOffset = record._fileOffset;
                }
                throw new ApplicationException(string.Format("Sequence {0} not found in {1}", Name, FastaPath));
            }

            /// <summary>The Length bases of the record, as the file spells them or upper-cased.</summary>
            public string GetBases(bool upperCase = false)
            {
                var bases = new StringBuilder((int)Length);
                using (var stream = new FileStream(FastaPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                {
                    stream.Position = GetFileOffset();
                    var buffer = new byte[1 << 20];
                    while (bases.Length < Length)
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);
                        if (read == 0)
                            throw new EndOfStreamException(string.Format("Sequence {0} ends early in {1}", Name, FastaPath));
                        for (int i = 0; i < read && bases.Length < Length; i++)
                        {
                            if (buffer[i] != '\n' && buffer[i] != '\r')
                                bases.Append((char)buffer[i]);
                        }
                    }
                }
                string text = bases.ToString();
                return upperCase ? text.ToUpperInvariant() : text;
            }
        }

        /// <summary>Reads GenomeSize.xml; its file names are taken in the file's folder.</summary>
        public void Deserialize(string path)
        {
            GenomeMetadata read;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                read = (GenomeMetadata)new XmlSerializer(typeof(GenomeMetadata)).Deserialize(stream);
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Name = read.Name;
            Sequences = read.Sequences;
            foreach (SequenceMetadata sequence in Sequences)
                sequence.FastaPath = Path.Combine(folder, sequence.FastaPath);
            SequenceUtilities.SetBuildAndSpecies(this, folder);
        }

        /// <summary>The sequence of that name, or null.</summary>
        public SequenceMetadata GetSequence(string name)
        {
            return Sequences.FirstOrDefault(s => s.Name == name);
        }

        /// <summary>The sequences, then null for the reads that align to none.</summary>
        public List<SequenceMetadata> GetChromosomesIncludingNull()
        {
            var chromosomes = new List<SequenceMetadata>(Sequences);
            chromosomes.Add(null);
            return chromosomes;
        }

        internal static string GetChecksum(SequenceMetadata sequence)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(sequence.GetBases(true)));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
