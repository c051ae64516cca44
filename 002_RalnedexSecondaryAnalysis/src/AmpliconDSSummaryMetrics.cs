/*
 * Holds one sample's amplicon summary metrics and reads the values for many samples back from a
 * multi-column summary CSV. Nested groups add pool-specific metrics and a mean amplicon coverage
 * to the inherited groups, and SetMetricsForSummaryFile adds the groups to MetricsForSummaryFile
 * in a fixed order. ParseMultiSummaryFile loads the CSV into rows and passes them to
 * ParseMultiSummaryMetrics. That method creates one object per sample column and uses reflection
 * to walk every public metric in each group. For each metric it finds the row whose first cell
 * equals the metric's Name through GetValuesForName, then parses that sample's cell according to
 * the metric's value type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ralnedex.SecondaryAnalysis;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
  /// <summary>
  /// Generate workflow-specific information into a summary metrics object.
  /// </summary>
  public class AmpliconDSSummaryMetrics : WorkflowSummaryMetrics
  {
    public class AmpliconDSMetricsGroup : MetricsGroup
    {
      /// <summary>
      /// Each Name string is also the row label the parser matches, so changing one stops existing
      /// CSV rows from being found for that metric.
      /// </summary>
      public SummaryMetric<string> Manifest1 = new SummaryMetric<string>("Manifest1");
      public SummaryMetric<string> Manifest2 = new SummaryMetric<string>("Manifest2");
      /// <summary>
      /// "{0:N0}" adds group separators and drops decimals, so 12345 shows as "12,345" under an
      /// English culture.
      /// </summary>
      public SummaryMetric<int?> NumberOfRegions1 = new SummaryMetric<int?>("Number of amplicons (FPA)", "{0:N0}");
      public SummaryMetric<int?> NumberOfRegions2 = new SummaryMetric<int?>("Number of amplicons (FPB)", "{0:N0}");
      
      public SummaryMetric<long?> RegionsTotalLength1 = new SummaryMetric<long?>("Total length of amplicons (FPA)", "{0:N0}");
      public SummaryMetric<long?> RegionsTotalLength2 = new SummaryMetric<long?>("Total length of amplicons (FPB)", "{0:N0}");

      public SummaryMetric<string> AdaptersTrimmed1 = new SummaryMetric<string>("Adapters Trimmed (FPA)");
      public SummaryMetric<string> AdaptersTrimmed2 = new SummaryMetric<string>("Adapters Trimmed (FPB)");

      /// <summary>
      /// The " bp" suffix is part of the format string, so 150 shows as "150 bp".
      /// </summary>
      public SummaryMetric<int?> MedianReadLength1 = new SummaryMetric<int?>("Median Read Length (FPA)", "{0:N0} bp");
      public SummaryMetric<int?> MedianReadLength2 = new SummaryMetric<int?>("Median Read Length (FPB)", "{0:N0} bp");
    }

    public class AmpliconDSCoverageMetricsGroup : CoverageMetricsGroup
    {
      /// <summary>
      /// "{0:F1}" keeps one decimal place: 1234.56 shows as "1234.6".
      /// </summary>
      public SummaryMetric<double?> RegionCoverageMean = new SummaryMetric<double?>("Amplicon mean coverage", "{0:F1}");
    }

    public AmpliconDSMetricsGroup      AmpliconDSMetrics      = new AmpliconDSMetricsGroup();
    public AmpliconDSCoverageMetricsGroup CoverageMetrics = new AmpliconDSCoverageMetricsGroup();

    public AmpliconDSSummaryMetrics()
    {
    }

    public AmpliconDSSummaryMetrics(string Path)
      : base(Path)
    {
    }

    /// <summary>
    /// Groups are added in this order; the three variant groups are added one by one rather than as
    /// their container.
    /// </summary>
    public override void SetMetricsForSummaryFile()
    {
      MetricsForSummaryFile.Add(SampleMetrics);
      MetricsForSummaryFile.Add(AmpliconDSMetrics);
      MetricsForSummaryFile.Add(ReadMetrics);
      MetricsForSummaryFile.Add(BaseMetrics);
      MetricsForSummaryFile.Add(CoverageMetrics);
      MetricsForSummaryFile.Add(VariantMetrics.SNV);
      MetricsForSummaryFile.Add(VariantMetrics.Insertion);
      MetricsForSummaryFile.Add(VariantMetrics.Deletion);
    }

    public static AmpliconDSSummaryMetrics[] ParseMultiSummaryFile(string Path)
    {
      // A missing file fails here with a plain Exception naming the path, before any parsing
      // starts.
      if (!File.Exists(Path)) throw new Exception(string.Format("path '{0}' doesn't exist", Path));
      List<List<string>> summaryData = CSVReader.ParseCSVReportFile(Path, false);
      return ParseMultiSummaryMetrics(summaryData);
    }

    public static AmpliconDSSummaryMetrics[] ParseMultiSummaryMetrics(List<List<string>> summaryData)
    {
      // The second row sets the sample count as its number of cells minus the label cell, so
      // ["Sample ID","A","B","C"] gives 3. The data therefore needs at least two rows.
      var numSamples = summaryData[1].Count() - 1;
      var outSummaryMetrics = new AmpliconDSSummaryMetrics[numSamples];
      for (var i = 0; i < numSamples; i++)
      {
        outSummaryMetrics[i] = new AmpliconDSSummaryMetrics();
        // Public instance fields declared in base classes are returned too, so inherited groups
        // are filled alongside the ones declared here.
        var allFields = outSummaryMetrics[i].GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
        foreach (var fieldInfo in allFields)
        {
          var theValue = fieldInfo.GetValue(outSummaryMetrics[i]);
          var allMetrics = new List<object>();
          // Only an exact VariantMetricsGroup is expanded one level, so that groups held inside it
          // are reached; every other field value is checked directly.
          if(typeof(VariantMetricsGroup) == theValue.GetType()) 
          {
            var subFields = theValue.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var sfieldInfo in subFields) allMetrics.Add(sfieldInfo.GetValue(theValue));
          }
          else
          {
            allMetrics.Add(theValue);
          }

          foreach (var metric in allMetrics)
          {
            // Values that are not a MetricsGroup are skipped, so public non-group fields stay
            // untouched.
            if (metric is MetricsGroup)
            {
              var metricGroup = (MetricsGroup)metric;
              var innerSubFields = metricGroup.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
              foreach (var fieldInfo3 in innerSubFields)
              {
                var type = fieldInfo3.GetValue(metricGroup).GetType();
                // Only generic field values are read. The first generic argument selects the parse
                // branch below.
                if (type.IsGenericType)
                {
                  var valueType = type.GetGenericArguments()[0];
                  if (valueType == typeof(String))
                  {
                    var metricString = (SummaryMetric<string>)fieldInfo3.GetValue(metricGroup);
                    var valuesParsed = GetValuesForName(summaryData, metricString.Name);
                    // The label has been removed, so index i is sample i's cell. A missing row
                    // leaves the metric as constructed, and a row with fewer cells than the sample
                    // count makes this index throw.
                    if (valuesParsed.Count() > 0) metricString.Value = valuesParsed[i];
                  }
                  else if (valueType == typeof(int?))
                  {
                    var metricInt = (SummaryMetric<int?>)fieldInfo3.GetValue(metricGroup);
                    var valuesParsed = GetValuesForName(summaryData, metricInt.Name);
                    if (valuesParsed.Count() > 0)
                    {
                      int intValue;
                      // A failed TryParse leaves Value as constructed, and that includes the empty
                      // string that "NA" becomes; numeric parsing follows the current culture.
                      if (int.TryParse(valuesParsed[i], out intValue)) metricInt.Value = intValue;
                    }
                  }
                  else if (valueType == typeof(uint?))
                  {
                    var metricUint = (SummaryMetric<uint?>)fieldInfo3.GetValue(metricGroup);
                    var valuesParsed = GetValuesForName(summaryData, metricUint.Name);
                    if (valuesParsed.Count() > 0)
                    {
                      uint uintValue;
                      if (uint.TryParse(valuesParsed[i], out uintValue)) metricUint.Value = uintValue;
                    }
                  }
                  else if (valueType == typeof(long?))
                  {
                    var metricLong = (SummaryMetric<long?>)fieldInfo3.GetValue(metricGroup);
                    var valuesParsed = GetValuesForName(summaryData, metricLong.Name);
                    if (valuesParsed.Count() > 0)
                    {
                      long longValue;
                      if (long.TryParse(valuesParsed[i], out longValue)) metricLong.Value = longValue;
                    }
                  }
                  else if (valueType == typeof(double?))
                  {
                    var metricDouble = (SummaryMetric<double?>)fieldInfo3.GetValue(metricGroup);
                    var valuesParsed = GetValuesForName(summaryData, metricDouble.Name);
                    if (valuesParsed.Count() > 0)
                    {
                      double doubleValue;
                      if (double.TryParse(valuesParsed[i], out doubleValue)) metricDouble.Value = doubleValue;
                    }
                  }
                  else if (valueType == typeof(float?))
                  {
                    var metricFloat = (SummaryMetric<float?>)fieldInfo3.GetValue(metricGroup);
                    var valuesParsed = GetValuesForName(summaryData, metricFloat.Name);
                    if (valuesParsed.Count() > 0)
                    {
                      float floatValue;
                      if (float.TryParse(valuesParsed[i], out floatValue)) metricFloat.Value = floatValue;
                    }
                  }
                  else if (valueType == typeof(bool?))
                  {
                    var metricBool = (SummaryMetric<bool?>)fieldInfo3.GetValue(metricGroup);
                    var valuesParsed = GetValuesForName(summaryData, metricBool.Name);
                    if (valuesParsed.Count() > 0)
                    {
                      bool boolValue;
                      if (bool.TryParse(valuesParsed[i], out boolValue)) metricBool.Value = boolValue;
                    }
                  }
                  else
                  {
                    // Any other value type stops all parsing with an ApplicationException naming
                    // the type, so a new SummaryMetric type argument needs its own branch here.
                    throw new ApplicationException(string.Format("Cannot parse type {0} in ParseSummaryMetrics.", valueType.FullName));
                  }
                }
              }
            }
          }
        }
      }
      return outSummaryMetrics;
    }
    
    static List<string> ParseMultiValue(string multivalue)
    {
      // Splits on commas and cleans each piece, so "12%,NA,40x" gives "12", "" and "40"; spaces
      // are kept, so " NA" is not treated as NA.
      var rawValues = multivalue.Split(",".ToCharArray());
      var parsedValues = new List<string>();
      foreach (var value in rawValues) parsedValues.Add(ParseValue(value));
      return parsedValues;
    }

    static string ParseValue(string value)
    {
      // Null, empty and the exact text "NA" all become "", which numeric TryParse rejects and
      // string metrics store as it is.
      if (string.IsNullOrEmpty(value) || value.Equals("NA")) return "";
      string returnValue = value;
      // Only one trailing %, x or X is removed: "98.5%" gives "98.5", "250x" gives "250" and "5%%"
      // gives "5%".
      if(value.EndsWith("%") || value.EndsWith("x") || value.EndsWith("X")) returnValue = value.Substring(0, value.Length - 1);
      return returnValue;
    }

    static List<string> GetValuesForName(List<List<string>> summaryData, string name)
    {
      foreach (var entry in summaryData)
      {
        // The label must match exactly, case included. If a label repeats, the first matching row
        // wins, and every row needs at least one cell for entry[0].
        if(!entry[0].Equals(name)) continue;
        var values = entry.Skip(1).Select(x => ParseValue(x)).ToList();
        return values;
      }
      // An empty list tells callers the metric is absent, and they then leave it untouched.
      return new List<string>(); //didnt find it, so return empty
    }
  }
}
