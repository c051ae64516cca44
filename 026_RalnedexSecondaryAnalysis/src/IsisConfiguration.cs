using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Isis.Shared;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// The analysis settings of IsisConfigSettings.tsv (key, tab, value). Each key names a field
    /// below, ignoring case; a key that is absent keeps the default given here, and an unknown key
    /// is ignored. The last configuration made is the one GetConfiguration() hands out, so the
    /// worker's settings reach every wrapper of the analysis.
    /// </summary>
    public class IsisConfiguration
    {
        private static readonly object ConfigLock = new object();
        private static IsisConfiguration _current;

        // Files and folders
        public string GenomePath = null;
        public string TempFolder = Path.GetTempPath();
        public bool RetainTempFiles = false;
        public bool CopyToRTAOutputPath = false;
        public int FileCopyWaitFinishTimeInSeconds = 3600;
        public string PostRunCommand = null;

        // Processes and cluster
        public bool UseCluster = false;
        public string ClusterQueueName = null;
        public int ClusterCoresPerSlot = 1;
        public float ClusterGigabytesPerSlot = 4.0f;
        public int ClusterMinNumCoresOnNode = 1;
        public float MaximumGigabytesPerProcess = 16.0f;
        public int FastqProcessCount = 0;
        public int BamSummaryThreads = 0;
        public string BamSummaryMethod = null;
        public bool EnableBamStatsByProcess = true;
        public bool EnableHTTPService = false;
        public bool DisablePlotGeneration = false;

        // Base calls and FASTQ
        public bool ConvertMissingBCLsToNoCalls = true;
        public bool CreateFastqForIndexReads = false;
        public bool FilterNonPFReads = true;
        public bool ReportDemuxToInterops = true;
        public float AdapterTrimmingStringency = 0.9f;
        public int NMaskShortAdapterReads = 10;
        public float ReadStitchMinimumMatch = 0.9f;
        public int MinimumAlignReadLength = 32;

        // Aligners
        public double AmpliconAlignerMaxDistance = 0.04;
        public double AmpliconAlignerMaxShortReadDistance = 0.1;
        public int MaximumMegabasesIsaacIndex = 4000;
        public int IsaacMemoryLimitFudgeFactor = 4;
        public int GATKDownsampleDepth = 0;

        // Variant calling and annotation
        public SupportedVariantCallers DefaultVariantCaller = SupportedVariantCallers.SomaticVariantCaller;
        public SupportedVariantAnnotators VariantAnnotation = SupportedVariantAnnotators.Mars;
        public double VariantFilterQualityCutoff = 20;
        public int IndelRepeatFilterCutoff = 8;
        public bool ReportIndelRepeatCount = false;
        public bool DisableVQSR = false;
        public string EldeNoServiceUri = null;
        public string EldeNoServiceBaseSpaceToken = null;
        public int EldeNoServiceChunkTimeOut = 0;
        public int EldeNoServiceTotalTimeOut = 0;

        /// <summary>
        /// The configuration in use: the one made last, else the defaults.
        /// </summary>
        public static IsisConfiguration GetConfiguration()
        {
            lock (ConfigLock)
            {
                return _current ?? (_current = new IsisConfiguration());
            }
        }

        /// <summary>
        /// Makes the configuration of these settings (keys of IsisConfigSettings.tsv) the one in use.
        /// </summary>
        public static IsisConfiguration GetConfiguration(Dictionary<string, string> settings)
        {
            var config = new IsisConfiguration();
            if (settings != null)
            {
                foreach (var setting in settings)
                {
                    var field = typeof(IsisConfiguration).GetField(setting.Key.Trim(),
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (field == null) continue;
                    var type = field.FieldType;
                    field.SetValue(config, type.IsEnum
                        ? Enum.Parse(type, setting.Value, true)
                        : Convert.ChangeType(setting.Value, type, CultureInfo.InvariantCulture));
                }
            }
            lock (ConfigLock)
            {
                _current = config;
            }
            return config;
        }
    }
}
