using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EldeNo.Model;
using Ralnedex.Annotator.Model;
using Ralnedex.Annotator.Serialization;

namespace Ralnedex.Annotator
{
  /// <summary>
  /// Writes the binary .ant file that goes beside an annotated VCF. All numbers are
  /// little-endian, strings are BinaryWriter strings (7-bit encoded length, then UTF-8).
  /// Header, 40 bytes: "ANT" (3 bytes), format number (1 byte), annotation collection id (int32),
  /// MD5 of the annotated VCF (16 bytes), MD5 of the annotated genome VCF (16 bytes; zeros when
  /// there is none). Then chunks, each an int32 byte count and that many bytes: an int32 result
  /// count, and per result its variant (chromosome, int32 position, reference allele, variant
  /// alleles) and its annotation: a ushort group count, per group its ushort index in
  /// RandomExtensions.GroupNameLookup and a ushort entry count, per entry its key and a ushort
  /// field count, per field its name and value.
  /// </summary>
  public class AntWriter : IDisposable
  {
    public const byte FormatNumber = 3;
    private const int ChecksumOffset = 8;
    private readonly BinaryWriter _writer;

    public AntWriter(AnnotationCollection collection, string path)
    {
      _writer = new BinaryWriter(File.Open(path, FileMode.Create));
      _writer.Write("ANT".ToCharArray());
      _writer.Write(FormatNumber);
      _writer.Write(collection.Id);
      _writer.Write(new byte[16]);
      _writer.Write(new byte[16]);
    }

    public void WriteAnnotationChunk(List<AnnotationResult> results)
    {
      var chunk = SerializeChunk(results.Select(r => (r.Variant, r.Annotation)), group => group.ToIndex());
      _writer.Write(chunk.Length);
      _writer.Write(chunk);
    }

    /// <summary>
    /// One chunk as laid out above, without its byte count, of results whose groups are keyed by
    /// any type that groupIndex turns into the group's index.
    /// </summary>
    public static byte[] SerializeChunk<TGroup>(IEnumerable<(Variant Variant, Dictionary<TGroup, Dictionary<string, Dictionary<string, string>>> Annotation)> results,
      Func<TGroup, ushort> groupIndex)
    {
      var list = results.ToList();
      using (var stream = new MemoryStream())
      using (var chunk = new BinaryWriter(stream))
      {
        chunk.Write(list.Count);
        foreach (var result in list)
        {
          chunk.Write(result.Variant.Chromosome);
          chunk.Write((int)result.Variant.Position);
          chunk.Write(result.Variant.ReferenceAllele);
          chunk.Write(result.Variant.VariantAlleles);
          var groups = result.Annotation ?? new Dictionary<TGroup, Dictionary<string, Dictionary<string, string>>>();
          chunk.Write((ushort)groups.Count);
          foreach (var group in groups)
          {
            // protobuf gives an empty group or entry back as null
            var entries = group.Value ?? new Dictionary<string, Dictionary<string, string>>();
            chunk.Write(groupIndex(group.Key));
            chunk.Write((ushort)entries.Count);
            foreach (var entry in entries)
            {
              var fields = entry.Value ?? new Dictionary<string, string>();
              chunk.Write(entry.Key);
              chunk.Write((ushort)fields.Count);
              foreach (var field in fields)
              {
                chunk.Write(field.Key);
                chunk.Write(field.Value);
              }
            }
          }
        }
        chunk.Flush();
        return stream.ToArray();
      }
    }

    /// <summary>
    /// Fills the two checksum slots of the header; the chunks written so far stay as they are.
    /// </summary>
    public void UpdateChecksums(byte[] vcfChecksum, byte[] gvcfChecksum)
    {
      long end = _writer.BaseStream.Position;
      _writer.Seek(ChecksumOffset, SeekOrigin.Begin);
      _writer.Write(vcfChecksum);
      _writer.Write(gvcfChecksum);
      _writer.BaseStream.Position = end;
    }

    public void Dispose()
    {
      _writer.Dispose();
    }
  }
}
