/*
 * Checks that an AnalysisJobInfo keeps its error and nested workflow settings through an
 * XmlSerializer round trip. It also checks that SetDefaultVariantFilters picks its cutoffs by
 * variant caller and that Clone gives an independent copy. Last, it checks that IsisFilePaths
 * builds paths under the run folder and finds a BAM by exact sample number.
 */
using System.IO;
using System.Xml.Serialization;
using Isis.Shared;
using Xunit;

namespace SecondaryAnalysis.Tests.IsisShared
{
    public class SettingsTests
    {
        [Fact]
        public void CompletedJobInfoIsWrittenWithItsSettings()
        {
            var job = new AnalysisJobInfo(Path.Combine("runs", "R1"), "2.5.0", null) { Workflow = new SecondaryAnalysisWorkflow(), Error = "failed" };
            job.Workflow.WorkflowSettings.CustomExecutablePaths["bwa"] = "/opt/bwa";
            job.Workflow.WorkflowSettings.VarCallerSettings.Filters.MinimumDepthCutoff = 1000;
            job.Workflow.AmpliconSettings = new SecondaryAnalysisWorkflow.AmpliconWorkflowSettings { PseudoCount = 0.5 };
            // The copy queue folder is derived from the run folder given to the constructor.
            Assert.Equal(Path.Combine("runs", "R1", "CopyQueue"), job.CopyQueueFolder);

            var serializer = new XmlSerializer(typeof(AnalysisJobInfo));
            var text = new StringWriter();
            serializer.Serialize(text, job);
            var copy = (AnalysisJobInfo)serializer.Deserialize(new StringReader(text.ToString()));
            Assert.Equal("failed", copy.Error);
            Assert.Equal(1000, copy.Workflow.WorkflowSettings.VarCallerSettings.Filters.MinimumDepthCutoff);
            Assert.Equal(0.5, copy.Workflow.AmpliconSettings.PseudoCount);
            // Settings that were never set stay null after the round trip.
            Assert.Null(copy.Workflow.ResequencingSettings);
        }

        [Fact]
        public void DefaultFiltersFollowTheCallerAndClonesAreIndependent()
        {
            var workflow = new SecondaryAnalysisWorkflow
            {
                ResequencingSettings = new SecondaryAnalysisWorkflow.ResequencingWorkflowSettings { FilterOffTargetVariants = true }
            };
            var filters = new VariantCallingFilterSettings();
            // For Starling the first number becomes the GQX cutoff and the second the indel repeat
            // cutoff, and off-target filtering comes from the resequencing settings.
            filters.SetDefaultVariantFilters(workflow, SupportedVariantCallers.Starling, 30, 8);
            Assert.Equal(30, filters.MinimumGQXCutoff);
            Assert.Equal(0, filters.MinimumGQCutoff);
            Assert.Equal(8, filters.IndelRepeatFilterCutoff);
            Assert.True(filters.FilterOffTargetVariants);

            // The same object is reused: for the somatic caller the first number becomes the GQ
            // cutoff, and the values Starling set (GQX, indel repeat, off-target) are back to 0 or
            // false. With a null workflow, off-target filtering stays off.
            filters.SetDefaultVariantFilters(null, SupportedVariantCallers.SomaticVariantCaller, 20, 8);
            Assert.Equal(20, filters.MinimumGQCutoff);
            Assert.Equal(0, filters.MinimumGQXCutoff);
            Assert.Equal(0, filters.IndelRepeatFilterCutoff);
            Assert.False(filters.FilterOffTargetVariants);
            Assert.Equal("poisson", filters.QualityModel);

            VariantCallingFilterSettings clone = filters.Clone();
            clone.StrandBiasFilterCutoff = 0;
            clone.MinimumGQCutoff = 5;
            // The original keeps its default strand bias of 0.5 and its GQ cutoff of 20, so Clone
            // shares no state that these setters touch.
            Assert.Equal(0.5, filters.StrandBiasFilterCutoff);
            Assert.Equal(20, filters.MinimumGQCutoff);
        }

        [Fact]
        public void RunFilePathsFollowTheRunFolderLayout()
        {
            var job = new AnalysisJobInfo("run", "1", null);
            Assert.Equal(Path.Combine("run", "Data", "Intensities", "BaseCalls"), IsisFilePaths.GetDefaultFolderPath(job, "BaseCalls"));
            // Lane 2 gives folder L002 and the prefix s_2, followed by the tile and the number 1.
            Assert.Equal(Path.Combine("run", "Data", "Intensities", "BaseCalls", "L002", "s_2_1101_1.demux"), IsisFilePaths.DemuxFilePath("run", 2, 1101, 1));

            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(folder, "Tumor_S11.bam"), "");
            File.WriteAllText(Path.Combine(folder, "Normal_S1.bam"), "");
            // Sample 1 matches Normal_S1.bam and not Tumor_S11.bam, so "S1" is not matched as a
            // prefix of "S11".
            Assert.Equal(Path.Combine(folder, "Normal_S1.bam"), IsisFilePaths.GetBamPathFromSampleNumber(1, folder));
            // Sample 2 has no BAM, and whatever path is returned names no existing file.
            Assert.False(File.Exists(IsisFilePaths.GetBamPathFromSampleNumber(2, folder)));
            Directory.Delete(folder, true);
        }
    }
}
