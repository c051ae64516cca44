using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SequencingFiles.VCFUtil
{
    /// <summary>
    /// One VCF record to write: position (1-based), reference, QUAL, ALT alleles, FILTER values, INFO
    /// fields and FORMAT values for one sample, each kept in the order added.
    /// </summary>
    public class VCFLocus : IComparable<VCFLocus>
    {
        public string ChromName;
        public uint Pos;
        public string Ref;
        public string Qual = ".";
        public List<string> Alt = new List<string>();
        public List<string> Filter = new List<string>();
        internal readonly List<KeyValuePair<string, string>> Info = new List<KeyValuePair<string, string>>();
        internal readonly List<KeyValuePair<string, string>> SampleValues = new List<KeyValuePair<string, string>>();

        public void AddInfo(string key, string value)
        {
            Info.Add(new KeyValuePair<string, string>(key, value));
        }

        public void AddSampleValue(string key, string value)
        {
            SampleValues.Add(new KeyValuePair<string, string>(key, value));
        }

        /// <summary>
        /// Orders by chromosome name (ordinal), then position.
        /// </summary>
        public int CompareTo(VCFLocus other)
        {
            if (other == null)
                return 1;
            int byName = string.CompareOrdinal(ChromName, other.ChromName);
            return byName != 0 ? byName : Pos.CompareTo(other.Pos);
        }

        public override string ToString()
        {
            string info = Info.Count == 0 ? "." : string.Join(";", Info.Select(kv => kv.Value == null ? kv.Key : kv.Key + "=" + kv.Value));
            return string.Join("\t", ChromName, Pos, ".", Ref, Alt.Count == 0 ? "." : string.Join(",", Alt), Qual,
                Filter.Count == 0 ? "PASS" : string.Join(";", Filter), info,
                string.Join(":", SampleValues.Select(kv => kv.Key)), string.Join(":", SampleValues.Select(kv => kv.Value)));
        }
    }

    /// <summary>
    /// Writes a VCF: "##fileformat", the header lines added, a "##SAMPLE" line per sample
    /// naming its sample ID, the "#CHROM" line, then the records.
    /// </summary>
    public class VCFOutStreamer
    {
        private readonly TextWriter _writer;
        private readonly string[] _sampleNames;
        private readonly string[] _sampleIds;
        private readonly List<string> _headerLines = new List<string>();

        public VCFOutStreamer(TextWriter writer, string[] sampleNames, string[] sampleIds)
        {
            _writer = writer;
            _sampleNames = sampleNames;
            _sampleIds = sampleIds;
        }

        /// <summary>
        /// Adds the header line "##key=value".
        /// </summary>
        public void AddHeaderKeyVal(string key, string value)
        {
            _headerLines.Add(string.Format("##{0}={1}", key, value));
        }

        public void WriteHeader()
        {
            _writer.Write("##fileformat=VCFv4.1\n");
            foreach (string line in _headerLines)
                _writer.Write(line + "\n");
            for (int i = 0; i < _sampleNames.Length; i++)
                _writer.Write(string.Format("##SAMPLE=<ID={0},SampleID={1}>\n", _sampleNames[i], _sampleIds[i]));
            _writer.Write("#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\t" + string.Join("\t", _sampleNames) + "\n");
        }

        /// <summary>
        /// Writes one record; a null locus (no data for the sample) writes nothing.
        /// </summary>
        public void WriteLocus(VCFLocus locus)
        {
            if (locus != null)
                _writer.Write(locus + "\n");
        }
    }
}
