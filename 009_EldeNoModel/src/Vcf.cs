using System.Collections.Generic;
using System.IO;
using System.Linq;
using EldeNo.Model.Helpers;

namespace EldeNo.Model
{
    /// <summary>
    /// Variants loaded from an uploaded VCF, together with the vendor detected while parsing.
    /// </summary>
    public class Vcf
    {
        public string FileName { get; set; }

        public List<Variant> Variants { get; set; }

        public string OriginatingVendor { get; set; }

        // no params ctor for serialization
        public Vcf()
        {
        }

        /// <summary>
        /// allows for loading variants from a byte array
        /// </summary>
        /// <param name="filename">Will extract format info from filename before quitting</param>
        /// <param name="data">byte array data from vcf</param>
        public Vcf(string filename, byte[] data)
        {
            FileName = filename;

            string vendor;
            // The filename is stored but plays no part in parsing; the vendor comes from the data.
            Variants = Parse(data, out vendor).ToList();

            OriginatingVendor = vendor;
        }

        /// <summary>
        /// allows for loading variants from a stream, like for instance an uploaded file stream posted on the server.
        /// </summary>
        /// <param name="stream"></param>
        public Vcf(Stream stream)
        {
            string vendor;
            Variants = VcfHelpers.Parse(stream, out vendor);
            OriginatingVendor = vendor;
        }

        /// <summary>
        /// Parse vcf byte encoded data
        /// </summary>
        /// <param name="data"></param>
        /// <param name="vendor"></param>
        /// <returns></returns>
        public IEnumerable<Variant> Parse(byte[] data, out string vendor)
        {
            List<Variant> variants;
            // The MemoryStream is disposed here, but the variant list returned from it was already
            // built.
            using (var stream = new MemoryStream(data))
            {
                variants = VcfHelpers.Parse(stream, out vendor);
            }
            return variants;
        }
    }
}
