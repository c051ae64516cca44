using System.IO;
using System.Xml.Serialization;

namespace CallSomaticVariants
{
    /// <summary>
    /// Settings of the somatic variant caller. Defaults come from SomaticVariantCallerOptions.xml
    /// beside the program (LoadFromFile, an XML-serialized ApplicationOptions); the command line
    /// overrides them (Program).
    /// </summary>
    public class ApplicationOptions
    {
        public enum NoiseModelEnum
        {
            Flat,   // AppliedNoiseLevel, or the minimum base-call quality when that is -1
            Window  // mean base-call error of the bases around the position
        }

        public enum StrandBiasModelEnum
        {
            Poisson,  // each strand judged against the variant's frequency over both strands
            Extended  // each strand judged against the variant's frequency on the other strand
        }

        public enum QualityModelEnum
        {
            Poisson, // tail of the Poisson distribution of base-call errors
            Sigmoid  // logistic approximation of that tail
        }

        // -B, -g, -r: folder of the BAMs, genome folders (in genome-number order), run folder
        public string BAMFolder;
        public string[] GenomePaths;
        public string RunFolder;

        public float MinimumFrequency = 0.01f;                  // -f: lower frequencies are not called
        public bool FilterOutVariantsPresentOnlyOneStrand;      // -fo
        public int MinimumBaseCallQuality = 20;                 // -b: lower base calls are not counted
        public int MaximumVariantQScore = 100;                  // -q
        public int MinimumCoverage = 10;                        // -c: lower depths get LowDP
        public float StrandBiasAcceptanceCriteria = 0.5f;       // -s: higher bias scores get SB
        public int MinimumVariantQScore = 20;                   // -a: lower scores are not called
        public int FilteredVariantQScore = 20;                  // -F: lower scores get q<F>
        public bool OutputgVCFFiles;                            // -gVCF: X.genome.vcf, else X.vcf
        public bool OnlyCallInIntervals;                        // -i: only in Intervals_<n>.picard
        public bool PhaseSNPs;                                  // -PhaseSNPs
        public int MaxPhaseSNPLength = 3;                       // -MaxPhaseSNPLength
        public bool OnlyUseProperPairs;                         // -p
        public QualityModelEnum QualityModel = QualityModelEnum.Poisson;   // -QModel
        public int MaxNumThreads = 1;                           // -t: BAMs called at once

        public NoiseModelEnum NoiseModel = NoiseModelEnum.Flat;
        public int AppliedNoiseLevel = -1;
        public int NoiseModelHalfWindow = 1;
        public StrandBiasModelEnum StrandBiasModel = StrandBiasModelEnum.Poisson;
        public bool OutputMutualInformationFiles;               // X.MutualInformation.txt per BAM

        public static ApplicationOptions LoadFromFile(string path)
        {
            using (var stream = File.OpenRead(path))
                return (ApplicationOptions)new XmlSerializer(typeof(ApplicationOptions)).Deserialize(stream);
        }
    }
}
