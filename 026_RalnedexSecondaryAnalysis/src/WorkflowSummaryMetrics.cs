/*
 * Holds one sequencing sample's summary metrics as typed, named values grouped by topic. It fills
 * them from analysis statistics objects or from a two-column CSV report written earlier, and
 * writes them out either as a single-sample name,value report or as a multi-sample table with one
 * column per sample. Each metric is a SummaryMetric<T> whose Name is both its output label and its
 * lookup key when a report is read back, and whose Index, taken from a shared static counter at
 * construction, fixes the row order on output. Groups and metrics are found by reflection over
 * public instance fields, both when parsing and when writing. Writing relies on
 * SetMetricsForSummaryFile to choose the groups and their order, and both writers clear that list
 * and call it first.
 */
using Ralnedex.Common;
using Isis.Shared;
using Newtonsoft.Json;
using SequencingFiles;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using System.Reflection;
using static SequencingFiles.SampleSheet;

namespace Ralnedex.SecondaryAnalysis
{
  public class WorkflowSummaryMetrics
  {
    /// <summary>
    /// Shared by every instance and every metric type: each SummaryMetric and SummaryNote
    /// constructor takes the current value and increments it, so indices record creation order
    /// across the whole process.
    /// </summary>
    public static int MetricsIndex { get; set; }
    public SummaryNotes Notes = new SummaryNotes();
    public SampleMetricsGroup SampleMetrics = new SampleMetricsGroup();
    public ReadMetricsGroup ReadMetrics = new ReadMetricsGroup();
    public BaseMetricsGroup BaseMetrics = new BaseMetricsGroup();
    public CoverageMetricsGroup CoverageMetrics = new CoverageMetricsGroup();
    public FragmentLengthMetricsGroup FragmentLengthMetrics = new FragmentLengthMetricsGroup();
    public VariantMetricsGroup VariantMetrics = new VariantMetricsGroup();

    public WorkflowSummaryMetrics()
    {
      // Field initializers run before this body, so all metrics of this instance are numbered
      // first and the counter is reset afterwards; the next instance therefore numbers its metrics
      // from zero again, giving the same metric the same Index in every instance.
      MetricsIndex = 0;
      Initialize();
    }

    /// <summary>
    /// Builds the default metric set and then overwrites it from the report at Path; a missing file
    /// leaves every metric unset.
    /// </summary>
    public WorkflowSummaryMetrics(string Path) : this()
    {
      ParseSummaryFile(Path);
    }

    /// <summary>
    /// Hook called from the parameterless constructor after every field initializer and the index
    /// reset have run; an override runs before the derived class's own constructor body.
    /// </summary>
    public virtual void Initialize()
    {
      
    }

    /// <summary>
    /// Base for groups whose public SummaryMetric fields are discovered by reflection; public
    /// fields of other types are skipped when writing.
    /// </summary>
    public abstract class MetricsGroup
    {
      /// <summary>
      /// Writes one row per metric across several groups, one column per group: the first column is
      /// the metric name from the first group and each following column is that group's value or
      /// NA. Fields are paired by their position in each group's reflected field list, so all
      /// groups passed in must be of the same class for column j to hold the same metric.
      /// </summary>
      public static void Write(List<MetricsGroup> metricsGroups, StreamWriter writer)
      {
        List<FieldInfo[]> metricsFields = metricsGroups.Select(x => x.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)).ToList();
        List<SummaryMetric[]> summaryMetrics = new List<SummaryMetric[]>();

        // The number of candidate rows is taken from the first group's field count.
        for (int i = 0; i < metricsFields[0].Length; i++)
        {
          SummaryMetric[] sumMetric = new SummaryMetric[metricsGroups.Count];
          for (int j = 0; j < metricsGroups.Count; j++)
          {
            SummaryMetric meh = null;
            try // ignore non SummaryMetric types
            {
              // A field whose value is not a SummaryMetric throws InvalidCastException on the cast
              // and stays null here; a null field value casts to null without throwing.
              meh = (SummaryMetric) metricsFields[j][i].GetValue(metricsGroups[j]);
            }
            catch (InvalidCastException) {}

            // must at least have the first one for the group to not be an "empty" group (i.e. for the meh to be null or have no value)
            if (j == 0 && (meh == null || ! meh.HasValue()))
              break;
            sumMetric[j] = meh;
          }
          // The break at j == 0 leaves slot 0 null, so a metric without a value in the first group
          // produces no row even when another group has one; if the first sample lacks mean
          // coverage but the second has 35.2, that row is dropped.
          if (sumMetric[0] != null)
            summaryMetrics.Add(sumMetric);
        }
        if (summaryMetrics.Count > 0)
        {
          // Sorting by the first group's Index puts rows back into creation order, for example
          // Total PF reads before Total aligned reads, independent of the order reflection
          // returned.
          summaryMetrics = summaryMetrics.OrderBy(o => o[0].Index).ToList();
          foreach (SummaryMetric[] sMetrics in summaryMetrics)
          {
            List <string> linevalues = new List<string>();
            linevalues.Add(sMetrics[0].Name);
            for (int j = 0; j < metricsGroups.Count; j++)
            {
              // GetValue writes counts without group separators and unset values as NA, so a
              // sample with no value for a kept row shows NA in its column.
              linevalues.Add(sMetrics[j].GetValue());
            }
            
            writer.WriteLine(CSVWriter.GetLine(linevalues.ToArray()));
          }
        }
      }

      /// <summary>
      /// Writes this group alone as two-column name,value rows in Index order, the layout
      /// GetValueForName matches when a report is read back.
      /// </summary>
      public void Write(StreamWriter writer)
      {
        FieldInfo[] metricsFields = GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
        var summaryMetrics = new List<SummaryMetric>();
        foreach (FieldInfo metricPropInfo in metricsFields)
        {
          SummaryMetric meh = null;
          try // ignore non SummaryMetric types
          {
            meh = (SummaryMetric) metricPropInfo.GetValue(this);
          }
          catch (InvalidCastException) {}
          
          // Unset metrics are left out entirely here, whereas the multi-group writer prints NA for
          // them in later columns.
          if (meh != null && meh.HasValue()) 
            summaryMetrics.Add(meh);
        }

        if (summaryMetrics.Count > 0)
        {
          summaryMetrics = summaryMetrics.OrderBy(o => o.Index).ToList();
          foreach (SummaryMetric sMetric in summaryMetrics)
            writer.WriteLine(sMetric.ToCsv());
        }
      }
    }

