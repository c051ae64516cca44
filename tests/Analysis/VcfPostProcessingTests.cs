/*
 * Tests of VCF post-processing and splitting, each writing its inputs into a fresh temp folder and
 * reading the output files back. The post-processing tests build genome metadata from a small
 * FASTA, run VCFPostProcessor over one raw VCF and compare the FILTER column (field 6) of each
 * record. The split test gives two samples different evidence at one site and checks which output
 * file keeps a record.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Isis.Shared;
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.Analysis
{
    public class VcfPostProcessingTests
    {
        [Fact]
        public void IndelsInLongHomopolymersGetTheRepeatFilterAndOthersPass()
        {
            // A random folder name keeps test runs from reading each other's files.
            var folder = Path.Combine(Path.GetTempPath(), "postprocess-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // chr1: ACGTC, twelve A (6-17), then no repeat longer than two.
            File.WriteAllText(Path.Combine(folder, "genome.fa"), ">chr1\nACGTC" + new string('A', 12) + "GCTAGCATCGGATCCTGACTGCATG\n");
            // The metadata comes from the folder holding genome.fa; the first entry in the
            // returned list is used.
            var genome = SequenceUtilities.GetGenomeMetadata(new[] { folder }, null, false, false, false)[0];
            var input = Path.Combine(folder, "S1.raw.vcf");
            File.WriteAllLines(input, new[]
            {
                "##fileformat=VCFv4.1",
                "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\tS1",
                "chr1\t5\t.\tCA\tC\t60\tPASS\tDP=40\tGT:GQ\t0/1:60",
                "chr1\t19\t.\tC\tCTT\t60\tPASS\tDP=40\tGT:GQ\t0/1:60",
                "chr1\t22\t.\tG\tT\t60\tPASS\tDP=40\tGT:GQ\t0/1:60"
            });
            var output = Path.Combine(folder, "S1.vcf");
            // With cutoff 8, the filter name expected on a flagged record is "R8".
            var filters = new VariantCallingFilterSettings { IndelRepeatFilterCutoff = 8 };

            VCFPostProcessor.PostProcessVCFFiles(new List<string> { input }, new List<string> { output }, genome, filters);

            var records = File.ReadAllLines(output).Where(l => !l.StartsWith("#")).Select(l => l.Split('\t')).ToList();
            // The deletion at 5 (CA to C) sits against the twelve-A run at 6-17, so it is expected
            // to get R8. The insertion at 19 and the SNV at 22 have no run longer than two beside
            // them, so they stay PASS.
            Assert.Equal(new[] { "R8", "PASS", "PASS" }, records.Select(r => r[6]));
        }

        [Fact]
        public void MissingGenotypeValuesAndContigsOutsideTheGenomeAreKept()
        {
            var folder = Path.Combine(Path.GetTempPath(), "postprocess-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "genome.fa"), ">chr1\nACGTC" + new string('A', 12) + "GCTAGCATCGGATCCTGACTGCATG\n");
            var genome = SequenceUtilities.GetGenomeMetadata(new[] { folder }, null, false, false, false)[0];
            var input = Path.Combine(folder, "S1.raw.vcf");
            File.WriteAllLines(input, new[] { "##fileformat=VCFv4.1", "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\tS1",
                "chrUn\t5\t.\tA\tG\t60\tPASS\tDP=40\tGT:GQ\t0/1:60",
                "chr1\t5\t.\tCA\tC\t60\tPASS\tDP=40\tGT:GQ\t./1:.",
                "chr1\t22\t.\tG\tT\t60\tPASS\tDP=40\tGT:GQ\t0/1:10" });
            var output = Path.Combine(folder, "S1.vcf");
            // MinimumGQCutoff 20 is set so that the GQ of 10 on the third record falls below it.
            var filters = new VariantCallingFilterSettings { IndelRepeatFilterCutoff = 8, MinimumGQCutoff = 20 };

            VCFPostProcessor.PostProcessVCFFiles(new List<string> { input }, new List<string> { output }, genome, filters);

            var records = File.ReadAllLines(output).Where(l => !l.StartsWith("#")).Select(l => l.Split('\t')).ToList();
            // Expected: chrUn is not in genome.fa but is kept unchanged, the missing GT allele and
            // GQ ("./1:.") still get R8, and GQ 10 gets LowGQ.
            Assert.Equal(new[] { "chrUn 5 PASS", "chr1 5 R8", "chr1 22 LowGQ" }, records.Select(r => r[0] + " " + r[1] + " " + r[6]));
        }

        [Fact]
        public void SplittingAMultiSampleVcfGivesEachSampleItsOwnQuality()
        {
            var folder = Path.Combine(Path.GetTempPath(), "split-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var input = Path.Combine(folder, "tempvariants_G1.1.vcf");
            // A sure call for S1 and a doubtful one for S2 at the same site.
            File.WriteAllLines(input, new[]
            {
                "##fileformat=VCFv4.1",
                "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\tS1\tS2",
                "chr1\t100\t.\tC\tT\t500\tPASS\tDP=80\tGT:AD:PL\t0/1:20,20:500,0,500\t0/1:38,2:20,0,500"
            });
            var outputs = new Dictionary<string, string> { { "S1", Path.Combine(folder, "S1.vcf") }, { "S2", Path.Combine(folder, "S2.vcf") } };

            // Default filter settings are used; only the second argument, 10, is set.
            new VcfSplitter(new VariantCallingFilterSettings(), 10).Split(input, outputs);

            var s1 = File.ReadAllLines(outputs["S1"]).Where(l => !l.StartsWith("#")).Single().Split('\t');
            // S1's PL of 500,0,500 is expected to give a QUAL above 400; the value is shown if the
            // test fails.
            Assert.True(double.Parse(s1[5]) > 400, s1[5]);
            // S2's PL of 20,0,500 is doubtful, so its file is expected to hold header lines only.
            Assert.DoesNotContain(File.ReadAllLines(outputs["S2"]), l => !l.StartsWith("#"));
        }
    }
}
