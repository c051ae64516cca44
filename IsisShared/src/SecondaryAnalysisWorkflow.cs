using System.Collections.Generic;
using System.Xml.Serialization;

namespace Isis.Shared
{
    /// <summary>
    /// The settings of one analysis: the general ones every workflow has, and the amplicon or
    /// resequencing ones that only their workflow sets (null otherwise). A worker fills them from
    /// the configuration and the sample sheet; the whole object is written out with the
    /// CompletedJobInfo.xml record.
    /// </summary>
    public class SecondaryAnalysisWorkflow
    {
        public string Analysis;
        public string WorkflowVersion;
        public GeneralWorkflowSettings WorkflowSettings = new GeneralWorkflowSettings();
        public AmpliconWorkflowSettings AmpliconSettings;
        public ResequencingWorkflowSettings ResequencingSettings;

        public class GeneralWorkflowSettings
        {
            public SupportedVariantCallers VariantCaller;
            public VariantCallerSettings VarCallerSettings = new VariantCallerSettings();

            public List<string> AdapterSequences = new List<string>();
            public List<string> AdapterSequences2 = new List<string>();
            public bool TrimFastq;
            public bool ReverseComplement;
            public int ReadTrimQualityScoreLevel;
            public bool StitchReads;

            /// <summary>
            /// Zero or less places no limit on the number of threads.
            /// </summary>
            public int MaximumThreadCount;
            public bool FastQInput;
            public bool ComputePerTileStats = true;
            public bool CompressBam = true;

            public string AdditionalBwaAlignOptions;
            public string AdditionalBwaSamOptions;
            public string AdditionalGatkOptions;
            public string AdditionalIsaacOptions;
            public string AdditionalStarlingOptions;

            public string AnnotationFolder;
            public string ClusterQueueName;
            public string PostRunCommand;

            /// <summary>
            /// Executable name (lower case) to the path given by a CustomExecutablePath* setting.
            /// </summary>
            [XmlIgnore]
            public Dictionary<string, string> CustomExecutablePaths = new Dictionary<string, string>();
        }

        public class VariantCallerSettings
        {
            public VariantCallingFilterSettings Filters = new VariantCallingFilterSettings();
            public bool OutputGenomeVcf;
            public bool GVcfBlockCompression = true;

            public SupportedVariantAnnotators Annotation;
            public SupportedVariantAnnotators SVAnnotation;
            public string AnnotationSource;
            public string AnnotationConfig;
            public string IASDatabaseVersion;
            public bool AnnotateHGMD;
            public List<string> SkipAnnotationForVariantFilter;
            public string DbSNPVersion;
        }

        public class AmpliconWorkflowSettings
        {
            public bool StitchReads;
            public int TruSeqAmpliconAlignerMaxIndelSize;
            public bool CallCNV;
            public double PseudoCount;
            public bool GenerateAggregates;
            public bool IsCFTRScreen;
        }

        public class ResequencingWorkflowSettings
        {
            public SupportedAligners Aligner;
            public IndelRealignment PerformIndelRealignment;
            public bool FlagPCRDuplicates;
            public bool FilterOffTargetVariants;
            public bool PicardHsMetrics;
            public SupportedSVCallers SVDetection;
        }
    }
}