    /// <summary>
    /// Non-generic base so a group can hold, test and sort metrics of any value type together.
    /// </summary>
    public abstract class SummaryMetric
    {
      public string Name { get; set; }
      public string Format { get; set; } // format string e.g "{0:F2}%"
      /// <summary>
      /// Set once from MetricsIndex by the SummaryMetric&lt;T&gt; constructors and used only to
      /// order output rows.
      /// </summary>
      public int Index;

      public abstract string GetValue();

      public abstract string ToCsv();

      public abstract string ToFormattedValueString();

      public abstract bool HasValue();
    }

    /// <summary>
    /// Value is null until assigned, which is what HasValue tests; with nullable value types such
    /// as int? a metric therefore starts unset.
    /// </summary>
    public class SummaryMetric<T> : SummaryMetric
    {
      public SummaryMetric(string name)
      {
        Name = name;
        Format = "{0}";
        // Takes the next shared index, so metrics created earlier in a group sort ahead of later
        // ones.
        Index = MetricsIndex++;
      }

      public SummaryMetric(string name, string format)
      {
        Name = name;
        Format = format;
        Index = MetricsIndex++;
      }

      public T Value { get; set; } // the actual value

      public override string GetValue()
      {
        // Any format containing N0 is replaced by plain {0}, so a count of 1234567 is written as
        // 1234567 without group separators; int.TryParse and long.TryParse in ParseSummaryMetrics
        // reject separators under their default number style, so this keeps written counts
        // parseable. Other formats apply in full, e.g. {0:F1}% turns 97.26 into 97.3% under the
        // current culture, and ParseValue strips the % again.
        return HasValue() ? string.Format(((Format.Contains("N0")) ? "{0}" : Format), Value) : "NA";
      }

      public override string ToCsv()
      {
        // Same N0 substitution as GetValue, then name and value are joined into one CSV row.
        var formattedValue = HasValue() ? string.Format(((Format.Contains("N0")) ? "{0}" : Format), Value) : "NA";
        return CSVWriter.GetLine(Name, formattedValue);
      }

      public override bool HasValue()
      {
        return (Value != null);
      }

      public override string ToFormattedValueString()
      {
        // Unlike GetValue, this applies the full Format, so N0 counts keep their group separators;
        // the result is for display rather than for the CSV report.
        return (HasValue()) ? string.Format(Format, Value) : "NA";
      }
    }

    /// <summary>
    /// A free-text line in the report, numbered from the same counter as the metrics so notes sort
    /// by creation order too.
    /// </summary>
    public class SummaryNote
    {
      public string Value { get; set; } // the actual note
      public int Index;

      public SummaryNote(string value)
      {
        Value = value;
        Index = MetricsIndex++;
      }

      public string ToCsv()
      {
        // A null or empty note becomes an empty escaped field.
        return CSVWriter.Escape(string.IsNullOrEmpty(Value) ? "" : Value);
      }
    }

    public class SummaryNotes
    {
      public SummaryNote PcrDuplicateReads = new SummaryNote("Note: PCR duplicate reads are not removed from statistics. Results are not directly comparable to Picard HsMetrics.");

      /// <summary>
      /// Writes each public SummaryNote field with a non-null Value as its own line, in Index
      /// order. Unlike MetricsGroup.Write, the empty catch below swallows every exception raised
      /// while reading a field, not only failed casts.
      /// </summary>
      public void Write(StreamWriter writer)
      {
        FieldInfo[] notesFields = GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
        var summaryMetrics = new List<SummaryNote>();
        foreach (FieldInfo notePropInfo in notesFields)
        {
          SummaryNote note = null;
          try // ignore non SummaryMetric object types
          {
            note = (SummaryNote)notePropInfo.GetValue(this);
          }
          catch
          {
          }

          if (note != null && note.Value != null)
            summaryMetrics.Add(note);
        }

        if (summaryMetrics.Count > 0)
        {
          summaryMetrics = summaryMetrics.OrderBy(o => o.Index).ToList();
          foreach (SummaryNote sMetric in summaryMetrics)
            writer.WriteLine(sMetric.ToCsv());
        }
      }
    }

    /// <summary>
    /// The labels given here are also the keys matched when a report is parsed, so renaming one
    /// stops existing reports from filling that metric.
    /// </summary>
    public class SampleMetricsGroup : MetricsGroup
    {
      public SummaryMetric<string> SampleId = new SummaryMetric<string>("Sample ID");
      public SummaryMetric<string> SampleName = new SummaryMetric<string>("Sample Name");
      public SummaryMetric<string> RunFolder = new SummaryMetric<string>("Runfolder");
      public SummaryMetric<string> VariantFolder = new SummaryMetric<string>("VariantFolder");
      public SummaryMetric<string> ReferenceGenome = new SummaryMetric<string>("Reference Genome");
      public SummaryMetric<bool?> IsPairedEnd = new SummaryMetric<bool?>("Paired End");

