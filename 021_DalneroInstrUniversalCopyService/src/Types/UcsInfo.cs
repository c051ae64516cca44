/*
 * Data contract describing the running service: version, executable path, command line, config
 * file, machine, user and build configuration, plus host platform and execution mode.
 */
using System.Runtime.Serialization;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [DataContract]
    public class UcsInfo
    {
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public string ExecutablePath { get; set; }
        [DataMember]
        public string CommandLine { get; set; }
        [DataMember]
        public string ConfigFilePath { get; set; }
        [DataMember]
        public string MachineName { get; set; }
        /// <summary>
        /// This file has no using System, so OperatingSystem resolves to the Utils enum. Adding
        /// that using would make the name ambiguous.
        /// </summary>
        [DataMember]
        public OperatingSystem HostPlatform { get; set; }
        [DataMember]
        public ExecutionMode ExecutionMode { get; set; }
        [DataMember]
        public string UserName { get; set; }
        [DataMember]
        public string BuildConfiguration { get; set; }
    }
}
