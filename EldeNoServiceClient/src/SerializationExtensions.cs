using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EldeNo.Model;
using Newtonsoft.Json;
using ProtoBuf.Meta;
using Ralnedex.Annotator;

namespace EldeNo.ServiceClient
{
    /// <summary>
    /// Annotation results to bytes and back, in three forms: JSON, protobuf and the binary chunk
    /// of an .ant file, which 014's AntWriter writes (the group's index there is its
    /// AnnotationGroupName value): an int32 result count, and per result its variant
    /// (chromosome, int32 position, reference allele, variant alleles) and its annotation (a
    /// ushort group count, per group its ushort AnnotationGroupName and a ushort entry count, per
    /// entry its key and a ushort field count, per field its name and value); strings are
    /// BinaryWriter strings.
    /// </summary>
    public static class SerializationExtensions
    {
        private static readonly TypeModel ProtoModel = CreateProtoModel();

        private static TypeModel CreateProtoModel()
        {
            var model = TypeModel.Create();
            model.Add(typeof(Variant), false).Add("Chromosome", "Position", "ReferenceAllele", "VariantAlleles");
            model.Add(typeof(AnnotationResult), false).Add("Variant", "Annotation");
            return model;
        }

        public static byte[] SerializeToJson(this IEnumerable<AnnotationResult> results)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(results));
        }

        public static IEnumerable<AnnotationResult> DeserializeFromJson(this byte[] data)
        {
            return JsonConvert.DeserializeObject<List<AnnotationResult>>(Encoding.UTF8.GetString(data));
        }

        public static byte[] SerializeToProtoBuf(this IEnumerable<AnnotationResult> results)
        {
            using (var stream = new MemoryStream())
            {
                ProtoModel.Serialize(stream, results.ToList());
                return stream.ToArray();
            }
        }

        public static IEnumerable<AnnotationResult> DeserializeFromProtoBuf(this byte[] data)
        {
            using (var stream = new MemoryStream(data))
                return (List<AnnotationResult>)ProtoModel.Deserialize(stream, null, typeof(List<AnnotationResult>));
        }

        public static byte[] SerializeToBinary(this IEnumerable<AnnotationResult> results)
        {
            return AntWriter.SerializeChunk(results.Select(r => (r.Variant, r.Annotation)), group => (ushort)group);
        }

        public static IEnumerable<AnnotationResult> DeserializeFromBinary(this byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                var results = new List<AnnotationResult>();
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    var result = new AnnotationResult
                    {
                        Variant = new Variant { Chromosome = reader.ReadString(), Position = reader.ReadInt32(), ReferenceAllele = reader.ReadString(), VariantAlleles = reader.ReadString() }
                    };
                    for (int groupCount = reader.ReadUInt16(); groupCount > 0; groupCount--)
                    {
                        var entries = new Dictionary<string, Dictionary<string, string>>();
                        result.Annotation[(AnnotationGroupName)reader.ReadUInt16()] = entries;
                        for (int entryCount = reader.ReadUInt16(); entryCount > 0; entryCount--)
                        {
                            var fields = new Dictionary<string, string>();
                            entries[reader.ReadString()] = fields;
                            for (int fieldCount = reader.ReadUInt16(); fieldCount > 0; fieldCount--)
                                fields[reader.ReadString()] = reader.ReadString();
                        }
                    }
                    results.Add(result);
                }
                return results;
            }
        }
    }
}