      /// <summary>
      /// Prefers the genome name from the analysis info entry for the sample's genome and falls
      /// back to the sample's genome path when there is no analysis info, too few genome entries,
      /// or an unusable name.
      /// </summary>
      public void SetReferenceGenomeName(Sample sample, AnalysisInfo analysisInfo = null)
      {
        string refName = null;
        // GenomeNumber is 1-based: a sample with GenomeNumber 2 needs at least two entries and
        // reads GenomeInfo[1].
        if (analysisInfo != null && (analysisInfo.GenomeInfo.Count >= sample.GenomeNumber))
        {
          refName = analysisInfo.GenomeInfo[sample.GenomeNumber-1].Name;
          if (refName != null)
          {
            // A name with fewer than three space-separated words is rejected: the single word true
            // splits into one part and falls back to the path, while any three-word name is kept.
            if (refName.Split(' ').Length < 3) // sometimes for older niassa runs the value in the genome info can incorrectly be just "true" instead of a real name, if so use the real name instead
            {
              refName = null;
            }
          }
        }
        
        // if the genome info doesn't have the name, resort to using the file name
        if (string.IsNullOrEmpty(refName))
        {
          refName = sample.GenomePath;
        }
        // If GenomePath is used and is null, the metric stays unset and is omitted from written
        // reports.
        ReferenceGenome.Value = refName;
      }
    }
    public class ReadMetricsGroup : MetricsGroup
    {
      public SummaryMetric<long?> TotalPf = new SummaryMetric<long?>("Total PF reads", "{0:N0}");
      public SummaryMetric<long?> TotalAligned = new SummaryMetric<long?>("Total aligned reads", "{0:N0}");
      public SummaryMetric<long?> TotalAlignedRead1 = new SummaryMetric<long?>("Total aligned read 1", "{0:N0}");
      public SummaryMetric<long?> TotalAlignedRead2 = new SummaryMetric<long?>("Total aligned read 2", "{0:N0}");
      public SummaryMetric<double?> PercentAligned = new SummaryMetric<double?>("Percent aligned reads", "{0:F1}%");
      public SummaryMetric<double?> PercentAlignedRead1 = new SummaryMetric<double?>("Percent aligned read 1", "{0:F1}%");
      public SummaryMetric<double?> PercentAlignedRead2 = new SummaryMetric<double?>("Percent aligned read 2", "{0:F1}%");
      public SummaryMetric<double?> PercentDuplicateClusters = new SummaryMetric<double?>("Percent duplicate paired reads", "{0:F1}%");

      /// <summary>
      /// Derives percentages from totals that must already be set; each percentage is assigned only
      /// when its inputs have values, so a missing PF total leaves all three unset.
      /// </summary>
      public void CalculatePercentAligned(bool IsPairedEnd)
      {
        if (TotalPf.HasValue())
        {
          if (TotalAligned.HasValue())
            PercentAligned.Value = 100.0*TotalAligned.Value/TotalPf.Value;

          if (TotalAlignedRead1.HasValue())
            PercentAlignedRead1.Value = 100.0*TotalAlignedRead1.Value/(TotalPf.Value/((IsPairedEnd) ? 2 : 1));

          // Read 2 is skipped for single-end data even if a read-2 total is present.
          if (IsPairedEnd && TotalAlignedRead2.HasValue())
            PercentAlignedRead2.Value = 100.0*TotalAlignedRead2.Value/(TotalPf.Value/((IsPairedEnd) ? 2 : 1));
        }
      }
    }
    public class BaseMetricsGroup : MetricsGroup
    {
      public SummaryMetric<long?> TotalPf = new SummaryMetric<long?>("Total PF bases", "{0:N0}");
      public SummaryMetric<long?> TotalPfRead1 = new SummaryMetric<long?>("Total PF bases read 1", "{0:N0}");
      public SummaryMetric<long?> TotalPfRead2 = new SummaryMetric<long?>("Total PF bases read 2", "{0:N0}");
      public SummaryMetric<double?> PercentQ30 = new SummaryMetric<double?>("Percent Q30", "{0:F1}%");
      public SummaryMetric<double?> PercentQ30Read1 = new SummaryMetric<double?>("Percent Q30 read 1", "{0:F1}%");
      public SummaryMetric<double?> PercentQ30Read2 = new SummaryMetric<double?>("Percent Q30 read 2", "{0:F1}%");
      public SummaryMetric<double?> PercentQ30Aligned = new SummaryMetric<double?>("Percent Q30 Aligned", "{0:F1}%");

      public SummaryMetric<long?> TotalAligned = new SummaryMetric<long?>("Total aligned bases", "{0:N0}");
      public SummaryMetric<long?> TotalAlignedRead1 = new SummaryMetric<long?>("Total aligned bases read 1", "{0:N0}");
      public SummaryMetric<long?> TotalAlignedRead2 = new SummaryMetric<long?>("Total aligned bases read 2", "{0:N0}");
      public SummaryMetric<double?> PercentAligned = new SummaryMetric<double?>("Percent aligned bases", "{0:F1}%");
      public SummaryMetric<double?> PercentAlignedRead1 = new SummaryMetric<double?>("Percent aligned bases read 1", "{0:F1}%");
      public SummaryMetric<double?> PercentAlignedRead2 = new SummaryMetric<double?>("Percent aligned bases read 2", "{0:F1}%");
      public SummaryMetric<double?> MismatchRate = new SummaryMetric<double?>("Mismatch rate", "{0:F2}%");
      public SummaryMetric<double?> MismatchRateRead1 = new SummaryMetric<double?>("Mismatch rate read 1", "{0:F2}%");
      public SummaryMetric<double?> MismatchRateRead2 = new SummaryMetric<double?>("Mismatch rate read 2", "{0:F2}%");

