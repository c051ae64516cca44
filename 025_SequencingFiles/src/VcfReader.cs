using System;
using System.Collections.Generic;

namespace SequencingFiles
{
    /// <summary>
    /// Reads a VCF file, plain or gzip/BGZF-compressed: the header lines on opening, then one
    /// record per GetNextVariant.
    /// </summary>
    public class VcfReader : IDisposable
    {
        private readonly GzipReader _reader;
        private readonly bool _includeAllSamples;
        private readonly bool _onlyPassVariants;
        private string _nextLine;

        /// <summary>
        /// Every line starting with '#', the "#CHROM" line included, in file order.
        /// </summary>
        public List<string> HeaderLines { get; } = new List<string>();

        /// <param name="includeAllSamples">Parse every sample column, not only the first.</param>
        /// <param name="onlyPassVariants">Skip records whose FILTER is not PASS.</param>
        public VcfReader(string path, bool includeAllSamples, bool onlyPassVariants)
        {
            _reader = new GzipReader(path);
            _includeAllSamples = includeAllSamples;
            _onlyPassVariants = onlyPassVariants;
            while ((_nextLine = _reader.ReadLine()) != null && (_nextLine.Length == 0 || _nextLine[0] == '#'))
            {
                if (_nextLine.Length > 0)
                    HeaderLines.Add(_nextLine);
            }
        }

        public bool GetNextVariant(VcfVariant variant)
        {
            string line = null;
            return GetNextVariant(variant, ref line);
        }

        /// <summary>
        /// Fills variant from the next record and hands back its line; false at the end.
        /// </summary>
        public bool GetNextVariant(VcfVariant variant, ref string line)
        {
            while (_nextLine != null)
            {
                line = _nextLine;
                _nextLine = _reader.ReadLine();
                if (line.Length == 0)
                    continue;
                variant.Parse(line, _includeAllSamples);
                if (!_onlyPassVariants || variant.Filters == "PASS")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The remaining records, a new VcfVariant each.
        /// </summary>
        public IEnumerable<VcfVariant> GetVariants()
        {
            while (true)
            {
                var variant = new VcfVariant();
                if (!GetNextVariant(variant))
                    yield break;
                yield return variant;
            }
        }

        public static List<VcfVariant> GetAllVariantsInFile(string path)
        {
            using (var reader = new VcfReader(path, true, false))
                return new List<VcfVariant>(reader.GetVariants());
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}
