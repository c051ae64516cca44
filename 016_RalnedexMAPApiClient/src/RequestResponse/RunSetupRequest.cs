/*
 * Data contracts for setting up a run in one request. RunSetupRequest names the module and its
 * version and carries cycle counts, the experiment name, chemistry type, kit id, staging flag, and
 * lists of SampleDto, LibraryDto and AnalysisParameterDto. The edit and requeue request contracts
 * also use these two DTO types.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    [DataContract]
    public class RunSetupRequest
    {
        [DataMember]
        public string Module { get; set; }

        [DataMember]
        public string ModuleVersion { get; set; }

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

        /// <summary>
        /// Unlike CreateRunRequest and EditRunSetupRequest, this contract has no custom primer
        /// flags.
        /// </summary>
        [DataMember]
        public long KitId{ get; set; }

        [DataMember]
        public bool DontAppendAnalysisId { get; set; }

        [DataMember]
        public List<SampleDto> Samples { get; set; }

        [DataMember]
        public List<LibraryDto> Libraries { get; set; }

        [DataMember]
        public List<AnalysisParameterDto> Parameters { get; set; }

        [DataMember]
        public bool IsStaged { get; set; }
    }
    [DataContract]
    public class SampleDto
    {
        /// <summary>
        /// A string, the same type as LibraryDto.SampleId.
        /// </summary>
        [DataMember]
        public string SampleId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Description { get; set; }
    }
    [DataContract]
    public class AnalysisParameterDto
    {
        /// <summary>
        /// A numeric Id alongside the string LibraryId and LibraryName; the other members match
        /// ParameterDto.
        /// </summary>
        [DataMember]
        public long Id { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Value { get; set; }
        [DataMember]
        public string Format { get; set; }
        [DataMember]
        public string LibraryId { get; set; }
        [DataMember]
        public string LibraryName { get; set; }
        [DataMember]
        public string Name { get; set; }
    }
}