      /// <summary>
      /// Unlike the read version, each read's percentage divides by that read's own PF base total
      /// instead of halving the overall total, and read 2 also requires IsPairedEnd. Example:
      /// 45,000 aligned of 50,000 read-1 bases gives 90.0.
      /// </summary>
      public void CalculatePercentAligned(bool IsPairedEnd)
      {
        if (TotalPf.HasValue() && TotalAligned.HasValue())
        {
          PercentAligned.Value = 100.0 * TotalAligned.Value / TotalPf.Value;
        }

        if (TotalPfRead1.HasValue() && TotalAlignedRead1.HasValue())
        {
          PercentAlignedRead1.Value = 100.0 * TotalAlignedRead1.Value / TotalPfRead1.Value;
        }

        if (TotalPfRead2.HasValue())
        {
          if (IsPairedEnd && TotalAlignedRead2.HasValue())
          {
            PercentAlignedRead2.Value = 100.0 * TotalAlignedRead2.Value / TotalPfRead2.Value;
          }
        }
      }
    }
    public class CoverageMetricsGroup : MetricsGroup
    {
      public SummaryMetric<double?> MeanCoverage = new SummaryMetric<double?>("Mean coverage", "{0:F1}");
      public SummaryMetric<double?> UniformityOfCoverage = new SummaryMetric<double?>("Uniformity of coverage (Pct > 0.2*mean)", "{0:F1}%");
      public SummaryMetric<double?> MaxDepth = new SummaryMetric<double?>("Maximum read depth", "{0:F1}");
      public SummaryMetric<double?> Above1XPct = new SummaryMetric<double?>("Target coverage at 1X", "{0:F1}%");
      public SummaryMetric<double?> Above10XPct = new SummaryMetric<double?>("Target coverage at 10X", "{0:F1}%");
      public SummaryMetric<double?> Above20XPct = new SummaryMetric<double?>("Target coverage at 20X", "{0:F1}%");
      public SummaryMetric<double?> Above50XPct = new SummaryMetric<double?>("Target coverage at 50X", "{0:F1}%");
    }
    public class FragmentLengthMetricsGroup : MetricsGroup
    {
      public SummaryMetric<int?> Median = new SummaryMetric<int?>("Fragment length median");
      public SummaryMetric<int?> Min = new SummaryMetric<int?>("Fragment length min");
      public SummaryMetric<int?> Max = new SummaryMetric<int?>("Fragment length max");
      public SummaryMetric<uint?> SD = new SummaryMetric<uint?>("Fragment length SD");

      public void AssignValues(SummarizedSampleStatistics stats)
      {
        // When the maximum is negative none of the four metrics are assigned, so they stay unset
        // and are left out of written reports.
        if (stats.FragmentLengthMax >= 0)
        {
          Median.Value = stats.FragmentLengthMedian;
          Min.Value = stats.FragmentLengthMin;
          Max.Value = stats.FragmentLengthMax;
          SD.Value = stats.FragmentLengthSD;
        }
      }
    }

    /// <summary>
    /// Not a MetricsGroup itself: it bundles one group per variant type, and ParseSummaryMetrics
    /// opens it one level further to reach them. The three flags record which statistics sources
    /// supplied values; the AssignValues overloads set or clear them, and parsing restores them.
    /// </summary>
    public class VariantMetricsGroup
    {
      public SmallVariantMetricsBase SNV = new SmallVariantMetricsBase("SNV");
      public SmallVariantMetricsBase Insertion = new SmallVariantMetricsBase("Insertion");
      public SmallVariantMetricsBase Deletion = new SmallVariantMetricsBase("Deletion");
      public SmallVariantMetricsBase Indel = new SmallVariantMetricsBase("Indel");

      public LargeVariantMetricsBase SVInsertion = new LargeVariantMetricsBase("SV","Insertion");
      public LargeVariantMetricsBase SVDeletion = new LargeVariantMetricsBase("SV","Deletion");
      public LargeVariantMetricsBase SVTandemDuplication = new LargeVariantMetricsBase("SV","Tandem Duplication");
      public LargeVariantMetricsBase SVInversion = new LargeVariantMetricsBase("SV","Inversion");
      public LargeVariantMetricsBase CNV = new LargeVariantMetricsBase("CNV","");

      public bool SmallVariantStatisticsFlag = false;
      public bool SVStatisticsFlag = false;
      public bool CNVStatisticsFlag = false;

      /// <summary>
      /// Fills small-variant counts and ratios from sample statistics and does nothing when
      /// stats.Variants is null. assignTotalStats adds the all-variant totals, assignIndelStats
      /// combines insertions and deletions into the Indel group, and isAnnotated adds the dbSNP
      /// percentages.
      /// </summary>
      public void AssignValues(SummarizedSampleStatistics stats, bool isAnnotated, bool assignTotalStats = false, bool assignIndelStats = false)
      {
        if (stats.Variants != null)
        {
          if (assignTotalStats)
            SNV.Total.Value = stats.NumberHeterozygousSNPs + stats.NumberHomozygousSNPs;

          SNV.TotalPassing.Value = stats.Variants.SNPs.NumPassingVariants;
          // Only SNV receives a Ts/Tv ratio; the insertion, deletion and indel Ts/Tv metrics stay
          // unset and are not written.
          SNV.TsTvRatio.Value = stats.Variants.TransitionTransversionRatio;
          SNV.HetHomRatio.Value = stats.Variants.SNPs.HeterozygoteToHomozygoteRatio;

          if (assignTotalStats)
            Insertion.Total.Value = stats.NumberOfInsertions;

          Insertion.TotalPassing.Value = stats.Variants.Insertions.NumPassingVariants;
          Insertion.HetHomRatio.Value = stats.Variants.Insertions.HeterozygoteToHomozygoteRatio;

          if (assignTotalStats)
            Deletion.Total.Value = stats.NumberOfDeletions;

          Deletion.TotalPassing.Value = stats.Variants.Deletions.NumPassingVariants;
          Deletion.HetHomRatio.Value = stats.Variants.Deletions.HeterozygoteToHomozygoteRatio;

          if (assignIndelStats)
          {
            if (assignTotalStats)
              Indel.Total.Value = stats.NumberOfInsertions + stats.NumberOfDeletions;

            int hetCount = stats.Variants.Insertions.NumHeterozygousVariants + stats.Variants.Deletions.NumHeterozygousVariants;
            int homCount = stats.Variants.Insertions.NumHomozygousVariants + stats.Variants.Deletions.NumHomozygousVariants;
            // Example: 30 heterozygous and 20 homozygous indels give 1.5; with no homozygous
            // indels the ratio is 0 instead of a division by zero.
            Indel.HetHomRatio.Value = (homCount > 0) ? ((double)hetCount)/homCount : 0;
            Indel.TotalPassing.Value = stats.Variants.Insertions.NumPassingVariants + stats.Variants.Deletions.NumPassingVariants;
          }

          if (isAnnotated)
          {
            SNV.PercentPassingInDbSnp.Value = stats.Variants.SNPs.PercentVariantsInDbSnp;
            Insertion.PercentPassingInDbSnp.Value = stats.Variants.Insertions.PercentVariantsInDbSnp;
            Deletion.PercentPassingInDbSnp.Value = stats.Variants.Deletions.PercentVariantsInDbSnp;

            // Example: 40 insertions and deletions in dbSNP out of 50 passing indels give 80.0,
            // and no passing indels give 0. This reads Indel.TotalPassing, assigned above under
            // the same assignIndelStats flag.
            if (assignIndelStats)
              Indel.PercentPassingInDbSnp.Value = (Indel.TotalPassing.Value > 0) ? 100.0*(stats.Variants.Insertions.NumVariantsInDbSnp + stats.Variants.Deletions.NumVariantsInDbSnp) / Indel.TotalPassing.Value : 0;
          }
        }
      }

