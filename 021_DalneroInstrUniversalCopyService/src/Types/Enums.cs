/*
 * Enumerations used by the contract types. Every value has EnumMember, so DataContractSerializer
 * writes and reads it by member name, and renaming a member changes the serialized form.
 */
using System.Runtime.Serialization;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [DataContract]
    public enum IncidentType
    {
        [EnumMember]
        Warning,
        [EnumMember]
        Error
    }

    [DataContract]
    public enum OutputChannelState
    {
        [EnumMember]
        Online,
        [EnumMember]
        Offline
    }

    /// <summary>
    /// OutputChannelContract.Validate has specific checks only for FileCopy and BaseSpace.
    /// </summary>
    [DataContract]
    public enum OutputChannelType
    {
        [EnumMember]
        BaseSpaceInstrumentLog,
        [EnumMember]
        BaseSpace,
        [EnumMember]
        FileCopy,
        [EnumMember]
        LocalLan
    }

    [DataContract]
    public enum RunState
    {
        [EnumMember]
        Active,
        [EnumMember]
        CleaningUp,
        [EnumMember]
        Done,
        [EnumMember]
        Deleting,
        [EnumMember]
        Completed
    }

    /// <summary>
    /// Signal.SignalType picks ServiceApi when FilePath is blank and FileExistence otherwise.
    /// </summary>
    [DataContract]
    public enum SignalType
    {
        [EnumMember]
        FileExistence,
        [EnumMember]
        ServiceApi
    }

    [DataContract]
    public enum UploadClassification {
        [EnumMember]
        Run,
        [EnumMember]
        Analysis,
        [EnumMember]
        NonRun
    }
}
