/*
 * Writes sample sheets into a throwaway run folder and loads them through SampleSheet. The checks
 * cover settings lookup, manifest and genome paths, sample rows, per-lane index keys, protobuf
 * cloning and the one-row-per-lane legacy output. It also checks how faulty sheets are reported,
 * by returning null through an error handler, by throwing, or by text added to a report. Each test
 * instance has its own folder, removed by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ProtoBuf;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.SequencingFiles
{
    public class SampleSheetTests : IDisposable
    {
        private readonly string _runFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sheet" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_runFolder, true);
        }

        private string WriteSheet(params string[] lines)
        {
            // Every call writes to the same SampleSheet.csv and replaces the earlier sheet.
            string path = Path.Combine(_runFolder, "SampleSheet.csv");
            File.WriteAllLines(path, lines);
            return path;
        }

        // Laid out as the module's sample sheet writer writes it: two samples, each amplified with
        // probe pool A and B, so one sample name on two rows.
        private string WritePairedSheet()
        {
            // The RunInfo.xml beside the sheet gives LaneCount 2, which is where the samples' two
            // lanes come from.
            File.WriteAllText(Path.Combine(_runFolder, "RunInfo.xml"),
                "<RunInfo><Run Id=\"R\" Number=\"1\"><FlowcellLayout LaneCount=\"2\" /></Run></RunInfo>");
            return WriteSheet(
                "[Header],,,",
                "Local Run Manager Analysis Id,7",
                "Experiment Name,Exp 1",
                "Workflow,Amplicon - DS",
                "",
                "[Manifests]",
                "A,PoolA.txt",
                "B,PoolB.txt",
                "",
                "[Reads]",
                "151",
                "151",
                "",
                "[Settings]",
                "FastqInput,UseExisting",
                "variantannotation,MARS",
                "CustomAmpliconAlignerMaxIndelSize,30",
                "PseudoCount,0.25",
                "StitchReads,yes",
                "",
                "[Data]",
                "Sample_ID,Description,index,I7_Index_ID,index2,I5_Index_ID,Sample_Project,Manifest,GenomeFolder,Control",
                "S1,,ACGTAC,A01,TTGGCC,B01,Proj,A,Homo_sapiens\\UCSC\\hg19\\Sequence\\WholeGenomeFasta,false",
                "S1,,CATGCA,A02,TTGGCC,B01,Proj,B,Homo_sapiens\\UCSC\\hg19\\Sequence\\WholeGenomeFasta,false",
                "S2,\"ctrl, pool A\",GGTTAA,A03,TTGGCC,B01,Proj,A,/genomes/mm10,true",
                "S2,\"ctrl, pool B\",AACCGG,A04,TTGGCC,B01,Proj,B,/genomes/mm10,true",
                ",,,,,,,,,");
        }

        [Fact]
        public void PairedAmpliconSheetLoadsAsTheWorkflowReadsIt()
        {
            // The trailing all-empty data row does not become a fifth sample.
            SampleSheet sheet = SampleSheet.LoadSampleSheetWithRename(WritePairedSheet(), true);

            Assert.Equal("Amplicon - DS", sheet.WorkflowType);
            Assert.Equal("useexisting", sheet.Settings["FastqInput"].ToLowerInvariant());
            // Setting names match regardless of case, and a missing setting gives null.
            Assert.Equal("MARS", sheet.GetStringSetting("VariantAnnotation"));
            Assert.Null(sheet.GetStringSetting("adapter"));
            int indelSize;
            float pseudoCount;
            bool stitch;
            Assert.True(sheet.GetIntegerSetting("customampliconalignermaxindelsize", out indelSize));
            Assert.Equal(30, indelSize);
            Assert.True(sheet.GetFloatSetting("pseudocount", out pseudoCount));
            Assert.Equal(0.25f, pseudoCount);
            Assert.True(sheet.GetBooleanSetting("stitchreads", out stitch));
            Assert.True(stitch);
            // A missing key gives false rather than an exception.
            Assert.False(sheet.GetBooleanSetting("callcnv", out stitch));

            // Manifest entries resolve to full paths in the run folder, in A then B order.
            Assert.Equal(new[] { Path.Combine(_runFolder, "PoolA.txt"), Path.Combine(_runFolder, "PoolB.txt") }, sheet.Manifests);
            Assert.Equal(4, sheet.Samples.Count);
            Assert.Equal(new[] { 1, 2, 3, 4 }, sheet.Samples.Select(s => s.Index));
            Assert.Equal(new[] { "S1", "S1", "S2", "S2" }, sheet.Samples.Select(s => s.Name));
            // Each row's Manifest letter picks its pool, so the two rows of a sample point to
            // different manifests.
            Assert.Equal(new[] { 0, 1, 0, 1 }, sheet.Samples.Select(s => sheet.Manifests.IndexOf(s.ManifestFileName)));
            // SampleColumns is keyed by the lower-cased header, while Data keeps the header's own
            // case.
            Assert.True(sheet.SampleColumns.ContainsKey("control"));
            Assert.Equal("true", sheet.Samples[3].Data["Control"]);
            Assert.Equal("ctrl, pool B", sheet.Samples[3].Data["Description"]);

            // Both lanes of the run folder, with the sample's "index|index2".
            SampleSheet.Sample second = sheet.Samples[1];
            Assert.Equal(new List<string> { _runFolder }, sheet.GetSourceRunFolders());
            Assert.Equal(new[] { 1, 2 }, second.GetLanesForRunFolder(_runFolder));
            // Keys are "folder|lane", and values are "index|index2".
            Assert.Equal("CATGCA|TTGGCC", second.RunFoldersAndLanes[_runFolder + "|2"]);
            Assert.Equal(sheet.Samples, sheet.GetSamples(_runFolder, 2));

            // Genomes are numbered by first appearance: the hg19 path is 1 and /genomes/mm10 is 2.
            Assert.Equal(new[] { 1, 1, 2, 2 }, sheet.Samples.Select(s => s.GenomeNumber));
            // The relative path is joined to the base folder, while the rooted /genomes/mm10 stays
            // as it is, as Path.Combine does with a rooted second part.
            Assert.Equal(new[] { Path.Combine("/genomes", "Homo_sapiens\\UCSC\\hg19\\Sequence\\WholeGenomeFasta"), "/genomes/mm10" },
                sheet.GetGenomes("/genomes"));
            Assert.Equal(2, sheet.SamplesByGenome[2].Count);

            // The FASTQ job hands the samples to BuildFASTQ through protobuf.
            SampleSheet.Sample copy = Serializer.DeepClone(second);
            Assert.Equal(second.RunFoldersAndLanes, copy.RunFoldersAndLanes);
            Assert.Equal(second.ManifestFileName, copy.ManifestFileName);

            // The older aligner's sheet: one row per lane, indexes joined by '-'.
            foreach (SampleSheet.Sample sample in sheet.Samples)
                sample.WholeGenomeFastaPath = sample.GenomeNumber == 1 ? "/g/hg19/genome.fa" : "/g/mm10/genome.fa";
            // Only samples whose whole-genome FASTA matches the one given, here both S2 rows, are
            // written, each once per lane. The Description column carries the sample name.
            string legacy = Path.Combine(_runFolder, "legacy.csv");
            SampleSheet.SaveLegacySampleSheet(sheet, _runFolder, "FC1", "/g/mm10", legacy, false, "/g/mm10/genome.fa");
            Assert.Equal(new[]
            {
                "FCID,Lane,SampleID,SampleRef,Index,Description,Control,Recipe,Operator,SampleProject",
                "FC1,1,S2,/g/mm10,GGTTAA-TTGGCC,S2,N,,,",
                "FC1,2,S2,/g/mm10,GGTTAA-TTGGCC,S2,N,,,",
                "FC1,1,S2,/g/mm10,AACCGG-TTGGCC,S2,N,,,",
                "FC1,2,S2,/g/mm10,AACCGG-TTGGCC,S2,N,,,"
            }, File.ReadAllLines(legacy));
        }

        [Fact]
        public void SheetFaultsAreReported()
        {
            // No samples: rejected when samples are required, through the error handler.
            string empty = WriteSheet("[Header]", "Workflow,Resequencing", "[Data]", "Sample_ID,Sample_Name");
            var errors = new List<string>();
            // No data rows with samples required: null comes back, and exactly one message reaches
            // the handler.
            Assert.Null(SampleSheet.LoadSampleSheetWithRename(empty, typeof(SampleSheet.Sample), true, typeof(SampleSheet), errors.Add, null));
            Assert.Single(errors);
            Assert.NotNull(SampleSheet.LoadSampleSheetWithRename(empty, false));

            // The data header has no Sample_ID column, so loading throws.
            Assert.Throws<ApplicationException>(() => SampleSheet.LoadSampleSheetWithRename(WriteSheet("[Data]", "Name,index", "a,ACGT"), true));

            SampleSheet sheet = SampleSheet.LoadSampleSheetWithRename(WriteSheet(
                "[Manifests]", "A,PoolA.txt", "[Settings]", "stitchreads,maybe", "qualityscoretrim,2.5",
                "[Data]", "Sample_ID,Sample_Name,Manifest,GenomeFolder", "X1,Named,C,/no/such/genome"), true);
            bool flag;
            int number;
            // "maybe" is not a boolean and "2.5" is not an integer, so both lookups throw instead
            // of returning false.
            Assert.Throws<ApplicationException>(() => sheet.GetBooleanSetting("stitchreads", out flag));
            Assert.Throws<ApplicationException>(() => sheet.GetIntegerSetting("qualityscoretrim", out number));
            // Sample_Name gives the name, not Sample_ID.
            Assert.Equal("Named", sheet.Samples[0].Name);
            var report = new StringBuilder();
            // Both checks append to the same report: manifest 'C' is not declared, PoolA.txt is
            // not in the run folder, and the genome folder does not exist.
            sheet.CheckManifestSettings(report, _runFolder);
            sheet.CheckGenomePaths(report, null);
            string text = report.ToString();
            Assert.Contains("'C'", text);
            Assert.Contains("PoolA.txt not found", text);
            Assert.Contains("/no/such/genome not found", text);
        }
    }
}
