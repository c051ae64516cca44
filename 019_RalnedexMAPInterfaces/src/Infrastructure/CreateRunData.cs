/*
 * Gathers the data needed to create a run: the module and its version, cycle counts for each read
 * and index, run settings, custom-primer flags, and the sample sheet's samples, libraries and
 * analysis parameters. Each member is a DataMember, so the whole object serializes as one
 * contract, and as a MarshalByRefObject it can be referenced across AppDomains.
 */
namespace Ralnedex.MAP.Interfaces.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class CreateRunData : MarshalByRefObject
    {
        // Module identifier
        [DataMember]
        public string Module { get; set; }

        [DataMember]
        public string ModuleVersion { get; set; }

        // Read1Cycles
        [DataMember]
        public int Read1Cycles { get; set; }

        // Read2Cycles
        [DataMember]
        public int Read2Cycles { get; set; }

        // Index1Cycles
        [DataMember]
        public int Index1Cycles { get; set; }

        // Index2Cycles
        [DataMember]
        public int Index2Cycles { get; set; }

        // Settings Section
        [DataMember]
        public string RunDescription { get; set; }

        [DataMember]
        public string ChemistryType { get; set; }

        [DataMember]
        public string ExperimentName { get; set; }

        [DataMember]
        public long KitId { get; set; }

        [DataMember]
        public bool HasRead1CustomPrimer { get; set; }

        [DataMember]
        public bool HasRead2CustomPrimer { get; set; }

        [DataMember]
        public bool HasIndex1CustomPrimer { get; set; }

        [DataMember]
        public bool HasIndex2CustomPrimer { get; set; }

        [DataMember]
        public bool DontAppendAnalysisId { get; set; }

        // Sample Sheet Section
        [DataMember]
        public List<SampleDto> Samples { get; set; }

        [DataMember]
        public List<LibraryDto> Libraries { get; set; }

        // Analysis Parameters Section
        [DataMember]
        public List<AnalysisParameterDto> Parameters { get; set; }

        [DataMember]
        public bool IsStaged { get; set; }
    }
}
