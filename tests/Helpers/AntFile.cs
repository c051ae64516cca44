/*
 * Parses an .ant file into its header fields and raw chunks, and turns one chunk into a line of
 * text that tests can compare. Read checks the "ANT" magic and the version byte 3, then reads the
 * collection id and two 16-byte checksums: 3 + 1 + 4 + 16 + 16 makes the 40-byte header. After
 * that it reads length-prefixed chunks until the stream ends. Describe walks a chunk's nested
 * counts (variants, groups, entries, fields) and asserts that no bytes are left over.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SecondaryAnalysis.Tests.Helpers
{
    /// <summary>
    /// An .ant file as 014's AntWriter lays it out: the 40-byte header, then the chunks.
    /// </summary>
    public class AntFile
    {
        /// <summary>
        /// A group code read from a chunk is used as an index here, so any code of 8 or more throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] GroupNames = { "Allelic", "ClinVar", "Cosmic", "Ensembl", "Hgmd", "Positional", "RefSeq", "Regulatory" };

        public int CollectionId;
        public byte[] VcfChecksum;
        public byte[] GvcfChecksum;
        public List<byte[]> Chunks = new List<byte[]>();

        public static AntFile Read(string path)
        {
            var ant = new AntFile();
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                Assert.Equal("ANT", new string(reader.ReadChars(3)));
                Assert.Equal(3, reader.ReadByte());
                ant.CollectionId = reader.ReadInt32();
                ant.VcfChecksum = reader.ReadBytes(16);
                ant.GvcfChecksum = reader.ReadBytes(16);
                // Each chunk is an Int32 byte count followed by that many bytes; ReadBytes returns
                // fewer bytes instead of throwing if the file ends early.
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                    ant.Chunks.Add(reader.ReadBytes(reader.ReadInt32()));
            }
            return ant;
        }

        /// <summary>
        /// A chunk's variants, each with its groups and their entries, f.e.
        /// "chr1:100 C>T Positional(Site) RefSeq(NM_0001); chr1:200 G>A ".
        /// </summary>
        public static string Describe(byte[] data)
        {
            var chunk = new BinaryReader(new MemoryStream(data));
            var results = new List<string>();
            for (int count = chunk.ReadInt32(); count > 0; count--)
            {
                // The arguments are evaluated left to right, so the fields are read in this order:
                // chromosome string, Int32 position, reference string, alternate string.
                var variant = string.Format("{0}:{1} {2}>{3}", chunk.ReadString(), chunk.ReadInt32(), chunk.ReadString(), chunk.ReadString());
                var groups = new List<string>();
                for (int groupCount = chunk.ReadUInt16(); groupCount > 0; groupCount--)
                {
                    var group = GroupNames[chunk.ReadUInt16()];
                    var entries = new List<string>();
                    for (int entryCount = chunk.ReadUInt16(); entryCount > 0; entryCount--)
                    {
                        entries.Add(chunk.ReadString());
                        // Field name/value pairs are read only to keep the reader aligned with the
                        // next entry; they are left out of the description.
                        for (int fieldCount = chunk.ReadUInt16(); fieldCount > 0; fieldCount--)
                        {
                            chunk.ReadString();
                            chunk.ReadString();
                        }
                    }
                    groups.Add(group + "(" + string.Join(",", entries) + ")");
                }
                // A variant with no groups keeps a trailing space, as in "chr1:200 G>A " in the
                // example above.
                results.Add(variant + " " + string.Join(" ", groups));
            }
            // Fails if a count in the chunk disagrees with its contents, because unread bytes
            // would remain.
            Assert.Equal(chunk.BaseStream.Length, chunk.BaseStream.Position);
            return string.Join("; ", results);
        }
    }
}
