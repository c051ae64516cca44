/*
 * Runs the annotator end to end against a local packed database. The constructor writes a
 * one-record chr1.adb and a four-record VCF into a fresh temp folder. Each test then either calls
 * LocalIASWrapper through reflection or starts Annotate.exe under mono through RunAnnotate. It
 * checks the output VCF's records and headers and the .ant file written beside it. Records strips
 * header lines so record lists compare directly, and Md5 hashes whole files to match the checksums
 * the .ant file stores. xUnit builds a new instance for each test, so each test gets its own
 * folder and database, and the last test can append to its copy without touching the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using EldeNo.DataAccess.File;
using EldeNo.Model;
using EldeNo.Model.Mappers;
using Ralnedex.Annotator.Model;
using Ralnedex.SecondaryAnalysis;
using SecondaryAnalysis.Tests.Helpers;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.Annotate
{
    /// <summary>
    /// A database of one chr1 record (C>T at 100: dbSNP id, frequencies, a canonical RefSeq
    /// transcript and a regulatory feature), packed by the product's own mapper and serializer into
    /// &lt;database&gt;/72.5/refseq/chr1.adb, where FileAnnotationRepository reads it. The VCF holds
    /// that SNV, an SNV the database lacks, an SNV on chr2 (no .adb) and a reference call.
    /// </summary>
    public class AnnotateTests
    {
        /// <summary>
        /// A random name per instance keeps the tests' folders apart.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "annotate-" + Path.GetRandomFileName());
        private readonly string _database;
        private readonly string _input;

        public AnnotateTests()
        {
            _database = Path.Combine(_folder, "IAS");
            Directory.CreateDirectory(Path.Combine(_database, "72.5", "refseq"));
            // The tab-separated line that VepMappers parses. Its transcript column holds NM_0001
            // next to GENE1 and 101, and its regulatory column holds ENSR0001. The expected INFO
            // strings and chunk descriptions below come from these values.
            var vep = "chr1\t100\t100\trs123\tC\tT\tGENE1\t.\tC\t12.5\tT\t20\t.\t.\t.\t.\t.\t.\tyes\t.\t.\t" +
                      "T|101|NM_0001|Transcript|missense_variant|4|4|2|R/W|Cgg/Tgg|rs123|1/1||GENE1||||||YES\t.\t" +
                      "T||ENSR0001|RegulatoryFeature|regulatory_region_variant\t.\t1";
            // Exactly one record goes into the file. The tests below expect chr1:200 to find
            // nothing here and chr2 to have no .adb at all.
            using (var writer = new BinaryWriter(File.Create(Path.Combine(_database, "72.5", "refseq", "chr1.adb"))))
                VepMappers.VepLineToVepAnnotationRecord(vep).ToModel(TranscriptSource.RefSeq).Write(writer);

            // The chr1:200 record carries the ID list rs9;x1 and the DB flag. The wrapper test
            // expects both the rs9 entry and the flag to be gone, because the database has no
            // record at that position.
            _input = Path.Combine(_folder, "S1.vcf");
            File.WriteAllLines(_input, new[]
            {
                "##fileformat=VCFv4.1",
                "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\tS1",
                "chr1\t100\t.\tC\tT\t50\tPASS\tDP=30\tGT\t0/1",
                "chr1\t200\trs9;x1\tG\tA\t50\tPASS\tDP=25;DB\tGT\t0/1",
                "chr1\t300\t.\tA\t.\t.\tPASS\tDP=40\tGT\t0/0",
                "chr2\t50\t.\tT\tG\t50\tPASS\tDP=20\tGT\t1/1"
            });
        }

        /// <summary>
        /// The INFO expected for chr1:100 after annotation: the input's DP=30 stays first and the
        /// database's keys follow. Two tests share it.
        /// </summary>
        private const string AnnotatedInfo = "DP=30;AA=C;AF1000G=0.2000;GMAF=T|0.1250;phastCons;CSQR=ENSR0001|regulatory_region_variant;CSQT=GENE1|NM_0001|missense_variant";

        private static string AnnotateExe
        {
            get { return Path.Combine(Utilities.GetAssemblyFolder(typeof(Utilities)), "Annotate.exe"); }
        }

        private static int RunAnnotate(params string[] arguments)
        {
            // The executable path is quoted. The arguments are joined with single spaces.
            var start = new ProcessStartInfo(Utilities.GetMonoPath(), "\"" + AnnotateExe + "\" " + string.Join(" ", arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Both redirected streams are drained in the background, so the child never blocks
                // on a full pipe while WaitForExit waits.
                process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEndAsync();
                // The wait is one minute. A process still running is killed before the assertion
                // fails, so no stray Annotate outlives the test.
                var exited = process.WaitForExit(60000);
                if (!exited) process.Kill();
                Assert.True(exited, "Annotate did not finish");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Drops the ## meta lines and the #CHROM column header, leaving only data records.
        /// </summary>
        private static string[] Records(IEnumerable<string> lines)
        {
            return lines.Where(l => !l.StartsWith("#")).ToArray();
        }

        /// <summary>
        /// Hashes the whole file, in the form the .ant file's checksum fields are compared against.
        /// </summary>
        private static byte[] Md5(string path)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(File.ReadAllBytes(path));
        }

        [Fact]
        public void LocalIasWrapperAnnotatesTheVcfFromTheDatabaseAndWritesTheAntFile()
        {
            var output = Path.Combine(_folder, "S1.annotated.vcf");
            var errors = new List<string>();
            // The wrapper is found by name in the assembly that holds Utilities and is created
            // through Activator, so the test needs no compile-time reference to it.
            var wrapperType = typeof(Utilities).Assembly.GetType("Ralnedex.SecondaryAnalysis.LocalIASWrapper");
            // The first handler collects errors for the Assert.Empty below; the second discards
            // other messages.
            var wrapper = Activator.CreateInstance(wrapperType, new ErrorHandler(errors.Add), new ErrorHandler(m => { }), null, IsisConfiguration.GetConfiguration());
            // Among the arguments are the input and output lists, a logging folder, the transcript
            // source "refseq", the database folder and the version "72.5", which must match the
            // folder the constructor created.
            wrapperType.GetMethod("AnnotateVCFFiles").Invoke(wrapper, new object[]
            {
                new List<string> { _input }, new List<string> { output }, null, Path.Combine(_folder, "Logging"), "refseq", _database, "72.5", false
            });

            Assert.Empty(errors);
            var lines = File.ReadAllLines(output);
            Assert.Contains("##annotationcollectionversion=72.5", lines);
            Assert.Contains(lines, l => l.StartsWith("##INFO=<ID=CSQT,") && l.Contains("VEP version 72. Transcript source: refseq."));
            // chr1:200 loses rs9 and DB. The reference call and the chr2 record pass through
            // unchanged.
            Assert.Equal(new[]
            {
                "chr1\t100\trs123\tC\tT\t50\tPASS\t" + AnnotatedInfo + "\tGT\t0/1",
                "chr1\t200\tx1\tG\tA\t50\tPASS\tDP=25\tGT\t0/1",
                "chr1\t300\t.\tA\t.\t.\tPASS\tDP=40\tGT\t0/0",
                "chr2\t50\t.\tT\tG\t50\tPASS\tDP=20\tGT\t1/1"
            }, Records(lines));

            var ant = AntFile.Read(output + ".ant");
            // A local database run records collection id 0, whereas the service run in
            // AnnotateVcfTests records 7.
            Assert.Equal(0, ant.CollectionId);
            Assert.Equal(Md5(output), ant.VcfChecksum);
            // Sixteen zero bytes, the length of an MD5 hash, because this run writes no genome
            // file.
            Assert.Equal(new byte[16], ant.GvcfChecksum);
            // Only three chunks are expected: the reference call at chr1:300 gets none, while the
            // two unannotated variants still get empty ones.
            Assert.Equal(new[]
            {
                "chr1:100 C>T Positional(Site,Allelic) Regulatory(ENSR0001) RefSeq(NM_0001)",
                "chr1:200 G>A ",
                "chr2:50 T>G "
            }, ant.Chunks.Select(AntFile.Describe));
        }

        [Fact]
        public void OutputVcfWritesEveryRecordCompressedAndTheVariantsAlone()
        {
            var genomeVcf = Path.Combine(_folder, "out", "S1.genome.vcf.gz");
            var variantsVcf = Path.Combine(_folder, "out", "S1.vcf");

            // --output receives the compressed file holding every record; --outputVCF receives a
            // plain file holding the variants only.
            Assert.Equal(0, RunAnnotate("--input=" + _input, "--output=" + genomeVcf, "--outputVCF=" + variantsVcf, "--database=" + _database));

            var genomeRecords = Records(VcfLines(genomeVcf));
            Assert.Equal(4, genomeRecords.Length);
            Assert.Equal("chr1\t300\t.\tA\t.\t.\tPASS\tDP=40\tGT\t0/0", genomeRecords[2]);
            var variantRecords = Records(File.ReadAllLines(variantsVcf));
            // The variants file is the genome file minus the reference call at index 2, with
            // identical record text.
            Assert.Equal(new[] { genomeRecords[0], genomeRecords[1], genomeRecords[3] }, variantRecords);
            Assert.Contains(AnnotatedInfo, variantRecords[0]);

            // The .ant file sits beside the genome file and holds both checksums, one for each
            // output.
            var ant = AntFile.Read(genomeVcf + ".ant");
            Assert.Equal(3, ant.Chunks.Count);
            Assert.Equal(Md5(variantsVcf), ant.VcfChecksum);
            Assert.Equal(Md5(genomeVcf), ant.GvcfChecksum);
        }

        [Fact]
        public void StructuralRunTagsACallWithItsCanonicalTranscriptsGene()
        {
            var output = Path.Combine(_folder, "S1.structural.vcf");
            Assert.Equal(0, RunAnnotate("--input=" + _input, "--output=" + output, "--database=" + _database, "--structural"));
            // With --structural the record gets only refseq_gene_id, here 101, the value beside
            // NM_0001 in the database line. It gets no ID or other annotation keys.
            Assert.Equal("chr1\t100\t.\tC\tT\t50\tPASS\tDP=30;refseq_gene_id=101\tGT\t0/1", Records(File.ReadAllLines(output))[0]);
        }

        /// <summary>
        /// Reads a bgzip-compressed VCF through GzipReader until ReadLine returns null. The list is
        /// built fully before the reader is disposed.
        /// </summary>
        private static IEnumerable<string> VcfLines(string bgzipPath)
        {
            using (var reader = new GzipReader(bgzipPath))
            {
                var lines = new List<string>();
                string line;
                while ((line = reader.ReadLine()) != null)
                    lines.Add(line);
                return lines;
            }
        }

        [Fact]
        public void MissingDatabaseFolderAndMissingInputGiveTheirExitCodes()
        {
            // A database folder that does not exist gives exit code 1. A run without --input gives
            // 255.
            Assert.Equal(1, RunAnnotate("--input=" + _input, "--database=" + Path.Combine(_folder, "missing")));
            Assert.Equal(255, RunAnnotate("--database=" + _database));

            // A cut-off record after the real one fails the run instead of hanging it.
            using (var stream = new FileStream(Path.Combine(_database, "72.5", "refseq", "chr1.adb"), FileMode.Append))
                stream.Write(new byte[] { 4, (byte)'c', (byte)'h' }, 0, 3);
            // The bytes appended after the real record must make the run exit with 1.
            Assert.Equal(1, RunAnnotate("--input=" + _input, "--output=" + Path.Combine(_folder, "damaged.vcf"), "--database=" + _database));
        }
    }
}
