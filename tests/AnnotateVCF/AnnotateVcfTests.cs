/*
 * Exercises AnnotateVCF.exe against a local annotation Server on a free port. The server reads a
 * small tab-separated table and offers one RefSeq collection. Each test writes its output under
 * the instance's folder and checks the annotated VCF records, the .ant file and its .ant.idx
 * index. Some runs go through IASWrapper.AnnotateVCFFile, as the workflow does; others start the
 * program directly through HelperProgram with --twopass, --source=binary, --reference or
 * --chunksize. Dispose stops the server before deleting the folder that holds the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using AnnotationService;
using EldeNo.Model;
using EldeNo.ServiceClient;
using Ralnedex.SecondaryAnalysis;
using SecondaryAnalysis.Tests.Helpers;
using Xunit;
using AnnotationCollection = EldeNo.ServiceClient.AnnotationCollection;

namespace SecondaryAnalysis.Tests.AnnotateVCF
{
    /// <summary>
    /// AnnotateVCF.exe against the annotation service stand-in, started here on a free port with
    /// one RefSeq collection (id 7, Ensembl GRCh37, which an hg19 reference matches) and a table
    /// that knows chr1:100 C>T and chr2:50 T>G, has a transcript for any variant at chr1:150 and
    /// knows another allele than the VCF's at chr1:200.
    /// </summary>
    public class AnnotateVcfTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "annotatevcf-" + Path.GetRandomFileName());
        private readonly string _input;
        private readonly Server _server;

        public AnnotateVcfTests()
        {
            Directory.CreateDirectory(_folder);
            // Columns are chromosome, position, reference, alleles, group, entry, and key=value
            // fields. "*" in the reference and alleles columns makes the chr1:150 row apply to any
            // variant there.
            var table = Path.Combine(_folder, "annotations.tsv");
            File.WriteAllLines(table, new[]
            {
                "# chromosome, position, reference, alleles, group, entry, fields",
                "chr1\t100\tC\tT\tPositional\tSite\tdbSNPID=rs123;AncestralAllele=C;AlleleFreq=20",
                "chr1\t100\tC\tT\tRefSeqTranscripts\tNM_0001\tHGNC=GENE1;Gene=GENE1;FeatureType=Transcript;CDSpos=4;Consequence=missense_variant;IsCanonical=true",
                "chr1\t100\tC\tT\tEnsemblTranscripts\tENST0001\tHGNC=GENE1;Consequence=missense_variant;IsCanonical=true",
                "chr1\t100\tC\tT\tRegulatory\tENSR0001\tConsequence=regulatory_region_variant",
                "chr1\t150\t*\t*\tRefSeqTranscripts\tNM_0001\tHGNC=GENE1;Gene=GENE1;FeatureType=Transcript;Consequence=intron_variant;IsCanonical=true",
                "chr1\t200\tG\tT\tPositional\tSite\tdbSNPID=rs7",
                "chr2\t50\tT\tG\tPositional\tSite\tdbSNPID=rs456;ConservedOverlap=yes"
            });
            // The ##reference line names hg19, which is how the run picks collection 7 when no
            // --reference is given.
            _input = Path.Combine(_folder, "S1.vcf");
            File.WriteAllLines(_input, new[]
            {
                "##fileformat=VCFv4.1",
                "##reference=/genomes/Homo_sapiens/UCSC/hg19/Sequence/WholeGenomeFasta",
                "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO\tFORMAT\tS1",
                "chr1\t100\t.\tC\tT\t50\tPASS\tDP=30\tGT\t0/1",
                "chr1\t150\t.\tA\tG\t50\tPASS\tDP=35\tGT\t0/1",
                "chr1\t200\t.\tG\tA\t50\tPASS\tDP=25\tGT\t0/1",
                "chr2\t50\t.\tT\tG\t50\tPASS\tDP=20\tGT\t1/1"
            });

            // Binding port 0 asks the system for a free port. The listener is stopped at once so
            // the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The collection's id 7 is what the .ant files are expected to record.
            var collection = new AnnotationCollection { Id = 7, Species = "Homo_sapiens", Provider = "Ensembl", ReferenceGenome = "GRCh37", Dataset = new AnnotationDataset { Version = "72.5" }, TranscriptSource = TranscriptSource.RefSeq };
            _server = new Server(new AnnotationTable(table), new List<AnnotationCollection> { collection });
            _server.Start(port);
        }

        /// <summary>
        /// xUnit calls this after each test. The server is stopped first because it was built over
        /// the table file inside the folder.
        /// </summary>
        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// chr1:100 takes rs123, AA=C and AF1000G=0.2000 from AlleleFreq=20. Its CSQT lists only
        /// NM_0001 because the collection is RefSeq, so the Ensembl row does not appear. chr1:200
        /// stays as it was, since the table knows G&gt;T there, not G&gt;A. chr2:50 gets rs456 and
        /// phastCons; its table row has no other field besides ConservedOverlap.
        /// </summary>
        private static readonly string[] AnnotatedRecords =
        {
            "chr1\t100\trs123\tC\tT\t50\tPASS\tDP=30;AA=C;AF1000G=0.2000;CSQR=ENSR0001|regulatory_region_variant;CSQT=GENE1|NM_0001|missense_variant\tGT\t0/1",
            "chr1\t150\t.\tA\tG\t50\tPASS\tDP=35;CSQT=GENE1|NM_0001|intron_variant\tGT\t0/1",
            "chr1\t200\t.\tG\tA\t50\tPASS\tDP=25\tGT\t0/1",
            "chr2\t50\trs456\tT\tG\t50\tPASS\tDP=20;phastCons\tGT\t1/1"
        };

        private static string[] Records(string vcf)
        {
            return File.ReadAllLines(vcf).Where(l => !l.StartsWith("#")).ToArray();
        }

        private static byte[] Md5(string path)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(File.ReadAllBytes(path));
        }

        /// <summary>
        /// As the workflow annotates through the service: IASWrapper runs AnnotateVCF.exe under mono
        /// with the uri and the sample sheet's annotation config.
        /// </summary>
        private List<string> AnnotateThroughWrapper(string output, string config, bool structural)
        {
            // Errors reach the list through the error handler, so an empty list is the wrapper's
            // success signal. The transcript source is "RefSeq", the uri is the server's, and the
            // structural flag passes straight through.
            var errors = new List<string>();
            IASWrapper.AnnotateVCFFile(_input, output, Path.Combine(_folder, "Logging"), config, "RefSeq", _server.BaseUrl, null, 60, 1, null,
                errors.Add, m => { }, false, null, structural);
            return errors;
        }

        [Fact]
        public void OnePassThroughTheWrapperAnnotatesKnownAndPredictedVariantsAndWritesAntAndIndex()
        {
            var config = Path.Combine(_folder, "onepass.config");
            // The config's appSettings set passes to 1.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"passes\" value=\"1\" /></appSettings></configuration>");
            var output = Path.Combine(_folder, "out", "S1.annotated.vcf");

            Assert.Empty(AnnotateThroughWrapper(output, config, false));

            var lines = File.ReadAllLines(output);
            Assert.Contains("##annotationcollectionversion=72.5", lines);
            Assert.Contains("##annotationserviceuri=" + _server.BaseUrl, lines);
            Assert.Equal(AnnotatedRecords, Records(output));
            // The index holds one line per chunk: the first variant of the chunk and its byte
            // offset, 40, which matches the 40-byte header ChunkedFile lays out.
            Assert.Equal(new[] { "chr1\t100\t40" }, File.ReadAllLines(output + ".ant.idx"));
            var ant = AntFile.Read(output + ".ant");
            Assert.Equal(7, ant.CollectionId);
            Assert.Equal(Md5(output), ant.VcfChecksum);
            // one pass writes its chunks as the temporary (protobuf) results
            Assert.Equal(new[]
            {
                "chr1:100 Positional(Site) RefSeqTranscripts(NM_0001) Regulatory(ENSR0001)",
                "chr1:150 RefSeqTranscripts(NM_0001)",
                "chr1:200 ",
                "chr2:50 Positional(Site)"
            }, ant.Chunks.Single().DeserializeFromProtoBuf().Select(r => r.Variant.Chromosome + ":" + r.Variant.Position + " " +
                string.Join(" ", r.Annotation.Select(g => g.Key + "(" + string.Join(",", g.Value.Keys) + ")"))));
        }

        [Fact]
        public void AConfigFileWithACommentIsRead()
        {
            var config = Path.Combine(_folder, "commented.config");
            // The XML comment sits before appSettings, and the passes setting must still be found
            // behind it.
            File.WriteAllText(config, "<configuration><!-- one pass --><appSettings><add key=\"passes\" value=\"1\" /></appSettings></configuration>");
            var output = Path.Combine(_folder, "out", "S1.annotated.vcf");
            Assert.Empty(AnnotateThroughWrapper(output, config, false));
            Assert.Equal(AnnotatedRecords, Records(output));
        }

        [Fact]
        public void TwoPassesMergeKnownAndNovelVariantsInInputOrderIntoTheAntLayout()
        {
            var output = Path.Combine(_folder, "out", "S1.annotated.vcf");
            string log;

            // No config is given; --twopass selects the two-pass mode, and exit code 0 is
            // expected.
            Assert.Equal(0, HelperProgram.Run("AnnotateVCF.exe", string.Format("--input={0} --output={1} --uri={2} --twopass", _input, output, _server.BaseUrl), out log));

            Assert.Equal(AnnotatedRecords, Records(output));
            Assert.Equal(new[] { "chr1\t100\t40" }, File.ReadAllLines(output + ".ant.idx"));
            var ant = AntFile.Read(output + ".ant");
            Assert.Equal(7, ant.CollectionId);
            Assert.Equal(Md5(output), ant.VcfChecksum);
            Assert.Equal(new byte[16], ant.GvcfChecksum);
            // Unlike one pass, the chunk here is in the .ant layout that AntFile.Describe renders:
            // the four variants in input order, joined by "; ".
            Assert.Equal(new[]
            {
                "chr1:100 C>T Positional(Site) RefSeq(NM_0001) Regulatory(ENSR0001); chr1:150 A>G RefSeq(NM_0001); chr1:200 G>A ; chr2:50 T>G Positional(Site)"
            }, ant.Chunks.Select(AntFile.Describe));
            // the passes' files are gone
            Assert.Equal(new[] { "S1.annotated.vcf", "S1.annotated.vcf.ant", "S1.annotated.vcf.ant.idx" },
                Directory.GetFiles(Path.GetDirectoryName(output)).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void StructuralCallsThroughTheWrapperGetTheirGeneIds()
        {
            var output = Path.Combine(_folder, "S1.sv.vcf");

            Assert.Empty(AnnotateThroughWrapper(output, null, true));

            // Field 7 is INFO. chr1:100 and chr1:150 match the canonical NM_0001 row, whose Gene
            // is GENE1; the other two records get no gene id.
            Assert.Equal(new[] { "DP=30;refseq_gene_id=GENE1", "DP=35;refseq_gene_id=GENE1", "DP=25", "DP=20" },
                Records(output).Select(r => r.Split('\t')[7]));
        }

        /// <summary>A chunked results file: a 40-byte header, then the chunk after its length.</summary>
        private string ChunkedFile(string name, byte[] chunk)
        {
            var path = Path.Combine(_folder, name);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // The header is all zero bytes; the chunk's length follows as a 4-byte
                // little-endian Int32 from BinaryWriter.
                writer.Write(new byte[40]);
                writer.Write(chunk.Length);
                writer.Write(chunk);
            }
            return path;
        }

        [Fact]
        public void BinaryModeComparesAProtobufFileWithABinaryFileOfTheSameResults()
        {
            // The same one-result list is serialized as protobuf and as binary, and each is
            // wrapped as a chunked file so the program can compare chunk 0 of both.
            var results = new List<AnnotationResult> { new AnnotationResult { Variant = new Variant { Chromosome = "chr1", Position = 100, ReferenceAllele = "C", VariantAlleles = "T" } } };
            results[0].Annotation[AnnotationGroupName.Positional] = new Dictionary<string, Dictionary<string, string>> { { "Site", new Dictionary<string, string> { { "dbSNPID", "rs123" } } } };
            string log;

            Assert.Equal(0, HelperProgram.Run("AnnotateVCF.exe", string.Format("--source=binary --input={0} --output={1}",
                ChunkedFile("results.protobuf", results.SerializeToProtoBuf()), ChunkedFile("results.binary", results.SerializeToBinary())), out log));
            Assert.Contains("chunks 0 contain the same information", log);
            Assert.DoesNotContain("different variants", log);
        }

        [Fact]
        public void NoMatchingCollectionAndTooLargeChunksGiveTheirExitCodesAndNoOutput()
        {
            var output = Path.Combine(_folder, "out", "S1.annotated.vcf");
            string log;

            // The --reference option overrides the VCF's hg19 line; its mm10 path matches no
            // collection, so the run exits with 1 and the message lists the species, provider and
            // version read from the path, in lower case.
            Assert.Equal(1, HelperProgram.Run("AnnotateVCF.exe", string.Format("--input={0} --output={1} --uri={2} --reference=/genomes/Mus_musculus/UCSC/mm10/Sequence/WholeGenomeFasta", _input, output, _server.BaseUrl), out log));
            Assert.Contains("No annotation collection matches the specified reference genome: species mus_musculus, provider ucsc, version mm10", log);
            // One variant more than the server's per-request maximum gives exit code 255.
            Assert.Equal(255, HelperProgram.Run("AnnotateVCF.exe", string.Format("--input={0} --output={1} --uri={2} --chunksize={3}", _input, output, _server.BaseUrl, Server.MaxVariantsPerRequest + 1), out log));
            Assert.Contains("larger than maximum allowed by server: " + Server.MaxVariantsPerRequest, log);
            // Neither failed run leaves any file in the output folder.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(output)));
        }
    }
}
