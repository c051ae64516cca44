/*
 * UpdateModuleRequest names a workflow and a DLL version. ReinstallModuleRequest inherits both
 * members and adds an import flag and a list of KitSetup entries.
 */
namespace Ralnedex.MAP.Api.Client.RequestResponse
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class UpdateModuleRequest
    {
        [DataMember]
        public string WorkflowName { get;set; }
        [DataMember]
        public string DllVersion { get; set; }
    }

    [DataContract]
    public class ReinstallModuleRequest : UpdateModuleRequest
    {
        [DataMember]
        public bool AllowImport { get; set; }

        [DataMember]
        public List<KitSetup> Kits { get; set; }
    }
}