      /// <summary>
      /// Copies per-region and per-consequence counts for SNVs, insertions and deletions and raises
      /// SmallVariantStatisticsFlag; a null argument only clears the flag and leaves earlier values
      /// in place.
      /// </summary>
      public void AssignValues(SmallVariantStats smallVariantsStats)
      {
        if (smallVariantsStats!=null)
        {
          SmallVariantStatisticsFlag = true;
          SNV.InGenes.Value = smallVariantsStats.SNVs.Genic;
          Deletion.InGenes.Value = smallVariantsStats.Deletions.Genic;
          Insertion.InGenes.Value = smallVariantsStats.Insertions.Genic;
          SNV.InExons.Value = smallVariantsStats.SNVs.Exonic;
          Deletion.InExons.Value = smallVariantsStats.Deletions.Exonic;
          Insertion.InExons.Value = smallVariantsStats.Insertions.Exonic;
          SNV.InCodingRegions.Value = smallVariantsStats.SNVs.Coding;
          Deletion.InCodingRegions.Value = smallVariantsStats.Deletions.Coding;
          Insertion.InCodingRegions.Value = smallVariantsStats.Insertions.Coding;
          SNV.InMatureMicroRNA.Value = smallVariantsStats.SNVs.MatureMicroRNA;
          Deletion.InMatureMicroRNA.Value = smallVariantsStats.Deletions.MatureMicroRNA;
          Insertion.InMatureMicroRNA.Value = smallVariantsStats.Insertions.MatureMicroRNA;
          SNV.InUtrRegions.Value = smallVariantsStats.SNVs.UTR;
          Deletion.InUtrRegions.Value = smallVariantsStats.Deletions.UTR;
          Insertion.InUtrRegions.Value = smallVariantsStats.Insertions.UTR;
          SNV.InSpliceSiteRegions.Value = smallVariantsStats.SNVs.SpliceSite;
          Deletion.InSpliceSiteRegions.Value = smallVariantsStats.Deletions.SpliceSite;
          Insertion.InSpliceSiteRegions.Value = smallVariantsStats.Insertions.SpliceSite;
          SNV.StopGained.Value = smallVariantsStats.SNVs.StopGained;
          Deletion.StopGained.Value = smallVariantsStats.Deletions.StopGained;
          Insertion.StopGained.Value = smallVariantsStats.Insertions.StopGained;
          SNV.StopLost.Value = smallVariantsStats.SNVs.StopLost;
          Deletion.StopLost.Value = smallVariantsStats.Deletions.StopLost;
          Insertion.StopLost.Value = smallVariantsStats.Insertions.StopLost;
          // Frameshift is assigned only for insertions and deletions and Synonymous only for SNVs,
          // so those metrics of the other types stay unset.
          Deletion.Frameshift.Value = smallVariantsStats.Deletions.Frameshift;
          Insertion.Frameshift.Value = smallVariantsStats.Insertions.Frameshift;
          SNV.NonSynonymous.Value = smallVariantsStats.SNVs.NonSynonymous;
          Deletion.NonSynonymous.Value = smallVariantsStats.Deletions.NonSynonymous;
          Insertion.NonSynonymous.Value = smallVariantsStats.Insertions.NonSynonymous;
          SNV.Synonymous.Value = smallVariantsStats.SNVs.Synonymous;
        }
        else
        {
          SmallVariantStatisticsFlag = false;
        }
      }

      /// <summary>
      /// For each type, Total and InGenes are set before CalculatePercentInGenes, which reads both.
      /// A null argument clears SVStatisticsFlag without resetting values.
      /// </summary>
      public void AssignValues(SVStats stats)
      {
        if (stats!=null)
        {
          SVStatisticsFlag = true;

          SVInsertion.Total.Value = stats.Insertions.TotalVariants;
          SVInsertion.InGenes.Value = stats.Insertions.GenicVariants;
          SVInsertion.CalculatePercentInGenes();

          SVDeletion.Total.Value = stats.Deletions.TotalVariants;
          SVDeletion.InGenes.Value = stats.Deletions.GenicVariants;
          SVDeletion.CalculatePercentInGenes();

          SVTandemDuplication.Total.Value = stats.TandemDuplications.TotalVariants;
          SVTandemDuplication.InGenes.Value = stats.TandemDuplications.GenicVariants;
          SVTandemDuplication.CalculatePercentInGenes();

          SVInversion.Total.Value = stats.Inversions.TotalVariants;
          SVInversion.InGenes.Value = stats.Inversions.GenicVariants;
          SVInversion.CalculatePercentInGenes();
        }
        else
        {
          SVStatisticsFlag = false;
        }
      }
      /// <summary>
      /// Same pattern for copy-number variants, whose counts come from the count entry of the
      /// statistics.
      /// </summary>
      public void AssignValues(CNVStats stats)
      {
        if (stats!=null)
        {
          CNVStatisticsFlag = true;

          CNV.Total.Value = stats.count.TotalVariants;
          CNV.InGenes.Value = stats.count.GenicVariants;
          CNV.CalculatePercentInGenes();
        }
        else
        {
          CNVStatisticsFlag = false;
        }
      }

