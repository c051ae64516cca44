using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Module-only creation. Use CreateModuleFullSetup when kits or resources must be sent in the
    /// same call.
    /// </summary>
    [DataContract]
    public class CreateModuleRequest
    {
        /// <summary>
        /// Name of the Module to create
        /// </summary>
        [DataMember]
        public string ModuleName { get; set; }

        /// <summary>
        /// Initial version of the Module to create
        /// </summary>
        [DataMember]
        public string VersionName { get; set; }

        /// <summary>
        /// Display name of the created Module
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// Number of bases for Read 1
        /// </summary>
        [DataMember]
        public int DefaultRead1Length { get; set; }

        /// <summary>
        /// Number of bases for Read 2
        /// </summary>
        [DataMember]
        public int DefaultRead2Length { get; set; }

        /// <summary>
        /// Number of bases for Index 1
        /// </summary>
        [DataMember]
        public int DefaultIndex1Length { get; set; }

        /// <summary>
        /// Number of bases for Index 2
        /// </summary>
        [DataMember]
        public int DefaultIndex2Length { get; set; }

        /// <summary>
        /// RTA version used on the instrument
        /// </summary>
        [DataMember]
        public string RtaVersion { get; set; }

        /// <summary>
        /// Chemistry type used for this module (amplicon,hybridization)
        /// </summary>
        [DataMember]
        public string ChemistryType { get; set; }

        [DataMember]
        public string OutputFolderLocation { get; set; }

        /// <summary>
        /// Description of the Module to create
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Workflow directory name
        /// </summary>
        [DataMember]
        public string DirectoryName { get; set; }

        /// <summary>
        /// Workflow Dll file name
        /// </summary>
        [DataMember]
        public string DllFileName { get; set; }

        /// <summary>
        /// List of indices
        /// </summary>
        [DataMember]
        public List<IndexSequence> IndexSequences { get; set; }

        /// <summary>
        /// List of supported kits
        /// </summary>
        [DataMember]
        public List<string> SupportedKits { get; set; }

        /// <summary>
        /// The mode in which the module is running (R&U, RUO)
        /// </summary>
        [DataMember]
        public string ModuleRegulatoryMode { get; set; }

        /// <summary>
        /// Types of instruments for which the module can be set up
        /// </summary>
        [DataMember]
        public string ModuleInstrumentTypes { get; set; }

        /// <summary>
        /// Set by system admin to allow import of external data (non-MiSeq)
        /// </summary>
        [DataMember]
        public bool AllowImport { get; set; }
    }

    /// <summary>
    /// Index entry shared by module, kit and kit update requests.
    /// </summary>
    [DataContract]
    public class IndexSequence
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int IndexReadNumber { get; set; }
        [DataMember]
        public string Sequence { get; set; }

    }
}
