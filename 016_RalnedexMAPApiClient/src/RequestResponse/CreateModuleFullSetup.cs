using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    /// <summary>
    /// Same fields as CreateModuleRequest plus CreateModuleVersionOnly, Kits and Resources. Keep
    /// the shared members in step with that class. Member names are the wire names, so renaming a
    /// property changes the contract.
    /// </summary>
    [DataContract]
    public class CreateModuleFullSetup
    {
        /// <summary>
        /// Name of the Module to create
        /// </summary>
        [DataMember]
        public string ModuleName { get; set; }

        /// <summary>
        /// Initial version of the Module to create (can only create a module version for existing modules)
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

        /// <summary>
        /// No summary here. The value is passed through as given.
        /// </summary>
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

        /// <summary>
        /// If true do not create a module, only create module version if supplied
        /// </summary>
        [DataMember]
        public bool CreateModuleVersionOnly { get; set; }

        /// <summary>
        /// list of kits to be created or updated
        /// </summary>
        [DataMember]
        public List<KitSetup> Kits { get; set; }

        /// <summary>
        /// List of resources to be created or updated
        /// </summary>
        [DataMember]
        public List<ResourceSetup> Resources { get; set; }
    }

    /// <summary>
    /// Kit definition nested in module setup and reinstall requests. It names its lengths
    /// DefaultRead1Length and DefaultRead2Length, while KitSetupRequest uses DefaultReadLength1 and
    /// DefaultReadLength2. These are different wire names and must not be unified casually.
    /// </summary>
    [DataContract]
    public class KitSetup
    {
        /// <summary>
        /// kit name
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// kit description
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// index startegy
        /// </summary>
        [DataMember]
        public string IndexStrategy { get; set; }

        /// <summary>
        /// read type (single, paired)
        /// </summary>
        [DataMember]
        public string ReadType { get; set; }

        /// <summary>
        /// defualt length for read 1
        /// </summary>
        [DataMember]
        public int DefaultRead1Length { get; set; }

        /// <summary>
        /// default length for read 2
        /// </summary>
        [DataMember]
        public int DefaultRead2Length { get; set; }

        /// <summary>
        /// indices supported by kit
        /// </summary>
        [DataMember]
        public List<IndexSequence> Indices { get; set; }

        /// <summary>
        /// modules supported by kit
        /// </summary>
        [DataMember]
        public List<string> SupportedModules { get; set; }
        
        /// <summary>
        /// resources (manifest files) associated with kit
        /// </summary>
        [DataMember]
        public List<ResourceSetup> KitResources { get; set; }

        /// <summary>
        /// has the kit been create by an admin
        /// </summary>
        [DataMember]
        public bool UserCreated { get; set; }
    }

    /// <summary>
    /// Resource entry shared by module setup and by kits through KitResources.
    /// </summary>
    [DataContract]
    public class ResourceSetup
    {
        /// <summary>
        /// resource type (Analysis, SampleSheet, Manifest, Input)
        /// </summary>
        [DataMember]
        public string Type { get; set; }

        /// <summary>
        /// The format (File, Path, XML, JSON, etc.
        /// </summary>
        [DataMember]
        public string Format { get; set; }

        /// <summary>
        /// Name of the resource
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Value of the resource (folder path, file path, username, select list)
        /// </summary>
        [DataMember]
        public string Value { get; set; }

        /// <summary>
        /// determines if the resource is the default for the analysis type
        /// </summary>
        [DataMember]
        public bool IsDefaultForType { get; set; }

        /// <summary>
        /// determines if the resource is specific for a module version
        /// </summary>
        [DataMember]
        public bool IsVersionSpecific { get; set; }
    }
}
