/*
 * Utility enumerations. ValueSemantics is passed to FilePath.Validate and is not serialized, while
 * ExecutionMode and OperatingSystem are data contracts serialized by member name.
 */
using System.Runtime.Serialization;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Utils
{
    public enum ValueSemantics
    {
        CanBeNull,
        CanBeEmptyString,
        MustHaveNonEmptyString
    }

    [DataContract]
    public enum ExecutionMode
    {
        [EnumMember]
        CommandLine,
        [EnumMember]
        Service
    }

    [DataContract]
    public enum OperatingSystem
    {
        [EnumMember]
        Windows,
        [EnumMember]
        Linux
    }
}
