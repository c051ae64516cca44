/*
 * Holds one lane's summary metrics as settable float properties with no logic or checks, so any
 * value, including negative or NaN, is stored exactly as assigned.
 */
using System.Xml.Serialization;

namespace QCModuleCommon.Models
{
    public class SummaryForLane
    {
        public float ClusterDensity { get; set; }
        public float PercentPassFilter { get; set; }
        public float Phasing { get; set; }
        public float PrePhasing { get; set; }
        public float ErrorRate { get; set; }
        public float Intensity { get; set; }
        public float ReadsPassFilter { get; set; }
        public float PercentAligned { get; set; }
        public float GtQ30Percent { get; set; }
    }
}
