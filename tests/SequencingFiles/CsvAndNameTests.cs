/*
 * Checks that a CSV line holding a comma and quotes reads back intact, and that the name and
 * sequence helpers give the expected strings.
 */
using System;
using System.IO;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.SequencingFiles
{
    public class CsvAndNameTests
    {
        [Fact]
        public void ReportLinesReadBackAndNamesSuitFiles()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllLines(path, new[] { CSVWriter.GetLine("Metric", "Sample"), CSVWriter.GetLine("Note: a, \"b\"", "1"), "" });
                var rows = CSVReader.ParseCSVReportFile(path, true);
                Assert.Single(rows);
                Assert.Equal(new[] { "Note: a, \"b\"", "1" }, rows[0]);
                // The true argument drops the first line as a header; the blank last line is not
                // counted as a row either way.
                Assert.Equal(2, CSVReader.ParseCSVReportFile(path).Count);
            }
            finally
            {
                File.Delete(path);
            }

            // Space, underscore and slash each become '-'.
            Assert.Equal("Sample-1-A-b", FileCommon.GetStrictFilenameFriendlyName("Sample 1_A/b"));
            // Here '*' and ':' become '_' while the hyphen stays.
            Assert.Equal("HLA-A_01_01", FileCommon.GetChromosomeFilenameFriendlyName("HLA-A*01:01"));
            Assert.Equal(Path.Combine("out", "x.sorted"), FileCommon.GetPathWithoutExtension(Path.Combine("out", "x.sorted.bam")));
            // Case is kept, and 'n' passes through unchanged.
            Assert.Equal("ACCGTn", SequenceUtilities.GetReverseComplement("nACGGT"));
            Assert.Equal("TGCa", SequenceUtilities.GetComplement("ACGt"));
        }
    }
}
