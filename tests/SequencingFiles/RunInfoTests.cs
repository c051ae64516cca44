/*
 * Loads a made-up RunInfo.xml with four reads, two of them index reads, and checks the run's
 * identifiers, reads and flowcell layout. It also checks how a read's start and end cycles bound
 * its used cycle count.
 */
using System;
using System.IO;
using System.Linq;
using SequencingFiles;
using Xunit;

namespace SecondaryAnalysis.Tests.SequencingFiles
{
    public class RunInfoTests
    {
        [Fact]
        public void MadeUpRunInfoGivesRunReadsAndLayout()
        {
            // A GUID in the name keeps parallel runs from sharing the file.
            string path = Path.Combine(Path.GetTempPath(), "RunInfo" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path,
@"<?xml version=""1.0""?>
<RunInfo xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" Version=""2"">
  <Run Id=""240101_M01234_0042_000000000-ABCDE"" Number=""42"">
    <Flowcell>000000000-ABCDE</Flowcell>
    <Instrument>M01234</Instrument>
    <Date>240101</Date>
    <Reads>
      <Read Number=""1"" NumCycles=""151"" IsIndexedRead=""N"" />
      <Read Number=""2"" NumCycles=""8"" IsIndexedRead=""Y"" />
      <Read Number=""3"" NumCycles=""8"" IsIndexedRead=""Y"" />
      <Read Number=""4"" NumCycles=""151"" IsIndexedRead=""N"" />
    </Reads>
    <FlowcellLayout LaneCount=""1"" SurfaceCount=""2"" SwathCount=""1"" TileCount=""14"" />
    <AlignToPhiX><Lane>1</Lane></AlignToPhiX>
  </Run>
</RunInfo>");
            try
            {
                RunInfo info = RunInfo.Load(path);
                Assert.Equal("240101_M01234_0042_000000000-ABCDE", info.Run.RunId);
                // The run number stays a string.
                Assert.Equal("42", info.Run.Number);
                Assert.Equal("000000000-ABCDE", info.Run.Flowcell);
                Assert.Equal("M01234", info.Run.Instrument);
                Assert.Equal(new[] { 151, 8, 8, 151 }, info.Run.Reads.Select(r => r.NumCycles));
                // "Y" and "N" in IsIndexedRead map to true and false.
                Assert.Equal(new[] { false, true, true, false }, info.Run.Reads.Select(r => r.IsIndexedRead()));
                Assert.Equal(1, info.Run.FlowcellLayout.LaneCount);
                Assert.Equal(14, info.Run.FlowcellLayout.TileCount);

                // Cycles the sample sheet trims off a read are not used.
                RunInfo.RunInfoRead read = info.Run.Reads[0];
                Assert.Equal(151, read.UsedCycleCount);
                read.StartFromCycle = 6;
                read.EndWithCycle = 100;
                // Cycles 6 through 100 inclusive: 100 - 6 + 1 = 95.
                Assert.Equal(95, read.UsedCycleCount);
                read.EndWithCycle = 400;
                // An end beyond the read's 151 cycles is held at 151, so 151 - 6 + 1 = 146.
                Assert.Equal(146, read.UsedCycleCount);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