      /// <summary>
      /// Metrics are created in the constructor rather than in field initializers, so their Index
      /// follows the order of the assignments there and their labels are built from the type name.
      /// </summary>
      public class SmallVariantMetricsBase : MetricsGroup
      {
        public SummaryMetric<int?> Total;
        public SummaryMetric<int?> TotalPassing;
        public SummaryMetric<double?> HetHomRatio;
        public SummaryMetric<double?> TsTvRatio; // Only applicable to SNPs

        public SummaryMetric<int?> TotalPassingInDbSnp;
        public SummaryMetric<double?> PercentPassingInDbSnp;

        public SummaryMetric<int?> InGenes;
        public SummaryMetric<int?> InExons;
        public SummaryMetric<int?> InCodingRegions;
        public SummaryMetric<int?> InMatureMicroRNA;
        public SummaryMetric<int?> InUtrRegions;
        public SummaryMetric<int?> InSpliceSiteRegions;
        public SummaryMetric<int?> StopGained;
        public SummaryMetric<int?> StopLost;
        public SummaryMetric<int?> Frameshift;
        public SummaryMetric<int?> NonSynonymous;
        public SummaryMetric<int?> Synonymous;

        public SmallVariantMetricsBase(string name)
        {
          // With name SNV the labels become SNVs (All), SNVs, SNV Het/Hom ratio and so on; these
          // labels are the keys ParseSummaryMetrics looks up.
          Total = new SummaryMetric<int?>(string.Format("{0}s (All)", name), "{0:N0}");
          TotalPassing = new SummaryMetric<int?>(string.Format("{0}s", name), "{0:N0}");
          HetHomRatio = new SummaryMetric<double?>(string.Format("{0} Het/Hom ratio", name), "{0:F1}");
          TsTvRatio = new SummaryMetric<double?>(string.Format("{0} Ts/Tv ratio", name), "{0:F1}");
          TotalPassingInDbSnp = new SummaryMetric<int?>(string.Format("{0}s (Passing in dbSNP)", name), "{0:N0}");
          PercentPassingInDbSnp = new SummaryMetric<double?>(string.Format("{0}s (Percent found in dbSNP)", name), "{0:F1}%");

          InGenes = new SummaryMetric<int?>(string.Format("{0}s in genes", name), "{0:N0}");
          InExons = new SummaryMetric<int?>(string.Format("{0}s in exons", name), "{0:N0}");
          InCodingRegions = new SummaryMetric<int?>(string.Format("{0}s in coding regions", name), "{0:N0}");
          InMatureMicroRNA = new SummaryMetric<int?>(string.Format("{0}s in Mature miRNA", name), "{0:N0}");
          InUtrRegions = new SummaryMetric<int?>(string.Format("{0}s in UTR regions", name), "{0:N0}");
          InSpliceSiteRegions = new SummaryMetric<int?>(string.Format("{0}s in splice site regions", name), "{0:N0}");
          StopGained = new SummaryMetric<int?>(string.Format("Stop gained {0}s", name), "{0:N0}");
          StopLost = new SummaryMetric<int?>(string.Format("Stop lost {0}s", name), "{0:N0}");
          Frameshift = new SummaryMetric<int?>(string.Format("Frameshift {0}s", name), "{0:N0}");
          NonSynonymous = new SummaryMetric<int?>(string.Format("Non-synonymous {0}s", name), "{0:N0}");
          Synonymous = new SummaryMetric<int?>(string.Format("Synonymous {0}s", name), "{0:N0}");
        }
      }
      public class LargeVariantMetricsBase : MetricsGroup
      {
        public SummaryMetric<int?> Total;
        public SummaryMetric<int?> InGenes;
        public SummaryMetric<double?> PercentInGenes;

        public LargeVariantMetricsBase(string type, string name)
        {
          // With type SV and name Insertion the labels are SV Insertions, SV Insertions in genes
          // and SV Percent Insertions in genes; an empty name, as for CNV, gives CNV, CNV in genes
          // and CNV Percent in genes.
          Total = new SummaryMetric<int?>(string.Format("{0}{1}", type, (string.IsNullOrEmpty(name) ? "" : string.Format(" {0}s", name))), "{0:N0}");
          InGenes = new SummaryMetric<int?>(string.Format("{0}{1} in genes", type, (string.IsNullOrEmpty(name) ? "" : string.Format(" {0}s", name))), "{0:N0}");
          PercentInGenes = new SummaryMetric<double?>(string.Format("{0} Percent{1} in genes", type, (string.IsNullOrEmpty(name) ? "" : string.Format(" {0}s", name))), "{0:0.0000000}");
        }

        /// <summary>
        /// Example: 25 of 200 variants in genes gives 12.5, written with seven decimals as
        /// 12.5000000; a zero total gives 0 instead of dividing. Nothing is assigned unless both
        /// counts have values.
        /// </summary>
        public void CalculatePercentInGenes()
        {
          if (Total.HasValue() && InGenes.HasValue())
          {
            PercentInGenes.Value = (Total.Value == 0) ? 0 : (InGenes.Value/(double) Total.Value) * 100.0;
          }
        }
      }

    }

    public void ParseSummaryFile(string Path)
    {
      // A missing file is ignored and the metrics keep their current values.
      if (File.Exists(Path))
      {
        var lines = CSVReader.ParseCSVReportFile(Path);
        ParseSummaryMetrics(lines);
      }
    }

