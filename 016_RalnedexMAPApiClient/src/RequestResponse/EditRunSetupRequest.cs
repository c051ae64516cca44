/*
 * Data contract for editing the setup of an existing run, identified by RunId. It carries cycle
 * counts, the experiment name and description, a kit id, custom primer flags, and lists of
 * samples, libraries and analysis parameters.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    [DataContract]
    public class EditRunSetupRequest
    {
        [DataMember]
        public long RunId { get; set; }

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
        public string RunDescription { get; set; }

        /// <summary>
        /// A numeric kit id, unlike the string ids that LibraryDto uses for its sample and index
        /// references.
        /// </summary>
        [DataMember]
        public long KitId{ get; set; }

        [DataMember]
        public bool HasRead1CustomPrimer { get; set; }
        [DataMember]
        public bool HasRead2CustomPrimer { get; set; }
        [DataMember]
        public bool HasIndex1CustomPrimer { get; set; }
        [DataMember]
        public bool HasIndex2CustomPrimer { get; set; }


        /// <summary>
        /// Nothing here initialises the three lists, so each one is null unless it is set or
        /// deserialized.
        /// </summary>
        [DataMember]
        public List<SampleDto> Samples { get; set; }

        [DataMember]
        public List<LibraryDto> Libraries { get; set; }

        [DataMember]
        public List<AnalysisParameterDto> Parameters { get; set; }

        [DataMember]
        public bool DontAppendAnalysisId { get; set; }
    }
}
