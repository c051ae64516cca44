/*
 * Decides whether a sample sheet [Settings] key is one the analysis accepts, by checking it
 * against a fixed set of names and against one name prefix. The set is built once when the class
 * is first used and is only read after that, so every call checks against the same names.
 */
using System;
using System.Collections.Generic;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Has no state apart from the name set, and nothing here changes that set.
    /// </summary>
    public static class SampleSheetUtils
    {
        /// <summary>
        /// The [Settings] keys that the analysis core reads (a workflow adds its own names).
        /// </summary>
        private static readonly HashSet<string> SettingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "adapter", "adapterread2", "analysisname", "annotatehgmd", "annotationconfig", "appname", "appversion",
            "bamsummarymethod", "bwaalignoptions", "bwasamoptions", "clusterqueuename", "compressbam", "dbsnpversion",
            "fastqinput", "filteroutsinglestrandvariants", "gatkoptions", "ias", "iasversion", "indelrepeatfiltercutoff",
            "isaackuniqueness", "isaacoptions", "isaacseedlength", "maximumthreadcount", "minimumcoveragedepth",
            "minqscore", "pertilestats", "postruncommand", "qualityscoretrim", "read1endwithcycle",
            "read1startfromcycle", "read2endwithcycle", "read2startfromcycle", "reversecomplement",
            "skipannotationforvariantfilter", "starlingoptions", "strandbiasfilter", "trimfastq", "variantannotation",
            "variantcaller", "variantcalleronlyuseproperpairs", "variantcallerqualitymodel", "variantcallphasedsnp",
            "variantcallphasedsnp_maxlength", "variantfilterqualitycutoff", "variantfrequencyemitcutoff",
            "variantfrequencyfiltercutoff", "variantminimumgqcutoff", "variantminimumgqxcutoff",
            "variantminimummqcutoff", "variantminimumqdcutoff", "variantminimumqualcutoff", "variantqualityemitcutoff"
        };

        /// <summary>
        /// True for a setting the core reads, and for CustomExecutablePath&lt;tool&gt;.
        /// </summary>
        public static bool IsValidSampleSheetSetting(string key)
        {
            // Both tests ignore case, so "VariantCaller" matches "variantcaller" and
            // "CustomExecutablePathBwa" passes the prefix test. The key is not trimmed here, so "
            // adapter" with a leading space is rejected.
            return SettingNames.Contains(key) || key.StartsWith("customexecutablepath", StringComparison.OrdinalIgnoreCase);
        }
    }
}
