/*
 * Holds the shared records that the API messages carry: exception summaries, incidents, output
 * channel figures, queue figures and folder upload rules. Records implementing IValidatable expose
 * Validate(os), which throws InvalidOperationException when a rule fails. FolderContract and
 * CheckOutputChannelStatus carry real rules, while OutputChannelStats accepts anything.
 * FolderContract checks its three path parts through FilePath.Validate and then each of its file
 * contracts. Incident and FolderContract also build short one-line text forms, and Incident trims
 * long texts through StringUtils.TrimWithEllipses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [System.Runtime.Serialization.DataContractAttribute]
    public class ExceptionInfo
    {
        /// <summary>
        /// With no argument all three fields stay null. Otherwise it keeps the exception as plain
        /// strings: the short type name from GetType().Name (for example
        /// "InvalidOperationException", without a namespace), the message and the stack trace.
        /// </summary>
        public ExceptionInfo(Exception ex = null)
        {
            Type = ex?.GetType().Name;
            Message = ex?.Message;
            // StackTrace is null for an exception that was created but never thrown.
            StackTrace = ex?.StackTrace;
        }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string Type { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string Message { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string StackTrace { get; set; }
    }

#region Incident
    [System.Runtime.Serialization.DataContractAttribute]
    public class Incident
    {
        public Incident()
        { }

        [System.Runtime.Serialization.DataMemberAttribute]
        public IncidentType IncidentType { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string UcsRunId { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string ContextDescription { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string ExceptionTypeName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string ExceptionMessage { get; set; }

        /// <summary>
        /// Time is not checked for Utc here, unlike the BeginTime and EndTime of the incident
        /// messages.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public DateTime Time { get; set; }

        public override string ToString()
        {
            // Any type other than Error is shown as "Wrn".
            var tp = IncidentType == IncidentType.Error ? "Err" : "Wrn";
            // Each text is cut to at most 24 characters: a 40-character message becomes its first
            // 21 characters plus "...". A null UcsRunId prints as "", giving for example "Err:
            // ctx, msg, ".
            var ctx = StringUtils.TrimWithEllipses(ContextDescription, 24);
            var msg = StringUtils.TrimWithEllipses(ExceptionMessage, 24);
            var id = UcsRunId ?? "";
            return $"{tp}: {ctx}, {msg}, {id}";
        }
    }
#endregion

#region OutputChannel

    /// <summary>
    /// Byte totals and bandwidths are doubles while file counts are ints; Validate accepts any
    /// values.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public class OutputChannelStats : IValidatable
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Name { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public OutputChannelState State { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public ExceptionInfo ExceptionInfo { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public QueueStats QueueStats { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public int NumFilesUploaded { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public int NumFilesDownloaded { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public double NumBytesUploaded { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public double NumBytesDownloaded { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public double SustainedUploadBandwidthBytesPerSec { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public double SustainedDownloadBandwidthBytesPerSec { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public double NetUploadBandwidthBytesPerSec { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public double NetDownloadBandwidthBytesPerSec { get; set; }

        public void Validate(OperatingSystem os)
        {
        }
    }
#endregion


#region UploadContract

    /// <summary>
    /// Folder contract specification.  Names a run folder together with the <see cref="FileContract"/>s that select
    /// the files to be uploaded from it.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public class FolderContract : IValidatable
    {
        /// <summary>
        /// Every string is "" and the contract array is empty, which Validate rejects. A caller
        /// must set a rooted RootFolder and at least one FileContract before validating.
        /// </summary>
        public static FolderContract MakeDefault()
        {
            return new FolderContract
            {
                RootFolder = "",
                RelativeRunFolder = "",
                RelativeDataFolder = "",
                SearchRecursively = false,
                FileContracts = new FileContract[] {}
            };
        }

        /// <summary>
        /// Run root folder. Must be a fully rooted path.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string RootFolder { get; set; }

        /// <summary>
        /// A folder relative to <see cref="RootFolder"/> to which this folder contract applies.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public string RelativeRunFolder { get; set; }

        /// <summary>
        /// A data folder relative to <see cref="RelativeRunFolder"/>.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute] 
        public string RelativeDataFolder { get; set; }
        
        /// <summary>
        /// Specified whether <see cref="FileContract"/>(s) are to be found using recursive folder searches.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool SearchRecursively { get; set; }

        /// <summary>
        /// Combination of <see cref="RootFolder"/>, <see cref="RelativeRunFolder"/> and <see cref="RelativeDataFolder"/>.
        /// </summary>
        public string FullPathToDataFolder => System.IO.Path.Combine(RootFolder, RelativeRunFolder, RelativeDataFolder);

        /// <summary>
        /// File contracts specified for this folder contract
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public FileContract[] FileContracts { get; set; }


        /// <summary>
        /// Category is not checked by Validate and may be null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public String Category { get; set; }

        public void Validate(OperatingSystem operatingSystem)
        {
            // RootFolder must be non-empty and rooted, while the two relative parts may be "" but
            // not null and must not be rooted. This keeps Path.Combine in FullPathToDataFolder
            // from dropping RootFolder, since Combine restarts at any rooted later argument. None
            // of the three allows the '*' wildcard.
            FilePath.Validate(RootFolder, false, true, ValueSemantics.MustHaveNonEmptyString, operatingSystem, nameof(RootFolder));
            FilePath.Validate(RelativeRunFolder, false, false, ValueSemantics.CanBeEmptyString, operatingSystem, nameof(RelativeRunFolder));
            FilePath.Validate(RelativeDataFolder, false, false, ValueSemantics.CanBeEmptyString, operatingSystem, nameof(RelativeDataFolder));

            // Null and empty arrays are reported with separate messages.
            if (FileContracts == null)
                throw new InvalidOperationException($"Property {nameof(FileContracts)} must have a non-null value");

            if (FileContracts.Length == 0)
                throw new InvalidOperationException($"Property {nameof(FileContracts)} must have one or more values");

            foreach (var fileContract in FileContracts)
            {
                // Null entries are caught before any entry's Validate is called on them.
                if (fileContract == null)
                    throw new InvalidOperationException($"Property {nameof(FileContracts)} has some null members");
                fileContract.Validate(operatingSystem);
            }

            // Runs after every entry has passed its own checks. Patterns are grouped with default
            // string equality, so "*.bin" and "*.BIN" differ, and each repeated pattern is listed
            // once: "*.bin", "*.log", "*.bin" throws naming only "*.bin".
            var possiblyDuplicatedFileContracts = FileContracts.Select(f => f.FilenameSearchPattern).GroupBy(f => f).Where(g => g.Count() > 1).Select(g => g.First()).ToList();
            if (possiblyDuplicatedFileContracts.Count > 0)
            {
                throw new InvalidOperationException(
                    $"The following FileContracts are duplicated: " +
                    $"{String.Join(", ", possiblyDuplicatedFileContracts)}");
            }
        }

        public override string ToString()
        {
            // Each pattern is quoted and the joined list is quoted again. On Linux, root "/data",
            // run "run1", data "raw" with patterns "*.bin" and "*.log" gives "/data/run1/raw":
            // FileContracts=""*.bin", "*.log"".
            var fileContracts = String.Join(", ", FileContracts.Select(fold => $"\"{fold.FilenameSearchPattern}\""));
            return $"\"{FullPathToDataFolder}\": FileContracts=\"{fileContracts}\"";
        }
    }
#endregion

#region OutputChannel interface

    /// <summary>
    /// Gives the status of an output channel
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute]
    public class CheckOutputChannelStatus : IValidatable
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string ChannelName { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string ExceptionType { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string ExceptionMessage { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool Online { get; set; } = true;

        /// <summary>
        /// ChannelName is required in every case; ExceptionType and ExceptionMessage are required
        /// only when Online is false, and Online starts as true.
        /// </summary>
        public void Validate(OperatingSystem os)
        {
            if (string.IsNullOrWhiteSpace(ChannelName))
                throw new InvalidOperationException($"Member {nameof(ChannelName)} is not initialized.");

            if (!Online)
            {
                if (string.IsNullOrWhiteSpace(ExceptionType))
                    throw new InvalidOperationException($"Member {nameof(ExceptionType)} is not initialized.");

                if (string.IsNullOrWhiteSpace(ExceptionMessage))
                    throw new InvalidOperationException($"Member {nameof(ExceptionMessage)} is not initialized.");
            }
        }
    }
#endregion


    [System.Runtime.Serialization.DataContractAttribute]
    public class QueueStats
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public int NumFilesQueued { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public double NumBytesQueued { get; set; }
    }
    
    /// <summary>
    /// Obsolete with error set to true, so any reference to this type fails to compile.
    /// </summary>
    [Obsolete("This will be removed shortly, it was a failed attempt at emulating proprietary ServiceStack DTOs", true)]
    [System.Runtime.Serialization.DataContractAttribute]
    public class ResponseStatus : IMeta
    {
        public ResponseStatus()
        {
        }
        public ResponseStatus(string errorCode)
        {
            ErrorCode = errorCode;
        }
        public ResponseStatus(string errorCode, string message)
            : this(errorCode)
        {
            Message = message;
        }
        /// <summary>
        /// The Order values fix the serialized member order, from ErrorCode first to Meta last.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order = 1)]
        public string ErrorCode { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 2)]
        public string Message { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 3)]
        public string StackTrace { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 4)]
        public List<ResponseError> Errors { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute(Order = 5)]
        public Dictionary<string, string> Meta { get; set; }
    }
}
