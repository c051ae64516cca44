/*
 * Builds a combined PDF and HTML report across the sample pairs of an amplicon run.
 * CreateAggregateFiles is the entry point. When the sheet has at least two samples, it merges the
 * summary files and then calls CreateAggregateReport. That method asks a SamplePairer for the
 * pool-1 sheet index of each pair and builds a summary metrics object from that sample's
 * summary.csv path. It then gathers manifest rows, sample names and per-sample metric columns into
 * lists, lays them out as tables and charts through the base report generator, and writes
 * "aggregate.report" in the alignment folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SequencingFiles;
using Ralnedex.SecondaryAnalysis;

namespace Ralnedex.SecondaryAnalysis
{
  public class AmpliconDSAggregateGenerator : WorkflowReportGenerator
  {
    public bool IsAnnotated = false;
    public AmpliconDSAggregateGenerator(
      AnalysisInfo analysisInfo,
      SampleSheet sheet,
      ErrorHandler log,
      ErrorHandler error,
      bool embedImages) :
      base(analysisInfo, sheet, log, error, embedImages)
    {
    }

    public void CreateAggregateFiles()
    {
      // The null checks short-circuit left to right, so Samples is read only when Sheet exists;
      // with one sample or none, the code takes the message branch and writes no files.
      if (Sheet != null && Sheet.Samples != null && Sheet.Samples.Count > 1)
      {
        // Merging runs before the report is built, and both read the same Sheet.
        MergeSummaryFiles("Aggregate TruSeq Amplicon Summary Report");
        CreateAggregateReport();
      }
      else
      {
        Console.WriteLine("Not enough samples to generate aggregates. Requires at least two samples as input.");
      }
    }

    public void CreateAggregateReport()
    {
      // The pairer maps a pair number to the sheet index of that pair's pool-1 sample; only those
      // samples' summaries are read below.
      var samplePairer = new SamplePairer(Sheet);

      var analysisName = Sheet.GetStringSetting("analysisname");
      // The inherited analysis name is replaced only when the setting is present and non-empty.
      if (!string.IsNullOrEmpty(analysisName))
      {
        AnalysisName = analysisName;
      }

      Title = "AmpliconDS Sequencing Report";
      Subtitle = "Aggregate Summary";

      int sampleCount = Sheet.Samples.Count;
      string projectPrefix = "aggregate.";
      string projectFolder = Path.Combine(AnalysisInfo.AlignmentFolder, projectPrefix);
      List<AmpliconDSSummaryMetrics> summaryMetricsList = new List<AmpliconDSSummaryMetrics>();

      var sampleNameList = new List<string>();

      // Integer division counts pairs: 6 samples give 3 iterations and 5 samples give 2, so an
      // unpaired last sample is not read.
      for (var i = 0; i < sampleCount / 2; ++i)
      {
        var index = samplePairer.GetPool1Index(i);
        var sample = Sheet.Samples[index].Name;

        // The suffix uses the 1-based sheet position, so sheet index 2 yields "_S3." and a summary
        // path ending in "_S3.summary.csv".
        var samplePrefix = string.Format("{0}_S{1}.", FileCommon.GetStrictFilenameFriendlyName(sample), index + 1);
        var sampleFolder = Path.Combine(AnalysisInfo.AlignmentFolder, samplePrefix);
        var summaryCSVFile = string.Format("{0}summary.csv", sampleFolder);

        var summary = new AmpliconDSSummaryMetrics(summaryCSVFile);
        summaryMetricsList.Add(summary);

        sampleNameList.Add(sample);
      }

      List<string[]> tableData = new List<string[]>();
      var uniqueRegions = new Dictionary<string, string>();
      List<string[]> sampleInfoData = new List<string[]>();

      List<int> sampleNumberList = new List<int>();
      List<double> percentAlignedReads = new List<double>();
      List<double> coverageUniformities = new List<double>();
      List<double> percentTargetReads = new List<double>();
      List<double> meanCoverages = new List<double>();
      List<int> snvList = new List<int>();
      List<int> insertionList = new List<int>();
      List<int> deletionList = new List<int>();

      // sampleIndex walks summaryMetricsList in the same order sampleNameList was filled, which
      // keeps names and metrics aligned; regionId numbers manifests in the order they are first
      // met.
      var sampleIndex = 0;
      var regionId = 1;
      foreach (var summaryMetrics in summaryMetricsList)
      {
        var sampleNumber = sampleIndex + 1;
        var sampleNumberString = sampleNumber.ToString();
        var pool1Name = summaryMetrics.AmpliconDSMetrics.Manifest1.ToFormattedValueString();
        var pool2Name = summaryMetrics.AmpliconDSMetrics.Manifest2.ToFormattedValueString();

        // A manifest name already seen in an earlier pair reuses its ID and adds no row, so two
        // pairs that share the same two manifests give IDs 1 and 2 and only two table rows.
        if (!uniqueRegions.ContainsKey(pool1Name))
        {
          uniqueRegions.Add(pool1Name, regionId.ToString());
          regionId++;
          tableData.Add(new string[] { uniqueRegions[pool1Name], SplitStringOnce(pool1Name, 35), summaryMetrics.AmpliconDSMetrics.NumberOfRegions1.ToFormattedValueString(), string.Format("{0} bp", summaryMetrics.AmpliconDSMetrics.RegionsTotalLength1.ToFormattedValueString()) });
        }
        if (!uniqueRegions.ContainsKey(pool2Name))
        {
          uniqueRegions.Add(pool2Name, regionId.ToString());
          regionId++;
          tableData.Add(new string[] { uniqueRegions[pool2Name], SplitStringOnce(pool2Name, 35), summaryMetrics.AmpliconDSMetrics.NumberOfRegions2.ToFormattedValueString(), string.Format("{0} bp", summaryMetrics.AmpliconDSMetrics.RegionsTotalLength2.ToFormattedValueString()) });
        }
        sampleInfoData.Add(new string[] { sampleNumberString, SplitStringByCharNumber(sampleNameList[sampleIndex], 35) });
        
        percentAlignedReads.Add((double) summaryMetrics.ReadMetrics.PercentAligned.Value);
        // This list holds the base-level aligned percentage, which is charted under Base Level
        // Statistics.
        percentTargetReads.Add((double) summaryMetrics.BaseMetrics.PercentAligned.Value);
        // RegionCoverageMean is a double?, so a summary without that value makes this cast throw.
        meanCoverages.Add((double) summaryMetrics.CoverageMetrics.RegionCoverageMean.Value);
        coverageUniformities.Add((double) summaryMetrics.CoverageMetrics.UniformityOfCoverage.Value);
        

        snvList.Add((int) summaryMetrics.VariantMetrics.SNV.TotalPassing.Value);
        insertionList.Add((int) summaryMetrics.VariantMetrics.Insertion.TotalPassing.Value);
        deletionList.Add((int) summaryMetrics.VariantMetrics.Deletion.TotalPassing.Value);

        sampleIndex++;
        // After the increment this value equals sampleNumber, which gives the charts x values 1,
        // 2, 3 in pair order.
        sampleNumberList.Add(sampleIndex);
      }

      // Each call appends to the report in order, so this sequence fixes the layout: two tables,
      // then three pages with two charts each.
      AddSectionTitle("Manifest Information");
      AddTable(
          new string[] { "ID", "Pool Name", "Number of Regions", "Total Length" },
          tableData);

      AddSectionTitle("Sample Information");
      AddTable(
          new string[] { "Sample", "Sample name" },
          sampleInfoData);

      AddNewPage();

      AddAggregateSection("Read Level Statistics", "Percent Aligned Reads", "Percent Aligned Reads", sampleNumberList.ToArray(), percentAlignedReads.ToArray());
      AddAggregateSection("Base Level Statistics", "Percent Aligned Bases", "Percent Aligned Bases", sampleNumberList.ToArray(), percentTargetReads.ToArray());

      AddNewPage();

      AddAggregateSection("SNV Summary", "SNVs", "Number of SNVs Passing", sampleNumberList.ToArray(), snvList.ToArray());
      AddAggregateSection("Insertions Summary", "Insertions", "Number of Insertions Passing", sampleNumberList.ToArray(), insertionList.ToArray());

      AddNewPage();

      AddAggregateSection("Deletions Summary", "Deletions", "Number of Deletions Passing", sampleNumberList.ToArray(), deletionList.ToArray());
      AddAggregateSection("Coverage Summary", "Mean Amplicon Coverage", "Coverage", sampleNumberList.ToArray(), meanCoverages.ToArray());

      // projectFolder already ends in "aggregate.", so the base name becomes the alignment folder
      // plus "aggregate.report"; both output flags are set before Generate is called.
      var fileName = projectFolder + "report";
      PdfReport = true;
      HtmlReport = true;
      Generate(fileName);
    }
  }
}
