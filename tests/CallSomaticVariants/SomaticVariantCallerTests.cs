/*
 * Tests run the CallSomaticVariants program as a separate mono process on a BAM built from a
 * seeded random 130-base chr1. They check its genome VCF record by record, then follow it through
 * extraction, post-processing and reading the caller version back. A second test covers version
 * output and the error exit, and a third combines two probe-pool genome VCFs and checks summed
 * depths and recomputed frequencies. Reads and expected records are stated in terms of Reference
 * positions, so the random bases never need to be known.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CallSomaticVariants;
using Isis.Shared;
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.CallSomaticVariants
{
    public class SomaticVariantCallerTests
    {
        /// <summary>
        /// The fixed seed gives the same reference on every run.
        /// </summary>
        private static readonly string Reference = MakeReference(130);

        private static string MakeReference(int length)
        {
            var random = new Random(7);
            return new string(Enumerable.Range(0, length).Select(i => "ACGT"[random.Next(4)]).ToArray());
        }

        private static char Other(params char[] bases)
        {
            // Returns the first of A, C, G and T not among the arguments, so with two arguments
            // the base differs from both.
            return "ACGT".First(b => !bases.Contains(b));
        }

        private static string Run(string arguments, out string output)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CallSomaticVariants.exe") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // The exit code is prefixed to standard error. A clean success gives "0", and a
                // failure gives text such as "1Error: ...".
                return process.ExitCode + error;
            }
        }

        /// <summary>
        /// 100 reads over chr1:11-90 (odd ones reverse): 20 with an SNV at 31, 30 with a one-base
        /// insertion after 51, 25 with 72-73 deleted, 15 with 41-42 changed together, 12 forward
        /// ones with an SNV at 61; then 5 reads over 96-115, 3 of them with an SNV at 101.
        /// </summary>
        private static void WriteBam(string path)
        {
            var reads = new List<BamAlignment>();
            for (int i = 0; i < 105; i++)
            {
                char[] bases = Reference.ToCharArray();
                // Start 10 is 0-based, so the 80-base reads cover 1-based 11-90. Start 95 gives
                // 96-115 for the five 20-base reads.
                int start = i < 100 ? 10 : 95;
                string cigar = i < 100 ? "80M" : "20M";
                if (i < 20)
                    bases[30] = Other(Reference[30]);
                // Reads 75-89 change 41 and 42 together; these 15 reads are reported as one MNV at
                // 0.1500.
                if (i >= 75 && i < 90)
                {
                    bases[40] = Other(Reference[40]);
                    bases[41] = Other(Reference[41]);
                }
                // Only the even reads 76-98 qualify, which is 12 reads. Even reads are all
                // forward, which is why the call at 61 carries SB.
                if (i >= 76 && i < 100 && i % 2 == 0)
                    bases[60] = Other(Reference[60]);
                // Three of the five short reads carry this change: 3/5 = 0.6000, at a depth of
                // only 5.
                if (i >= 100 && i < 103)
                    bases[100] = Other(Reference[100]);
                // Changes are made on the full reference copy, then the read's window is cut out.
                string sequence = new string(bases, start, i < 100 ? 80 : 20);
                if (i >= 20 && i < 50)
                {
                    // Read base 0 is position 11, so inserting at read index 41 puts the new base
                    // after position 51. It differs from both neighbours, so it cannot align as a
                    // match on either side, and the read grows to 81 bases.
                    sequence = sequence.Insert(41, Other(Reference[50], Reference[51]).ToString());
                    cigar = "41M1I39M";
                }
                else if (i >= 50 && i < 75)
                {
                    // Read indices 61-62 are positions 72-73. The VCF anchors this deletion at 71
                    // with a three-base reference allele.
                    sequence = sequence.Remove(61, 2);
                    cigar = "61M2D17M";
                }
                var read = new BamAlignment
                {
                    Name = "r" + i, RefID = 0, Position = start, MapQuality = 60, CigarData = new CigarAlignment(cigar),
                    Bases = sequence, Qualities = Enumerable.Repeat((byte)30, sequence.Length).ToArray(),
                    MateRefID = -1, MatePosition = -1, TagData = new byte[0]
                };
                read.SetIsReverseStrand(i % 2 == 1);
                reads.Add(read);
            }
            var references = new List<GenomeMetadata.SequenceMetadata> { new GenomeMetadata.SequenceMetadata { Name = "chr1", Length = Reference.Length } };
            using (var writer = new BamWriter())
            {
                // The header's LN must agree with the 130-base reference in the list.
                writer.Open(path, "@SQ\tSN:chr1\tLN:130\n", references);
                for (int i = 0; i < reads.Count; i++)
                {
                    BamAlignment read = reads[i];
                    // WriteAlignment takes its argument by ref, so each read is first copied to a
                    // local.
                    writer.WriteAlignment(ref read);
                }
            }
        }

        [Fact]
        public void CallerWritesTheCallsWithFrequenciesAndFiltersIn026ReadableGenomeVcf()
        {
            string folder = Path.Combine(Path.GetTempPath(), "somatic-" + Path.GetRandomFileName());
            string genomeFolder = Path.Combine(folder, "Genome");
            string alignmentFolder = Path.Combine(folder, "Alignment");
            Directory.CreateDirectory(genomeFolder);
            Directory.CreateDirectory(alignmentFolder);
            File.WriteAllText(Path.Combine(genomeFolder, "genome.fa"), ">chr1\n" + Reference + "\n");
            // The interval spans all 130 positions, matching the 130 genome VCF records asserted
            // below.
            File.WriteAllText(Path.Combine(alignmentFolder, "Intervals_1.picard"), "chr1\t1\t130\n");
            WriteBam(Path.Combine(alignmentFolder, "Tumour_S1.bam"));

            // As AnalysisWorker.EvaluateSomaticSNPsAndIndels builds them for the amplicon workflow.
            string output;
            string result = Run(string.Format("-B \"{0}\" -g \"{1}\" -f 0.01 -fo False -b 20 -q 100 -c 10 -s 0.5 -a 20 -F 20 -gVCF True" +
                                              " -i true -PhaseSNPs true -MaxPhaseSNPLength 3 -r \"{2}\" -t 2", alignmentFolder, genomeFolder, folder), out output);

            Assert.Equal("0", result);
            string genomeVcf = Path.Combine(alignmentFolder, "Tumour_S1.genome.vcf");
            // ToDictionary throws on a repeated key, so each position and first-alternate pair
            // must occur once.
            var records = VcfReader.GetAllVariantsInFile(genomeVcf).ToDictionary(v => v.ReferencePosition + " " + v.VariantAlleles[0]);
            Assert.Equal(130, records.Count);
            Func<VcfVariant, string> summary = v => string.Join(" ", v.ReferenceAllele, v.Filters, v.Genotypes[0]["GT"], v.Genotypes[0]["VF"], v.InfoFields["DP"]);
            Assert.Equal(Reference[30] + " PASS 0/1 0.2000 100", summary(records["31 " + Other(Reference[30])]));
            // 30 insertion reads of 100 give 0.3000.
            Assert.Equal(Reference[50] + " PASS 0/1 0.3000 100", summary(records["51 " + Reference[50] + Other(Reference[50], Reference[51])]));
            // 25 deletion reads of 100 give 0.2500.
            Assert.Equal(Reference.Substring(70, 3) + " PASS 0/1 0.2500 100", summary(records["71 " + Reference[70]]));
            Assert.Equal(Reference.Substring(40, 2) + " PASS 0/1 0.1500 100", summary(records["41 " + Other(Reference[40]) + Other(Reference[41])]));
            Assert.Equal(Reference[60] + " SB 0/1 0.1200 100", summary(records["61 " + Other(Reference[60])]));
            // 3 of 5 reads give 0.6000, and the depth of 5 brings LowDP.
            Assert.Equal(Reference[100] + " LowDP 0/1 0.6000 5", summary(records["101 " + Other(Reference[100])]));
            Assert.Equal(Reference[19] + " PASS 0/0 0.0000 100", summary(records["20 ."]));
            // A reference position covered by only 5 reads gets LowDP and a no-call genotype.
            Assert.Equal(Reference[109] + " LowDP ./. 0.0000 5", summary(records["110 ."]));

            // What the worker does next: extract the variants, post-process and read the version.
            string variantsVcf = Path.Combine(alignmentFolder, "Tumour_S1.vcf");
            // Writes the variant records of the genome VCF into the file that post-processing
            // reads.
            Starling2Wrapper.ExtractVcfFromGenomeVcf(genomeVcf, variantsVcf);
            string processedVcf = Path.Combine(alignmentFolder, "Tumour_S1.unannotated.vcf");
            var filters = new VariantCallingFilterSettings();
            filters.SetDefaultVariantFilters(null, SupportedVariantCallers.SomaticVariantCaller, 30, 8);
            var genome = SequenceUtilities.GetGenomeMetadata(new[] { genomeFolder }, null, false, false, false)[0];
            VCFPostProcessor.PostProcessVCFFiles(new List<string> { variantsVcf }, new List<string> { processedVcf }, genome, filters);
            // All six calls survive post-processing with their filters kept, each classified by
            // type.
            Assert.Equal(new[] { "31 SNV PASS", "41 MNV PASS", "51 Indel PASS", "61 SNV SB", "71 Indel PASS", "101 SNV LowDP" },
                VcfReader.GetAllVariantsInFile(processedVcf).Select(v => v.ReferencePosition + " " + v.VarType + " " + v.Filters));
            // The version read back from the processed VCF must equal the caller's assembly
            // version.
            Assert.Equal(typeof(ApplicationOptions).Assembly.GetName().Version.ToString(),
                new SoftwareVersion(new Dictionary<string, string>()).GetVersion("somatic", processedVcf));
        }

        [Fact]
        public void ProgramPrintsItsVersionWithoutArgumentsAndFailsOnAMissingBamFolder()
        {
            string output;
            // With no arguments the program prints its version on standard output.
            Run("", out output);
            Assert.StartsWith("Version: " + typeof(ApplicationOptions).Assembly.GetName().Version, output);

            string result = Run("-B /no/such/folder -g /no/genome -gVCF True", out output);
            // Trim drops the trailing newline after the error text.
            Assert.Equal("1Error: BAM folder /no/such/folder not found", result.Trim());
        }

        [Fact]
        public void ProbePoolsCombineIntoOneGenomeVcfThatTheWorkerExtracts()
        {
            string folder = Path.Combine(Path.GetTempPath(), "combine-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            const string header = "##fileformat=VCFv4.1\n##reference=/genomes/hg19\n#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\tS\n";
            // Each row fills position, reference, alternate, filter, DP, GT, AD and SB. VF is
            // fixed at 0.1000 in every input.
            const string format = "chr1\t{0}\t.\t{1}\t{2}\t100\t{3}\tDP={4}\tGT:GQ:AD:VF:NL:SB\t{5}:100:{6}:0.1000:20:{7}\n";
            Func<string[][], string> vcf = rows => header + string.Concat(rows.Select(r => string.Format(format, r)));
            string poolA = Path.Combine(folder, "S_S1.genome.vcf"), poolB = Path.Combine(folder, "S_S2.genome.vcf");
            File.WriteAllText(poolA, vcf(new[]
            {
                new[] { "10", "A", "G", "PASS", "400", "0/1", "320,80", "0.0000" },   // in both pools
                new[] { "20", "C", "T", "PASS", "400", "0/1", "360,40", "0.0000" },   // B covers it but did not call it
                new[] { "30", "G", ".", "PASS", "400", "0/0", "400", "0.0000" },
                new[] { "40", "T", "A", "SB", "400", "0/1", "380,20", "0.9000" }      // B does not cover it
            }));
            File.WriteAllText(poolB, vcf(new[]
            {
                new[] { "10", "A", "G", "PASS", "600", "0/1", "480,120", "0.0000" },
                new[] { "20", "C", ".", "PASS", "600", "0/0", "600", "0.0000" },
                new[] { "30", "G", ".", "PASS", "100", "0/0", "100", "0.0000" }
            }));
            var settings = new SecondaryAnalysisWorkflow.VariantCallerSettings();
            settings.Filters.MinimumCoverageDepthEmitCutoff = 300;
            settings.Filters.MinimumQualityEmitCutoff = 20;
            var log = new List<string>();
            string combined = Path.Combine(folder, "S.genome.vcf");

            // As AmpliconDSWorker.CombineProbePoolVariantCalls calls it, then extracts the variants.
            CombineVCF.CombineProbePoolVcfFiles("S", combined, poolA, poolB, settings, new ApplicationOptions(), log.Add, log.Add);
            Starling2Wrapper.ExtractVcfFromGenomeVcf(combined, Path.Combine(folder, "S.vcf"));

            Func<VcfVariant, string> summary = v => string.Join(" ", v.ReferencePosition, v.VariantAlleles[0], v.Filters, v.InfoFields["DP"],
                v.Genotypes[0]["AD"], v.Genotypes[0]["VF"], v.Genotypes[0]["GT"]);
            // Depths and allele counts add across pools, and VF is recomputed from AD rather than
            // taken from the inputs. At 10, 800,200 of 1000 gives 0.2000. At 20, pool B's 600
            // reference reads join A's 360,40 for 40/1000 = 0.0400 and the PB filter. At 40,
            // covered only by A, 20/400 = 0.0500 and SB is kept.
            Assert.Equal(new[] { "10 G PASS 1000 800,200 0.2000 0/1", "20 T PB 1000 960,40 0.0400 0/1", "30 . PASS 500 500 0.0000 0/0", "40 A SB 400 380,20 0.0500 0/1" },
                VcfReader.GetAllVariantsInFile(combined).Select(summary));
            // The reference-only position 30 is left out of the extracted variants.
            Assert.Equal(new[] { 10, 20, 40 }, VcfReader.GetAllVariantsInFile(Path.Combine(folder, "S.vcf")).Select(v => v.ReferencePosition));
            Assert.Contains("##reference=/genomes/hg19", File.ReadLines(combined));
            // A single log line reports the three variant records.
            Assert.Equal(new[] { "Combined the probe pools of S: 3 variants in " + combined }, log);

            CombineVCF.CombineProbePoolVcfFiles("S", combined, poolA, Path.Combine(folder, "missing.genome.vcf"), settings, new ApplicationOptions(), log.Add, log.Add);
            // A missing pool file is reported through the error callback, starting "Error: probe
            // pool VCF", instead of throwing.
            Assert.StartsWith("Error: probe pool VCF", log.Last());
        }
    }
}
