/*
 * Tests build a 200-base chr1 holding a plus-strand gene and a minus-strand gene, and write it
 * with refGene and dbSNP tables into a temp folder per test instance. They then check annotation
 * two ways: through VariantAnnotator.AnnotateVCFFiles on whole VCF files and through
 * Annotator.Annotate on single variants. Each test calls MakeGenomeAndAnnotations first, since
 * both annotators read the genome and Annotation folders it writes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnnotateVariants;
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.Analysis
{
    /// <summary>
    /// A 200-base chr1 with GENE1 on the plus strand (exon 21-120, coding 31-90: ATG CGG CAG AGC ...,
    /// then GTG TAA and a tail with stops in each frame) and
    /// GENE2 on the minus strand (exon 130-190, coding 140-181: its codon 2 is genome 176-178, CCA,
    /// read as TGG), a refGene.txt of both and a dbSNP table whose chr1 rows follow chr2 rows.
    /// </summary>
    public class AnnotationTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test writes into its own randomly
        /// named folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "annotation-" + Path.GetRandomFileName());

        private GenomeMetadata MakeGenomeAndAnnotations()
        {
            // A repeating ACGT background, overwritten below at the two coding regions.
            var bases = Enumerable.Range(0, 200).Select(i => "ACGT"[i % 4]).ToArray();
            // Put takes 1-based positions, so ATG lands on genome 31-33 and codon 2, CGG, on
            // 34-36. A C>T at 34 turns codon 2 into TGG.
            Put(bases, 31, "ATGCGGCAGAGCTTGGACTACCTGAAGGTGATCCATGGTTTCAACTGGCCGAAGCTGGTGTAACCGGTTAACCGGTTAACCGG");
            // Genome 176-181 reads CCACAT, whose reverse complement is ATG TGG. On the minus
            // strand the start codon runs from 181 down to 179, and codon 2 from 178 down to 176.
            Put(bases, 176, "CCACAT");
            Directory.CreateDirectory(Path.Combine(_folder, "Genome"));
            File.WriteAllText(Path.Combine(_folder, "Genome", "genome.fa"), ">chr1\n" + new string(bases) + "\n");
            Directory.CreateDirectory(Path.Combine(_folder, "Annotation"));
            // Table starts are 0-based, so txStart 20 and cdsStart 30 give exon 21-120 and coding
            // 31-90 in 1-based terms.
            File.WriteAllLines(Path.Combine(_folder, "Annotation", "refGene.txt"), new[]
            {
                "0\tNM_0001\tchr1\t+\t20\t120\t30\t90\t1\t20,\t120,\t0\tGENE1\tcmpl\tcmpl\t0,",
                "0\tNM_0002\tchr1\t-\t129\t190\t139\t181\t1\t129,\t190,\t0\tGENE2\tcmpl\tcmpl\t0,"
            });
            // The 0-based row 33-34 is 1-based position 34, the first VCF record, which therefore
            // gets rs12345.
            File.WriteAllLines(Path.Combine(_folder, "Annotation", "snp138.txt"), new[]
            {
                "585\tchr2\t10\t11\trs1\t0\t+\tA\tA\tA/G\tgenomic\tsingle",
                "585\tchr2\t20\t21\trs2\t0\t+\tA\tA\tA/G\tgenomic\tsingle",
                "585\tchr1\t33\t34\trs12345\t0\t+\tC\tC\tC/T\tgenomic\tsingle"
            });
            return SequenceUtilities.GetGenomeMetadata(new[] { Path.Combine(_folder, "Genome") }, null, false, false, false)[0];
        }

        private static void Put(char[] bases, int position, string sequence)
        {
            // Converts the 1-based position to an array index.
            sequence.ToCharArray().CopyTo(bases, position - 1);
        }

        [Fact]
        public void MarsAnnotatesCodingSnvsWithGeneTranscriptConsequenceAndDbSnpId()
        {
            var genome = MakeGenomeAndAnnotations();
            var input = Path.Combine(_folder, "S1.vcf");
            // Position 34 is in GENE1's coding region. Position 119 is past the coding end at 90
            // but two bases inside the exon end at 120. Position 176 turns GENE2's TGG into TGA.
            // Position 195 lies beyond GENE2's exon end at 190, so its INFO stays as read.
            File.WriteAllLines(input, new[]
            {
                "##fileformat=VCFv4.1",
                "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\tS1",
                "chr1\t34\t.\tC\tT\t50\tPASS\tDP=30\tGT\t0/1",
                "chr1\t119\t.\tG\tA\t50\tPASS\tDP=30\tGT\t0/1",
                "chr1\t176\t.\tC\tT\t50\tPASS\tDP=30\tGT\t1/1",
                "chr1\t195\t.\tG\tA\t50\tPASS\tDP=30\tGT\t0/1"
            });
            var output = Path.Combine(_folder, "S1.annotated.vcf");
            var errors = new List<string>();

            // The lists pair inputs with outputs by position. The first callback collects errors,
            // and the second discards the other messages.
            VariantAnnotator.AnnotateVCFFiles(new List<string> { input }, new List<string> { output }, null,
                Path.Combine(_folder, "Annotation"), null, genome, errors.Add, message => { });

            Assert.Empty(errors);
            var lines = File.ReadAllLines(output);
            // The build number matches the 138 in the dbSNP table's file name.
            Assert.Contains("##dbSNP_build=138", lines);
            var records = lines.Where(l => !l.StartsWith("#")).Select(l => l.Split('\t')).ToList();
            Assert.Equal("rs12345", records[0][2]);
            Assert.Equal("DP=30;TI=NM_0001;GI=GENE1;FC=Missense_R2W;EXON", records[0][7]);
            Assert.Equal("DP=30;TI=NM_0001;GI=GENE1;FC=Splicing;EXON", records[1][7]);
            // No dbSNP row covers 176, so the ID stays ".".
            Assert.Equal(".", records[2][2]);
            Assert.Equal("DP=30;TI=NM_0002;GI=GENE2;FC=Nonsense_W2X;EXON", records[2][7]);
            Assert.Equal("DP=30", records[3][7]);
        }

        [Fact]
        public void VariantsOnAContigMissingFromTheGenomeAreWrittenThrough()
        {
            var genome = MakeGenomeAndAnnotations();
            var input = Path.Combine(_folder, "S2.vcf");
            File.WriteAllLines(input, new[] { "##fileformat=VCFv4.1", "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\tS1",
                "chrUn\t5\t.\tA\tG\t50\tPASS\tDP=30\tGT\t0/1", "chr1\t34\t.\tC\tT\t50\tPASS\tDP=30\tGT\t0/1" });
            var output = Path.Combine(_folder, "S2.annotated.vcf");
            VariantAnnotator.AnnotateVCFFiles(new List<string> { input }, new List<string> { output }, null,
                Path.Combine(_folder, "Annotation"), null, genome, message => { }, message => { });
            // The record on chrUn, a contig the genome lacks, is still written and keeps its place
            // ahead of chr1.
            Assert.Equal(new[] { "chrUn", "chr1" }, File.ReadLines(output).Where(l => !l.StartsWith("#")).Select(l => l.Split('\t')[0]));
        }

        /// <summary>
        /// Coding positions count from 31 on GENE1 and from 181 downwards on GENE2, so 34 is c.4
        /// and 176 is c.6. The GG&gt;G record anchored at 35 deletes the G at 36, which is c.6. The
        /// insertion adds an A between 36 and 37.
        /// </summary>
        [Theory]
        [InlineData(34, "C", "T", "GENE1", "g.34C>T", "c.4C>T", "p.Arg2Trp")]
        [InlineData(176, "C", "T", "GENE2", "g.176C>T", "c.6C>T", "p.Trp2X")]
        [InlineData(35, "GG", "G", "GENE1", "g.36delG", "c.6delG", "p.Gln3ArgfsX6")]
        [InlineData(36, "G", "GA", "GENE1", "g.36_37insA", "c.6_7insA", "p.Gln3ThrfsX22")]
        public void HgvsNamesTheVariantOnChromosomeCodingDnaAndProteinFromTheTranscriptStart(int position, string reference, string alternate, string gene, string chromosomeName, string codingName, string proteinName)
        {
            var genome = MakeGenomeAndAnnotations();
            var annotator = new AnnotateVariants.Annotator(Path.Combine(_folder, "Genome"), Path.Combine(_folder, "Annotation"));
            annotator.LoadReferenceSequence(genome, "chr1");
            // The gene range spans the whole 200-base chromosome, so both genes are in range.
            annotator.CurrentGene = new GeneData { GeneStartIndex = 1, GeneLastIndex = 200 };
            var variant = new VcfVariant { ReferenceName = "chr1", ReferencePosition = position, ReferenceAllele = reference, VariantAlleles = new[] { alternate } };

            // Single().Single() requires exactly one entry at each level of the nested result.
            var names = annotator.Annotate(new ShortVcfVariant(variant)).Single().Single();

            Assert.Equal(gene, names.RefGeneEntry.GeneID);
            Assert.Equal("chr1:" + position, names.GenomeCoordinate);
            Assert.Equal(chromosomeName, names.HGVSAnnotation.NomenclatureRelativeToChromosome);
            Assert.Equal(codingName, names.HGVSAnnotation.NomenclatureRelativeToCodingDNA);
            Assert.Equal(proteinName, names.HGVSAnnotation.NomenclatureRelativeToProtein);
        }
    }
}
