/*
 * Serializes annotation records to a binary stream and reads them back. A record holds the variant
 * header (chromosome, position, reference allele, variant alleles), then a four-byte content
 * length, then a three-level nested dictionary of strings with a ushort count before each level.
 * Write patches the length in after writing the content. ReadVariant reads the header and returns
 * that length, so a caller can skip the content or read exactly that many bytes for
 * ReadAnnotationRecord to decode.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EldeNo.Model;
using Ralnedex.Annotator.Model;

namespace EldeNo.DataAccess.File
{
    public static class AnnotationSerializer
    {
        /// <summary>
        /// Write an annotation record to the specified binary writer.
        /// </summary>
        public static void Write(this AnnotationResult record, BinaryWriter writer)
        {

            WriteVariant(writer, record.Variant);

            long recordStartPosition = writer.BaseStream.Position;

            // Reserves a four-byte slot for the content length. Its value is overwritten once the
            // content size is known.
            writer.Write(42u);
            long startPosition = writer.BaseStream.Position;

            // Counts are stored as ushort, so each level holds at most 65535 entries.
            writer.Write((ushort)record.Annotation.Count());
            foreach (var annotation in record.Annotation)
            {
                writer.Write(annotation.Key);
                writer.Write((ushort)annotation.Value.Count());
                foreach (var value in annotation.Value)
                {
                    writer.Write(value.Key);
                    writer.Write((ushort)value.Value.Count());
                    foreach (var innerValue in value.Value)
                    {
                        writer.Write(innerValue.Key);
                        writer.Write(innerValue.Value);
                    }
                }
            }

            // store length of annotation content at start of record (excluding the length in the prefix)
            long endPosition = writer.BaseStream.Position;
            // Measured from after the slot, so the prefix is not counted. For example, content
            // running from offset 104 to 164 gives a length of 60.
            int recordLength = (int)(endPosition - startPosition);
            // Seeks back to patch the slot, then returns to the end so the next record is
            // appended. This needs a seekable stream.
            writer.BaseStream.Position = recordStartPosition;
            writer.Write((uint)recordLength);
            writer.BaseStream.Position = endPosition;
        }

        /// <summary>
        /// Read the variant information from the reader. Use this as the first
        /// step in deserializing a variant record. The length of the annotation
        /// content is returned to allow you to advance the reader to the next
        /// record if desired.
        /// </summary>
        public static Variant ReadVariant(BinaryReader reader, out uint annotationContentLength)
        {
            var variant = new Variant
            {
                Chromosome = reader.ReadString(),
                Position = reader.ReadInt32(),
                ReferenceAllele = reader.ReadString(),
                VariantAlleles = reader.ReadString()
            };

            // Read after the four header fields, matching the order WriteVariant and Write use.
            annotationContentLength = reader.ReadUInt32();

            return variant;
        }

        public static AnnotationResult ReadAnnotationRecord(Variant variant, byte[] buffer)
        {
            // The buffer holds only the content bytes, with no variant header. The reader
            // therefore starts at the source count.
            using (var stream = new MemoryStream(buffer))
            using (var reader = new BinaryReader(stream))
            {
                return ReadAnnotationRecord(reader, variant);
            }
        }

        /// <summary>
        /// Decodes the 7-bit length prefix as BinaryReader does, then maps each byte to one char,
        /// so only single-byte text is read correctly. For example, prefix bytes 0x81 0x01 give 1 +
        /// (1 &lt;&lt; 7) = 129.
        /// </summary>
        private static string ReadNextString(byte[] buffer, int startPosition, out int newPosition)
        {
            // from Binary Reader.ReadString()
            int size = 0;
            int shift = 0;
            int byteCounter = 0;
            byte ubyteTempFormat;
            // Allows at most five prefix bytes (35 bits) for an Int32 length.
            while (shift != 5 * 7)  // 5 bytes max per Int32
            {
                ubyteTempFormat = buffer[startPosition + byteCounter++];
                size |= (ubyteTempFormat & 0x7F) << shift;
                shift += 7;
                if ((ubyteTempFormat & 0x80) == 0)
                    break;
            }

            // read from the buffer
            var charArray = new char[size];
            for (int index = 0; index < size; index++)
                charArray[index] = System.Convert.ToChar(buffer[startPosition + byteCounter + index]);

            // tell reader the position is now at endpoint + 1
            newPosition = startPosition + byteCounter + size;
            return new string(charArray);
        }

        /// <summary>
        /// Rebuilds the nested dictionaries in the same order Write emits them. Dictionary.Add
        /// throws on a duplicate key at any level.
        /// </summary>
        public static AnnotationResult ReadAnnotationRecord(BinaryReader reader, Variant variant)
        {
            ushort sourceCount = reader.ReadUInt16();
            var record = new AnnotationResult
            {
                Variant = variant,
                Annotation = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(sourceCount)
            };
            for (int sourceIndex = 0; sourceIndex < sourceCount; sourceIndex++)
            {
                string source = reader.ReadString();
                ushort annotationCount = reader.ReadUInt16();
                var annotations = new Dictionary<string, Dictionary<string, string>>(annotationCount);
                for (int annotationIndex = 0; annotationIndex < annotationCount; annotationIndex++)
                {
                    string annotation = reader.ReadString();
                    ushort subCategoryCount = reader.ReadUInt16();
                    var subCategory = new Dictionary<string, string>(subCategoryCount);
                    for (int subCategoryIndex = 0; subCategoryIndex < subCategoryCount; subCategoryIndex++)
                    {
                        // C# evaluates arguments left to right, so the key is read before its
                        // value.
                        subCategory.Add(reader.ReadString(), reader.ReadString());
                    }
                    annotations.Add(annotation, subCategory);
                }
                record.Annotation.Add(source, annotations);
            }
            return record;
        }

        private static void WriteVariant(BinaryWriter writer, Variant variant)
        {
            writer.Write(variant.Chromosome);
            // Written as Int32 to match ReadInt32 in ReadVariant.
            writer.Write((int)variant.Position);
            writer.Write(variant.ReferenceAllele);
            writer.Write(variant.VariantAlleles);
        }
    }
}
