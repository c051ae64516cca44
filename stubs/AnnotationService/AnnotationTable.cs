// Stand-in for the annotation web service's data (not part of the product): a tab-separated table
// of annotations, looked up by chromosome, position and alleles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EldeNo.Model;
using EldeNo.ServiceClient;
using AnnotationCollection = EldeNo.ServiceClient.AnnotationCollection;

namespace AnnotationService
{
    /// <summary>
    /// One row a line: chromosome, position, reference allele, variant allele, group (an
    /// AnnotationGroupName), entry (f.e. Site, a transcript or a feature id) and the entry's fields
    /// as name=value pairs separated by ';'. Lines starting with '#' are comments. A row whose
    /// alleles are "*" holds what a prediction gives any variant at its position: it is answered
    /// only when novel variants are to be annotated.
    /// </summary>
    public class AnnotationTable
    {
        private readonly Dictionary<string, List<Row>> _rows = new Dictionary<string, List<Row>>();

        private class Row
        {
            public string Reference;
            public string Alleles;
            public AnnotationGroupName Group;
            public string Entry;
            public Dictionary<string, string> Fields;
        }

        public AnnotationTable(string path)
        {
            foreach (var line in File.ReadLines(path))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                var columns = line.Split('\t');
                if (columns.Length != 7)
                    throw new FormatException(string.Format("{0}: expected 7 tab-separated columns in '{1}'", path, line));
                var row = new Row
                {
                    Reference = columns[2],
                    Alleles = columns[3],
                    Group = (AnnotationGroupName)Enum.Parse(typeof(AnnotationGroupName), columns[4], true),
                    Entry = columns[5],
                    Fields = columns[6].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(f => f.Split(new[] { '=' }, 2)).ToDictionary(f => f[0], f => f.Length > 1 ? f[1] : "")
                };
                var key = Key(columns[0], long.Parse(columns[1]));
                if (!_rows.ContainsKey(key))
                    _rows[key] = new List<Row>();
                _rows[key].Add(row);
            }
        }

        private static string Key(string chromosome, long position)
        {
            return chromosome + ":" + position;
        }

        /// <summary>
        /// The annotation of the variant: the rows of its alleles (and with novel, those of its
        /// position), the transcripts of the collection's source only, regulatory features only
        /// when asked for, and with CanonicalOnly only transcripts whose IsCanonical is true.
        /// </summary>
        public AnnotationResult Annotate(Variant variant, AnnotationCollection collection, AnnotationRequestSettings settings, bool novel)
        {
            var result = new AnnotationResult { Variant = variant };
            List<Row> rows;
            if (!_rows.TryGetValue(Key(variant.Chromosome, variant.Position), out rows))
                return result;
            var otherTranscripts = collection.TranscriptSource == TranscriptSource.RefSeq ? AnnotationGroupName.EnsemblTranscripts : AnnotationGroupName.RefSeqTranscripts;
            foreach (var row in rows)
            {
                bool known = row.Reference == variant.ReferenceAllele && row.Alleles == variant.VariantAlleles;
                bool predicted = novel && row.Reference == "*" && row.Alleles == "*";
                bool transcript = row.Group == AnnotationGroupName.RefSeqTranscripts || row.Group == AnnotationGroupName.EnsemblTranscripts;
                string canonical;
                if (!known && !predicted || row.Group == otherTranscripts
                    || row.Group == AnnotationGroupName.Regulatory && !settings.IncludeRegulatory
                    || transcript && settings.CanonicalOnly && !(row.Fields.TryGetValue("IsCanonical", out canonical) && canonical.ToLowerInvariant() == "true"))
                    continue;
                if (!result.Annotation.ContainsKey(row.Group))
                    result.Annotation[row.Group] = new Dictionary<string, Dictionary<string, string>>();
                result.Annotation[row.Group][row.Entry] = new Dictionary<string, string>(row.Fields);
            }
            return result;
        }
    }
}
