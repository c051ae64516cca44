namespace Isis.Shared
{
    /// <summary>
    /// Cutoffs for emitting variants (passed to the caller) and for filtering them afterwards
    /// (VCFPostProcessor). A filter cutoff of zero turns that filter off; the strand bias filter is
    /// off only at exactly zero.
    /// </summary>
    public class VariantCallingFilterSettings
    {
        // Emit cutoffs, handed to the variant caller
        public double VariantFrequencyEmitCutoff;
        public int MinimumCoverageDepthEmitCutoff;
        public int MinimumQualityEmitCutoff;
        public int MinQScore;
        public bool FilterOutSingleStrandVariants;
        public bool OnlyCallInROI;
        public bool OnlyUseProperPairs;
        public bool CallPhasedSNVs;
        public int MaxSizePhasedSNV;
        public string QualityModel = "poisson";

        // Filter cutoffs, applied to the calls
        public double VariantFrequencyFilterCutoff;
        public int MinimumDepthCutoff;
        public int MinimumGQCutoff;
        public double MinimumGQXCutoff;
        public int MinimumQualCutoff;
        public double MinimumMQCutoff;
        public double MinimumQDCutoff;
        public int IndelRepeatFilterCutoff;
        public double StrandBiasFilterCutoff;
        public bool FilterOffTargetVariants;

        public VariantCallingFilterSettings()
        {
            SetDefaultVariantFilters(null, SupportedVariantCallers.None, 0, 0);
        }

        /// <summary>
        /// Resets every cutoff to the defaults of the given caller. The configured quality cutoff
        /// goes to the quality field that caller writes: GQ for the GATK and the somatic caller,
        /// GQX for Starling, QUAL for FreeBayes. Off-target filtering follows the workflow's
        /// resequencing settings.
        /// </summary>
        public void SetDefaultVariantFilters(SecondaryAnalysisWorkflow workflow, SupportedVariantCallers variantCaller,
            double qualityCutoff, int indelRepeatCutoff)
        {
            VariantFrequencyEmitCutoff = 0.01;
            MinimumCoverageDepthEmitCutoff = 10;
            MinimumQualityEmitCutoff = 20;
            MinQScore = 20;
            FilterOutSingleStrandVariants = false;
            OnlyCallInROI = false;
            OnlyUseProperPairs = false;
            CallPhasedSNVs = false;
            MaxSizePhasedSNV = 3;
            QualityModel = "poisson";

            VariantFrequencyFilterCutoff = 0;
            MinimumDepthCutoff = 0;
            MinimumGQCutoff = 0;
            MinimumGQXCutoff = 0;
            MinimumQualCutoff = 0;
            MinimumMQCutoff = 0;
            MinimumQDCutoff = 0;
            IndelRepeatFilterCutoff = 0;
            StrandBiasFilterCutoff = 0;
            FilterOffTargetVariants = workflow != null && workflow.ResequencingSettings != null &&
                                      workflow.ResequencingSettings.FilterOffTargetVariants;

            switch (variantCaller)
            {
                case SupportedVariantCallers.Gatk:
                    MinimumGQCutoff = (int)qualityCutoff;
                    IndelRepeatFilterCutoff = indelRepeatCutoff;
                    // GATK's SB is a log-scaled score: larger is more biased
                    StrandBiasFilterCutoff = -10;
                    break;
                case SupportedVariantCallers.Starling:
                case SupportedVariantCallers.ISAAC:
                    MinimumGQXCutoff = qualityCutoff;
                    IndelRepeatFilterCutoff = indelRepeatCutoff;
                    StrandBiasFilterCutoff = 10;
                    break;
                case SupportedVariantCallers.SomaticVariantCaller:
                    MinimumGQCutoff = (int)qualityCutoff;
                    VariantFrequencyFilterCutoff = VariantFrequencyEmitCutoff;
                    StrandBiasFilterCutoff = 0.5;
                    break;
                case SupportedVariantCallers.FreeBayes:
                    MinimumQualCutoff = (int)qualityCutoff;
                    IndelRepeatFilterCutoff = indelRepeatCutoff;
                    break;
            }
        }

        /// <summary>
        /// An independent copy, so a step can relax cutoffs without touching the run's settings.
        /// </summary>
        public VariantCallingFilterSettings Clone()
        {
            return (VariantCallingFilterSettings)MemberwiseClone();
        }
    }
}
