/*
 * Turns scored calls into the lines of a one-sample VCF. The constructor opens the output,
 * declares the DP info field, the filters and the six sample fields, and writes the header at
 * once, so every header line has to be added before WriteHeader. Write converts one
 * SomaticVariantInfo into a VCFLocus and streams it, so calls must arrive in the order they should
 * appear. Dispose closes the StreamWriter that the VCFOutStreamer writes through.
 */
using System;
using System.Globalization;
using System.IO;
using SequencingFiles.VCFUtil;
using GenotypeEnum = CallSomaticVariants.SomaticVariantInfo.GenotypeEnum;

namespace CallSomaticVariants
{
    /// <summary>
    /// Writes the caller's VCF of one sample: a record per call, GT:GQ:AD:VF:NL:SB for the sample
    /// and the depth in INFO DP.
    /// </summary>
    public class GenomeVcfWriter : IDisposable
    {
        /// <summary>
        /// Assembly version, printed by Program at start-up and recorded in the source header line.
        /// </summary>
        public static readonly string Version = typeof(GenomeVcfWriter).Assembly.GetName().Version.ToString();

        private readonly StreamWriter _writer;
        private readonly VCFOutStreamer _vcf;

        public GenomeVcfWriter(string path, string sampleName, string reference, int filteredQScore, bool probePoolFilter)
        {
            // Lines end in a single line feed whatever the platform's default.
            _writer = new StreamWriter(path) { NewLine = "\n" };
            _vcf = new VCFOutStreamer(_writer, new[] { sampleName }, new[] { sampleName });
            _vcf.AddHeaderKeyVal("fileDate", DateTime.Now.ToString("yyyyMMdd"));
            _vcf.AddHeaderKeyVal("source", "CallSomaticVariants " + Version);
            _vcf.AddHeaderKeyVal("reference", reference);
            _vcf.AddHeaderKeyVal("INFO", "<ID=DP,Number=1,Type=Integer,Description=\"Total Depth\">");
            // The filter ID carries the threshold: 20 gives q20, the same name Evaluate puts in
            // FilterLine for calls scored below it.
            _vcf.AddHeaderKeyVal("FILTER", string.Format("<ID=q{0},Description=\"Quality score less than {0}\">", filteredQScore));
            _vcf.AddHeaderKeyVal("FILTER", "<ID=SB,Description=\"Variant strand bias too high\">");
            _vcf.AddHeaderKeyVal("FILTER", "<ID=LowDP,Description=\"Low coverage (DP tag), therefore no genotype called\">");
            // Declared only on request; SomaticVariantCaller passes false, so its output does not
            // list PB.
            if (probePoolFilter)
                _vcf.AddHeaderKeyVal("FILTER", "<ID=PB,Description=\"Probe pool bias - variant called in one of two covering probe pools only\">");
            _vcf.AddHeaderKeyVal("FORMAT", "<ID=GT,Number=1,Type=String,Description=\"Genotype\">");
            _vcf.AddHeaderKeyVal("FORMAT", "<ID=GQ,Number=1,Type=Integer,Description=\"Genotype Quality\">");
            _vcf.AddHeaderKeyVal("FORMAT", "<ID=AD,Number=.,Type=Integer,Description=\"Allele Depth\">");
            _vcf.AddHeaderKeyVal("FORMAT", "<ID=VF,Number=1,Type=Float,Description=\"Variant Frequency\">");
            _vcf.AddHeaderKeyVal("FORMAT", "<ID=NL,Number=1,Type=Integer,Description=\"Applied BaseCall Noise Level\">");
            _vcf.AddHeaderKeyVal("FORMAT", "<ID=SB,Number=1,Type=Float,Description=\"StrandBias Score\">");
            _vcf.WriteHeader();
        }

        /// <summary>
        /// Positions become 1-based, and a phased SNP stored one base early is moved back unless it
        /// is to be reported at the preceding base.
        /// </summary>
        public void Write(SomaticVariantInfo call)
        {
            // A phased SNP is held at the base before its first change.
            int position = call.Position_ZeroBased + 1 +
                           (call.Type == SomaticVariantInfo.SomaticVariantType.PhasedSNP && !call.UsePrecedingBaseForPhasedSNPS ? 1 : 0);
            var locus = new VCFLocus { ChromName = call.Chromosome, Pos = (uint)position, Ref = call.Reference, Qual = call.QScore.ToString() };
            // An alternate of "." marks a reference record, which gets no ALT allele.
            if (call.Alternate != ".")
                locus.Alt.Add(call.Alternate);
            // A FilterLine such as q20;SB becomes two filter entries; PASS adds none.
            if (call.FilterLine != "PASS")
                locus.Filter.AddRange(call.FilterLine.Split(';'));
            locus.AddInfo("DP", call.Coverage.ToString());
            // Any genotype other than the three named ones is written as ./.
            locus.AddSampleValue("GT", call.GT == GenotypeEnum.HeterozygousAlt ? "0/1" : call.GT == GenotypeEnum.HomozygousAlt ? "1/1" :
                call.GT == GenotypeEnum.HomozygousRef ? "0/0" : "./.");
            locus.AddSampleValue("GQ", call.QScore.ToString());
            // Reference records give only the reference depth, e.g. 37; variants give the
            // reference then the variant depth, e.g. 37,5.
            locus.AddSampleValue("AD", call.Alternate == "." ? call.ReferenceSupport.ToString() : call.ReferenceSupport + "," + call.VarSupport);
            // Invariant culture keeps the decimal point a period in every locale; four places,
            // e.g. 0.0312.
            locus.AddSampleValue("VF", call.VarFrequency.ToString("0.0000", CultureInfo.InvariantCulture));
            locus.AddSampleValue("NL", call.NeighborhoodBaseCallQuality.ToString());
            locus.AddSampleValue("SB", call.ReadDirectionStrandBias.BiasScore.ToString("0.0000", CultureInfo.InvariantCulture));
            _vcf.WriteLocus(locus);
        }

        public void Dispose()
        {
            _writer.Dispose();
        }
    }
}
