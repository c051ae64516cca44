/*
 * Runs BuildFASTQ.exe on a one-tile run made by RunFolderBuilder, and checks the read 1 FASTQ
 * files it writes for each sample. BuildFastq writes the run and lets the test change it. It then
 * adds a sample sheet of two indexed samples and a demultiplex file that assigns the clusters.
 * Finally it serializes GenerateFastqFilesArguments with protobuf, runs the program and reads the
 * outputs back. The last test checks the error exit when no paths are given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Isis.Shared;
using ProtoBuf;
using Ralnedex.SecondaryAnalysis;
using SecondaryAnalysis.Tests.Helpers;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.HelperPrograms
{
    public class BuildFastqTests
    {
        /// <summary>
        /// Builds the read 1 FASTQ files of a one-tile run after changeRun has had its say, and
        /// returns their folder.
        /// </summary>
        private static string BuildFastq(Action<string> changeRun, out GenerateFastqFilesOutputs outputs)
        {
            var run = Path.Combine(Path.GetTempPath(), "buildfastq-" + Path.GetRandomFileName());
            // 8 cycles of read 1, then a 6-cycle index read; the fourth cluster fails the filter.
            RunFolderBuilder.Write(run, new[] { 8, 6 }, new[] { false, true },
                new[] { "ACGTACGTACGTAC", "TTTTGGGGACGTAC", "GATTACAACATGCA", "CCCCAAAACATGCA" }, new[] { true, true, true, false });
            // changeRun runs before the sample sheet and demultiplex file are written, so a test
            // can overwrite run files such as the filter file.
            changeRun(run);
            File.WriteAllText(Path.Combine(run, "SampleSheet.csv"),
                "[Header]\nWorkflow,Amplicon - DS\n[Data]\nSample_ID,Sample_Name,index\nS1,S1,ACGTAC\nS2,S2,CATGCA\n");
            var baseCalls = Path.Combine(run, IsisFilePaths.FastqSubFolderPath());
            // This holds one sample number per cluster: the first two clusters go to sample 1 and
            // the last two to sample 2.
            FileHelper.SaveDemultiplexFile(new ushort[] { 1, 1, 2, 2 }, IsisFilePaths.DemuxFilePath(run, 1, 1101, 1));
            var arguments = new GenerateFastqFilesArguments(1, "R1", 1, 8, null, new List<string>(), false, true, run, run, false,
                FastqConfig.GetFromIsisConfig(new IsisConfiguration()))
            {
                RTARunInfo = RunInfo.Load(Path.Combine(run, "RunInfo.xml")),
                BaseCallsFolder = baseCalls,
                MinimumTrimmedReadLength = 4,
                LimitTileNumbers = new List<int> { 1101 }
            };
            var input = Path.Combine(run, "BuildFastqInput.0.xml");
            var outputPath = Path.Combine(run, "BuildFastqOutput.0.xml");
            using (var stream = File.Create(input)) Serializer.Serialize(stream, arguments);

            string console;
            Assert.Equal(0, HelperProgram.Run("BuildFASTQ.exe", string.Format("\"{0}\" \"{1}\"", input, outputPath), out console));

            using (var stream = File.OpenRead(outputPath)) outputs = Serializer.Deserialize<GenerateFastqFilesOutputs>(stream);
            // The error messages and console output become the failure message.
            Assert.False(outputs.FatalError, string.Join("\n", outputs.ErrorMessages) + console);
            return baseCalls;
        }

        [Fact]
        public void BaseCallsOfOneTileBecomeAFastqPerSampleAndRead()
        {
            GenerateFastqFilesOutputs outputs;
            var baseCalls = BuildFastq(run => { }, out outputs);
            // 24 bases are three passing clusters times 8 read 1 cycles; the filtered fourth
            // cluster is not written.
            Assert.Equal(24, outputs.TotalBases);
            // Sample 1 gets the first 8 bases of clusters 1 and 2.
            Assert.Equal(ReadFastq(Path.Combine(baseCalls, "S1_S1_L001_R1_001.fastq.gz")), new[] { "ACGTACGT", "TTTTGGGG" });
            // Sample 2 gets only cluster 3, because cluster 4 fails the filter.
            Assert.Equal(ReadFastq(Path.Combine(baseCalls, "S2_S2_L001_R1_001.fastq.gz")), new[] { "GATTACAA" });
        }

        [Fact]
        public void AFilterFileThatDisagreesWithTheClusterCountIsDropped()
        {
            // Three flags for four clusters: the flags are dropped and every cluster passes.
            GenerateFastqFilesOutputs outputs;
            var baseCalls = BuildFastq(run =>
            {
                // This file replaces the filter file that RunFolderBuilder wrote for lane 1, tile
                // 1101.
                using (var writer = new BinaryWriter(File.Create(Path.Combine(run, "Data", "Intensities", "BaseCalls", "L001", "s_1_1101.filter"))))
                {
                    // The file holds three unsigned integers and then three flag bytes, one fewer
                    // than the tile's four clusters.
                    writer.Write(0u); writer.Write(3u); writer.Write(3u); writer.Write(new byte[] { 1, 1, 0 });
                }
            }, out outputs);
            // Cluster 4, which the builder's flags filter out, now appears in sample 2.
            Assert.Equal(ReadFastq(Path.Combine(baseCalls, "S2_S2_L001_R1_001.fastq.gz")), new[] { "GATTACAA", "CCCCAAAA" });
        }

        [Fact]
        public void WithoutItsTwoPathsBuildFastqStopsWithAnError()
        {
            string console;
            // With neither path given, the program exits with 255.
            Assert.Equal(255, HelperProgram.Run("BuildFASTQ.exe", "", out console));
            Assert.Contains("* Error: Input and output file paths not specified.", console);
        }

        private static string[] ReadFastq(string path)
        {
            var bases = new List<string>();
            var reader = new FastqReader(path);
            // Entries are read until GetNextFastqEntry returns false, and only the bases are kept.
            var read = new BoltRead();
            while (reader.GetNextFastqEntry(ref read)) bases.Add(read.Bases);
            reader.Close();
            return bases.ToArray();
        }
    }
}