    /// <summary>
    /// Fills the metrics of this instance from parsed report rows by matching each metric's Name
    /// against a row's first field. Groups come from reflection over this object's public fields,
    /// including any a derived class adds. Values that are not MetricsGroup instances, such as
    /// Notes, the flag booleans and the two lists, are passed over.
    /// </summary>
    public void ParseSummaryMetrics(List<List<string>> summaryData)
    {
      FieldInfo[] metricsGroups = GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
      foreach (FieldInfo metricsGroupInfo in metricsGroups)
      {
        object metricsGroup = metricsGroupInfo.GetValue(this);
        var groupsToParse = new List<object>();
        if (typeof(VariantMetricsGroup) == metricsGroup.GetType())
        {
          FieldInfo[] variantMetricsGroups = metricsGroup.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
          foreach (FieldInfo variantMetricsGroupInfo in variantMetricsGroups)
            groupsToParse.Add(variantMetricsGroupInfo.GetValue(metricsGroup));
        }
        else
        {
          groupsToParse.Add(metricsGroup);
        }

        foreach (var group1 in groupsToParse)
        {
          if (group1 is MetricsGroup)
          {
            var metricsGroup2 = (MetricsGroup)group1;
            FieldInfo[] metricFields = metricsGroup2.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (FieldInfo metricFieldInfo in metricFields)
            {
              // Only generic field values, that is SummaryMetric<T>, are parsed, and the generic
              // argument selects the parse branch below.
              Type genericType = metricFieldInfo.GetValue(metricsGroup2).GetType();

              if (genericType.IsGenericType)
              {
                Type genericArgument = genericType.GetGenericArguments()[0];
                if (genericArgument == typeof(string))
                {
                  var metric = ((SummaryMetric<string>)metricFieldInfo.GetValue(metricsGroup2));
                  // String metrics take the looked-up value directly, so a missing, empty or NA
                  // row sets them to null, which means unset.
                  metric.Value = GetValueForName(summaryData, metric.Name);
                }
                else if (genericArgument == typeof(int?))
                {
                  var metric = ((SummaryMetric<int?>)metricFieldInfo.GetValue(metricsGroup2));
                  string value = GetValueForName(summaryData, metric.Name);
                  int parsed;
                  // For numeric and boolean metrics a failed parse, including a missing row,
                  // leaves the existing value untouched; the same applies to each branch below.
                  if (int.TryParse(value, out parsed))
                    metric.Value = parsed;
                }
                else if (genericArgument == typeof(uint?))
                {
                  var metric = ((SummaryMetric<uint?>)metricFieldInfo.GetValue(metricsGroup2));
                  string value = GetValueForName(summaryData, metric.Name);
                  uint parsed;
                  if (uint.TryParse(value, out parsed))
                    metric.Value = parsed;
                }
                else if (genericArgument == typeof(long?))
                {
                  var metric = ((SummaryMetric<long?>)metricFieldInfo.GetValue(metricsGroup2));
                  string value = GetValueForName(summaryData, metric.Name);
                  long parsed;
                  if (long.TryParse(value, out parsed))
                    metric.Value = parsed;
                }
                else if (genericArgument == typeof(double?))
                {
                  var metric = ((SummaryMetric<double?>)metricFieldInfo.GetValue(metricsGroup2));
                  string value = GetValueForName(summaryData, metric.Name);
                  double parsed;
                  if (double.TryParse(value, out parsed))
                    metric.Value = parsed;
                }
                else if (genericArgument == typeof(float?))
                {
                  var metric = ((SummaryMetric<float?>)metricFieldInfo.GetValue(metricsGroup2));
                  string value = GetValueForName(summaryData, metric.Name);
                  float parsed;
                  if (float.TryParse(value, out parsed))
                    metric.Value = parsed;
                }
                else if (genericArgument == typeof(bool?))
                {
                  var metric = ((SummaryMetric<bool?>)metricFieldInfo.GetValue(metricsGroup2));
                  var value = GetValueForName(summaryData, metric.Name);
                  bool parsed;
                  if (bool.TryParse(value, out parsed))
                    metric.Value = parsed;
                }
                else
                {
                  // A value type with no branch here stops parsing with an exception, so adding a
                  // metric of a new type needs a matching branch.
                  throw new ApplicationException(string.Format("Cannot parse type {0} in ParseSummaryMetrics.", genericArgument.FullName));
                }
              }
            }
          }
        }
      }

      // The flags are not stored in the report, so each is restored from one representative
      // metric: the SNV genes count for small-variant annotation, the SV insertion total for SVs
      // and the CNV total for CNVs.
      if (VariantMetrics.SNV.InGenes.HasValue())
        VariantMetrics.SmallVariantStatisticsFlag = true;

      if (VariantMetrics.SVInsertion.Total.HasValue())
        VariantMetrics.SVStatisticsFlag = true;

      if (VariantMetrics.CNV.Total.HasValue())
        VariantMetrics.CNVStatisticsFlag = true;
    }

    /// <summary>
    /// Returns the value of the first row whose first field equals name exactly and
    /// case-sensitively, or null when no row matches or its second field is empty or NA; later rows
    /// with the same name are ignored.
    /// </summary>
    private string GetValueForName(List<List<string>> summaryData, string name)
    {
      string value = null;

      foreach (var lineFields in summaryData)
        if (lineFields[0].Equals(name))
        {
          if (String.IsNullOrEmpty(lineFields[1]) || lineFields[1].Equals("NA"))
            break;
          value = ParseValue(lineFields[1]);
          break;
        }
      return value;
    }

    private string ParseValue(string value)
    {
      string parsedVal = value;
      // Strips one trailing unit character, so 98.5% becomes 98.5 and 30x becomes 30; other values
      // pass through unchanged.
      if (value.EndsWith("%") || value.EndsWith("x") || value.EndsWith("X")) // % for some percents, x for target coverage and X for maximum read depth
        parsedVal = value.Substring(0, value.Length - 1);

      return parsedVal;
    }

