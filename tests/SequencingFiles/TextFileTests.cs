/*
 * Exercises the sequencing file readers and writers by round-tripping data through a temporary
 * folder, and checks compressed output with the external gzip tool through Run. Each test takes
 * its folder from TempFolder, imported from BamTests, and deletes it recursively in finally, so
 * the folder goes even when an assertion fails. The FASTQ test writes two reads and reads them
 * back with and then without name parsing. The VCF test parses a fixed VCF text and rewrites it
 * through BgzipWriter to an identical copy. The last test joins a gzip file and a BGZF file with
 * BgzfCat.
 */
using System.IO;
using System.Linq;
using SequencingFiles;
using Xunit;
using static SecondaryAnalysis.Tests.SequencingFiles.BamTests;

namespace SecondaryAnalysis.Tests.SequencingFiles
{
    public class TextFileTests
    {
        [Fact]
        public void FastqWrittenAsGzipReadsBackWithNameFields()
        {
            string folder = TempFolder();
            try
            {
                string path = Path.Combine(folder, "S1_S1_L001_R1_001.fastq.gz");
                var writer = new FastqWriter(path);
                // One BoltRead is reused for both entries; only X, Y and IsFiltered change on each
                // pass.
                var read = new BoltRead
                {
                    InstrumentName = "M00123", RunID = "5", FlowcellID = "000000000-A1B2C", Lane = "1", Tile = "1101",
                    ReadNum = 1, Index = "2", Bases = "ACGTN", Qualities = "II#II"
                };
                foreach (string x in new[] { "1123", "1124" })
                {
                    read.X = x;
                    read.Y = "2045";
                    // The filtered second read shows up as Y in the second field after the space,
                    // the first read as N: "1:N:0:2" against "1:Y:0:2".
                    read.IsFiltered = x == "1124";
                    writer.WriteFastqEntry(read);
                }
                writer.Close();

                // The expected name joins instrument, run, flowcell, lane, tile, X and Y with
                // colons, then a space, ReadNum, the filter flag, 0 and Index.
                Assert.Equal("@M00123:5:000000000-A1B2C:1:1101:1123:2045 1:N:0:2\nACGTN\n+\nII#II\n" +
                             "@M00123:5:000000000-A1B2C:1:1101:1124:2045 1:Y:0:2\nACGTN\n+\nII#II\n",
                    Run("gzip", "-dc \"" + path + "\""));

                var reader = new FastqReader(path);
                var back = new BoltRead();
                // back is filled through ref; the call returns true while an entry was read and
                // false once the file is exhausted.
                Assert.True(reader.GetNextFastqEntry(ref back));
                Assert.Equal(new[] { "M00123", "5", "000000000-A1B2C", "1", "1101", "1123", "2045", "2", "ACGTN", "II#II" },
                    new[] { back.InstrumentName, back.RunID, back.FlowcellID, back.Lane, back.Tile, back.X, back.Y, back.Index, back.Bases, back.Qualities });
                Assert.Equal(1, back.ReadNum);
                Assert.False(back.IsFiltered);

                // With name parsing skipped, the whole name lands in UnparsedName and X is null,
                // although back held "1123" from the first read. The part after the space is still
                // parsed, as IsFiltered and Index show.
                reader.SkipReadNameParsing = true;
                Assert.True(reader.GetNextFastqEntry(ref back));
                Assert.Equal("M00123:5:000000000-A1B2C:1:1101:1124:2045", back.UnparsedName);
                Assert.Null(back.X);
                Assert.True(back.IsFiltered);
                Assert.Equal("2", back.Index);
                Assert.False(reader.GetNextFastqEntry(ref back));
                reader.Close();
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Two ## lines plus the #CHROM line make the three HeaderLines. The five records are an
        /// SNV, an insertion failing q20 with a SOMATIC flag, a deletion, a reference block with
        /// END and ALT ".", and a two-allele site.
        /// </summary>
        private const string Vcf =
            "##fileformat=VCFv4.1\n" +
            "##FILTER=<ID=q20,Description=\"Quality below 20\">\n" +
            "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\tS1\n" +
            "chr1\t100\t.\tA\tG\t50\tPASS\tDP=30\tGT:GQ:AD\t0/1:45:15,15\n" +
            "chr1\t200\trs1\tA\tATG\t3.5\tq20\tDP=12;SOMATIC\tGT:GQ\t1/1:30\n" +
            "chr1\t300\t.\tACG\tA\t.\tPASS\tDP=20\tGT:GQ\t0/1:99\n" +
            "chr1\t400\t.\tT\t.\t.\tPASS\tEND=450\tGT:GQ\t0/0:60\n" +
            "chr2\t10\t.\tC\tT,CAA\t20\tPASS\t.\tGT\t1/2\n";

        [Fact]
        public void VcfReadAndWrittenBackKeepsEveryRecord()
        {
            string folder = TempFolder();
            try
            {
                string plain = Path.Combine(folder, "in.vcf");
                string compressed = Path.Combine(folder, "out.vcf.gz");
                File.WriteAllText(plain, Vcf);

                using (var reader = new VcfReader(plain, true, false))
                using (var writer = new BgzipWriter(compressed, GzipCompressionLevel.Level9))
                {
                    Assert.Equal(3, reader.HeaderLines.Count);
                    reader.HeaderLines.ForEach(writer.WriteLine);
                    var variants = reader.GetVariants().ToList();
                    variants.ForEach(v => writer.WriteLine(v.ToString()));

                    // VarType describes the record; VarType1 and VarType2 follow the two genotype
                    // alleles. For example, record 0 is 0/1 A>G, so its ref allele gives NORef and
                    // its alt allele gives SNP. Record 4 is 1/2 with T and CAA, giving SNP and
                    // Insertion, and Indel overall.
                    Assert.Equal(new[] { VariantType.SNV, VariantType.Indel, VariantType.Indel, VariantType.NORef, VariantType.Indel },
                        variants.Select(v => v.VarType).ToArray());
                    Assert.Equal(new[] { VariantType.NORef, VariantType.Insertion, VariantType.NORef, VariantType.NORef, VariantType.SNP },
                        variants.Select(v => v.VarType1).ToArray());
                    Assert.Equal(new[] { VariantType.SNP, VariantType.Insertion, VariantType.Deletion, VariantType.NORef, VariantType.Insertion },
                        variants.Select(v => v.VarType2).ToArray());
                    Assert.True(variants[3].IsReferenceCall());
                    Assert.Equal("450", variants[3].InfoFields["END"]);
                    // A flag with no "=" is stored with a null value.
                    Assert.Null(variants[1].InfoFields["SOMATIC"]);
                    Assert.Equal("15,15", variants[0].Genotypes[0]["AD"]);
                    // GetCall(0, 1) joins REF A and the first ALT G.
                    Assert.Equal("A/G", variants[0].GetCall(0, 1));
                    Assert.True(variants[4].IsSNV(1, 2) && variants[4].IsInsertion(1, 2) && !variants[4].IsDeletion(1, 2));
                    // ACG>A yields 2, the number of bases removed.
                    Assert.Equal(2, variants[2].LengthVariant(0));
                    Assert.Equal(VariantType.Deletion, VcfVariant.GetVariantType("ACG", "A"));
                    Assert.Equal(VariantType.MNV, VcfVariant.GetVariantType("AC", "GT"));
                }
                // Writing the header lines and each variant's ToString reproduces the input
                // exactly, including the "." QUAL and INFO columns.
                Assert.Equal(Vcf, Run("gzip", "-dc \"" + compressed + "\""));

                // Only PASS records, from the compressed copy; filters and INFO edits are written out.
                using (var reader = new VcfReader(compressed, false, true))
                {
                    var variant = new VcfVariant();
                    string line = null;
                    Assert.True(reader.GetNextVariant(variant, ref line));
                    // Adding LowGQ twice to a PASS record leaves one LowGQ in place of PASS. A
                    // null value is written as a bare key after DP=30.
                    variant.AddFilter("LowGQ");
                    variant.AddFilter("LowGQ");
                    variant.AddInfoTag("Flag", null);
                    Assert.Equal("chr1\t100\t.\tA\tG\t50\tLowGQ\tDP=30;Flag\tGT:GQ:AD\t0/1:45:15,15", variant.ToString());
                    // GetVariants continues after the record GetNextVariant consumed, and the q20
                    // record at 200 is left out, leaving 300, 400 and 10.
                    Assert.Equal(new[] { 300, 400, 10 }, reader.GetVariants().Select(v => v.ReferencePosition).ToArray());
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void BgzfCatJoinsGzipAndBgzfInputsAndGzipReaderReadsPlainText()
        {
            string folder = TempFolder();
            try
            {
                string plainGzip = Path.Combine(folder, "a.txt");
                string bgzf = Path.Combine(folder, "b.txt.gz");
                string joined = Path.Combine(folder, "joined.gz");
                // About 200 KB of text, more than one BGZF block can hold at its 64 KiB limit.
                string big = string.Join("\n", Enumerable.Range(0, 20000).Select(i => "line " + i)) + "\n";
                File.WriteAllText(plainGzip, big);
                // GzipReader is given the still uncompressed file and returns its first line.
                using (var reader = new GzipReader(plainGzip))
                    Assert.Equal("line 0", reader.ReadLine());
                // gzip replaces a.txt with a.txt.gz, hence the ".gz" passed to BgzfCat; -n leaves
                // the name and timestamp out of the header.
                Run("gzip", "-n \"" + plainGzip + "\"");
                using (var writer = new BgzipWriter(bgzf))
                    writer.WriteLine("last\r");

                BgzipWriter.BgzfCat(new[] { plainGzip + ".gz", bgzf }, joined, GzipCompressionLevel.Fastest);
                Assert.Equal(big + "last\r\n", Run("gzip", "-dc \"" + joined + "\""));
                using (var reader = new BgzipReader(joined))
                {
                    // 20002 reads cover the 20000 numbered lines plus "last", so exactly one read
                    // returns null.
                    Assert.Equal(20001, Enumerable.Range(0, 20002).Select(i => reader.ReadLine()).Count(l => l != null));
                    Assert.Null(reader.ReadLine());
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
