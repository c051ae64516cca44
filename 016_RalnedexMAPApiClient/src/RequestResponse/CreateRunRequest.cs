/*
 * Data contract for creating a run on a named module and module version. It carries a cycle count
 * for each read and index, the experiment name, the chemistry type, custom primer flags for each
 * read and index, and a staging flag.
 */
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    [DataContract]
    public class CreateRunRequest
    {
        [DataMember]
        public string Module { get; set; }

        [DataMember]
        public string ModuleVersion { get; set; }

        /// <summary>
        /// Cycle counts are plain ints with no range check here, and an unset count arrives as 0.
        /// </summary>
        [DataMember]
        public int Read1Cycles { get; set; }

        [DataMember]
        public int Read2Cycles { get; set; }

        [DataMember]
        public int Index1Cycles { get; set; }

        [DataMember]
        public int Index2Cycles { get; set; }

        [DataMember]
        public string ExperimentName { get; set; }

        [DataMember]
        public string ChemistryType { get; set; }

        [DataMember]
        public bool HasRead1CustomPrimer { get; set; }
        [DataMember]
        public bool HasRead2CustomPrimer { get; set; }
        [DataMember]
        public bool HasIndex1CustomPrimer { get; set; }
        [DataMember]
        public bool HasIndex2CustomPrimer { get; set; }

        /// <summary>
        /// False when omitted.
        /// </summary>
        [DataMember]
        public bool IsStaged { get; set; }
    }
}