    /// <summary>
    /// Maps a target-region or manifest file to a display name using only its file name without
    /// directory or extension; the unversioned and versioned file names of one panel map to the
    /// same name, and any unlisted file returns its bare file name.
    /// </summary>
    public string GetManifestNameFromFilename(string filename)
    {
      string name = "";
      switch (Path.GetFileNameWithoutExtension(filename))
      {
        case "NexteraRapidCapture_Exome_TargetedRegions":
        case "NexteraRapidCapture_Exome_TargetedRegions_v1.1":
          name = "Nextera Rapid Capture Exome v1.1";
          break;
        case "NexteraRapidCapture_Exome_TargetedRegions_v1.2":
          name = "Nextera Rapid Capture Exome v1.2";
          break;
        case "NexteraRapidCapture_ExpandedExome_TargetedRegions":
        case "NexteraRapidCapture_ExpandedExome_TargetedRegions_v1.0":
          name = "Nextera Rapid Capture Expanded Exome v1.0";
          break;
        case "TruSightAutism_TargetedRegions":
        case "TruSightAutism_TargetedRegions_v1.0":
          name = "TruSight Autism v1.0";
          break;
        case "TruSightCardiomyopathy_TargetedRegions":
        case "TruSightCardiomyopathy_TargetedRegions_v1.0":
          name = "TruSight Cardiomyopathy v1.0";
          break;
        case "TruSightInheritedDisease_TargetedRegions":
        case "TruSightInheritedDisease_TargetedRegions_v1.0":
          name = "TruSight Inherited Disease v1.0";
          break;
        case "TruSightExome_TargetedRegions":
        case "TruSightExome_TargetedRegions_v1.0":
          name = "TruSight Exome v1.0";
          break;
        case "TruSightCancer_TargetedRegions":
        case "TruSightCancer_TargetedRegions_v1.0":
          name = "TruSight Cancer v1.0";
          break;
        case "TruSightOne_TargetedRegions":
        case "TruSightOne_TargetedRegions_v1.0":
          name = "TruSight One v1.0";
          break;
        case "truseq_amplicon_cancer_panel_manifest_afp1_pn15032433_b":
        case "truseq_amplicon_cancer_panel":
          name = "TruSeq Amplicon Cancer Panel";
          break;
        case "TruSightMyeloid_manifest":
          name = "TruSight Myeloid";
          break;
        default:
          name = Path.GetFileNameWithoutExtension(filename);
          break;
      }

      return name;
    }

    /// <summary>
    /// Chooses which groups are written and in what order; it appends to MetricsForSummaryFile, so
    /// callers clear the list first, as both writers do. The SV and CNV groups are not included,
    /// and an override must add groups in the same order on every instance for the multi-sample
    /// writer to line up columns.
    /// </summary>
    public virtual void SetMetricsForSummaryFile()
    {
      MetricsForSummaryFile.Add(SampleMetrics);
      MetricsForSummaryFile.Add(ReadMetrics);
      MetricsForSummaryFile.Add(BaseMetrics);
      MetricsForSummaryFile.Add(CoverageMetrics);
      MetricsForSummaryFile.Add(FragmentLengthMetrics);
      MetricsForSummaryFile.Add(VariantMetrics.SNV);
      MetricsForSummaryFile.Add(VariantMetrics.Indel);
      MetricsForSummaryFile.Add(VariantMetrics.Insertion);
      MetricsForSummaryFile.Add(VariantMetrics.Deletion);
    }

    /// <summary>
    /// Writes a multi-sample table with one column per instance. The list must be non-empty, since
    /// the first instance sets the number of groups, and group i of every instance is paired with
    /// group i of the first. Notes are not written here, and an existing file at Path is
    /// overwritten.
    /// </summary>
    public static void WriteSummaryMetrics(List<WorkflowSummaryMetrics> metricsGroup, string Path, string Header = null)
    {
      foreach (WorkflowSummaryMetrics metricsGroup1 in metricsGroup)
      {
        metricsGroup1.MetricsForSummaryFile.Clear();
        metricsGroup1.SetMetricsForSummaryFile();
      }
      
      using (var writer = new StreamWriter(Path))
      {
        if (!string.IsNullOrEmpty(Header))
        {
          writer.WriteLine(Header);
        }

        for (int i = 0; i < metricsGroup[0].MetricsForSummaryFile.Count(); i++)
        {
          var nestedMetrics = new List<MetricsGroup>();
          for (int j = 0; j < metricsGroup.Count(); j++)
          {
            nestedMetrics.Add(metricsGroup[j].MetricsForSummaryFile[i]);
          }
          MetricsGroup.Write(nestedMetrics, writer);
        }
      }
    }

    /// <summary>
    /// Writes one instance as a two-column report: the optional header, the notes in
    /// NotesForSummaryFile, a blank line written even when there are no notes, then each chosen
    /// group's name,value rows with unset metrics omitted.
    /// </summary>
    public void WriteSummaryMetrics(string Path, string Header = null)
    {
      MetricsForSummaryFile.Clear();
      SetMetricsForSummaryFile();

      using (var writer = new StreamWriter(Path))
      {
        if (!string.IsNullOrEmpty(Header))
        {
          writer.WriteLine(Header);
        }

        if (NotesForSummaryFile != null && NotesForSummaryFile.Count > 0)
        {
          foreach (SummaryNotes notes in NotesForSummaryFile)
            notes.Write(writer);
        }
        writer.WriteLine();
        if (MetricsForSummaryFile != null && MetricsForSummaryFile.Count > 0)
        {
          foreach (MetricsGroup metricsGroup in MetricsForSummaryFile)
            metricsGroup.Write(writer);
        }
      }
    }

    /// <summary>
    /// Empty by default, so the Notes field is only written if a caller or an override adds it
    /// here.
    /// </summary>
    public List<SummaryNotes> NotesForSummaryFile = new List<SummaryNotes>();
    /// <summary>
    /// Rebuilt by SetMetricsForSummaryFile at the start of each write, so changes made to it
    /// directly are discarded when a report is written.
    /// </summary>
    public List<MetricsGroup> MetricsForSummaryFile = new List<MetricsGroup>();
  }
}
