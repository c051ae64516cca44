/*
 * Defines the request and response messages of the service API as data contracts, with each
 * request naming its response type through RequestBase<T>. Every message has a Validate(os) that
 * throws InvalidOperationException at the first rule it finds broken. Messages that carry nested
 * contracts or records pass validation down to them with the same operating system value, so path
 * rules follow the target system. Messages with no rules keep an empty Validate, and only members
 * marked DataMember are part of the serialized form.
 */
using System;
using Dalnero.Instr.UniversalCopyService.Contracts.Types;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;

namespace Dalnero.Instr.UniversalCopyService.Contracts
{
    [System.Runtime.Serialization.DataContractAttribute]
    public class GetFreeDiskSpace : RequestBase<GetFreeDiskSpaceResponse>
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Path { get; set; }
        /// <summary>
        /// Rejects null, empty and whitespace-only paths such as "  ". The path's form and
        /// characters are not checked here, unlike folder paths, which go through
        /// FilePath.Validate.
        /// </summary>
        public override void Validate(OperatingSystem os)
        {
            if (String.IsNullOrWhiteSpace(Path))
                throw new InvalidOperationException($"\"{nameof(Path)}\" argument must be non-empty");
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class GetFreeDiskSpaceResponse : ResponseBase
    {
        /// <summary>
        /// Byte count is held as a double, like the other byte figures in these contracts.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]
        public double FreeDiskSpaceForCurrentUserBytes { get; set; }
        public override void Validate(OperatingSystem os)
        {
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class CheckOutputChannels : RequestBase<CheckOutputChannelsResponse>
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public OutputChannelContract[] OutputChannelContracts { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string ApiKeyFilePath { get; set; }

        /// <summary>
        /// ApiKeyFilePath is not inspected; only the channel contracts are validated.
        /// </summary>
        public override void Validate(OperatingSystem os)
        {
            // Each channel contract validates itself against the same operating system, and the
            // first one that fails ends the loop with its exception.
            foreach (var outputChannelContract in OutputChannelContracts)
                outputChannelContract.Validate(os);
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class CheckOutputChannelsResponse : ResponseBase
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public CheckOutputChannelStatus[] CheckOutputChannelStatuses { get; set; }
        public override void Validate(OperatingSystem os)
        {
            // Each status applies its own rules, so a channel reported offline must carry
            // exception details; the first failure ends the loop.
            foreach (var status in CheckOutputChannelStatuses)
                status.Validate(os);
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class GetIncidents : RequestBase<GetIncidentsResponse>
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public DateTime BeginTime { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string UcsRunId { get; set; }

        public override void Validate(OperatingSystem os)
        {
            // Only Kind Utc passes. A value from DateTime.UtcNow is accepted, while DateTime.Now
            // (Local) or a parsed value of Unspecified kind is rejected even if the clock time
            // matches. UcsRunId is not checked and may be null.
            if (BeginTime.Kind != DateTimeKind.Utc)
                throw new InvalidOperationException($"{nameof(BeginTime)} must be in Coordinated Universal Time (UTC) format");
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class GetIncidentsResponse : ResponseBase
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public DateTime BeginTime { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public DateTime EndTime { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string UcsRunId { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public Incident[] Incidents { get; set; }

        public override void Validate(OperatingSystem os)
        {
            // Both ends of the reported window must be Utc, and Incidents must be an array; an
            // empty array passes.
            if (BeginTime.Kind != DateTimeKind.Utc)
                throw new InvalidOperationException($"{nameof(BeginTime)} must be in Coordinated Universal Time (UTC) format");
            if (EndTime.Kind != DateTimeKind.Utc)
                throw new InvalidOperationException($"{nameof(EndTime)} must be in Coordinated Universal Time (UTC) format");
            if (Incidents == null)
                throw new InvalidOperationException($"{nameof(Incidents)} must non-null");
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class GetInfo : RequestBase<GetInfoResponse>
    {
        /// <summary>
        /// Has no members, so there is nothing to check.
        /// </summary>
        public override void Validate(OperatingSystem os)
        {        
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class GetInfoResponse : ResponseBase
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public UcsInfo Info { get; set; }

        public override void Validate(OperatingSystem os)
        {
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class GetStatus : RequestBase<GetStatusResponse>
    {
        /// <summary>
        /// Obsolete with error set to false, so using it only raises a compiler warning. It stays a
        /// DataMember, so a value sent by a client is still carried in the message.
        /// </summary>
        [Obsolete("Currently ignored, retained for backward compatibility with older API clients", false)]
        [System.Runtime.Serialization.DataMemberAttribute]
        public long TimeThresholdTicks { get; set; }

        public override void Validate(OperatingSystem os)
        {
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class GetStatusResponse : ResponseBase
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public RunStats[] RunStats { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public UcsStats UcsStats { get; set; }

        public override void Validate(OperatingSystem os)
        {
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class PollForFiles : RequestBase<PollForFilesResponse>
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string UcsRunId { get; set; }

        public override void Validate(OperatingSystem os)
        {
            // IsNullOrEmpty rejects null and "" but accepts a whitespace-only id such as " ",
            // unlike the whitespace checks used elsewhere in this file.
            if (string.IsNullOrEmpty(UcsRunId))
                throw new InvalidOperationException($"Member {nameof(UcsRunId)} is invalid");
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class PollForFilesResponse : ResponseBase
    {
        public override void Validate(OperatingSystem os)
        {
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class SendSignal : RequestBase<SendSignalResponse>
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string UcsRunId { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string SignalName { get; set; }

        public override void Validate(OperatingSystem os)
        {
            // The id is checked before the signal name, and both checks accept whitespace-only
            // text.
            if (string.IsNullOrEmpty(UcsRunId))
                throw new InvalidOperationException($"Member {nameof(UcsRunId)} is invalid");

            if (string.IsNullOrEmpty(SignalName))
                throw new InvalidOperationException($"Member {nameof(SignalName)} is invalid");
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class SendSignalResponse : ResponseBase
    {
        public override void Validate(OperatingSystem os)
        {
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class SetFileCredentials : RequestBase<SetFileCredentialsResponse>
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string Domain { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string User { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute]
        public string Password { get; set; }

        /// <summary>
        /// Not a DataMember, so it is computed on each side and never serialized. Empty strings
        /// count as set: a request with Domain "" is not empty and then fails Validate.
        /// </summary>
        public bool IsEmpty => Domain == null && User == null && Password == null;

        public override void Validate(OperatingSystem os)
        {
            // When all three are null the request is accepted as is. Otherwise all three must hold
            // non-whitespace text; for example, Domain and Password set with User null throws for
            // User.
            if (IsEmpty)
                return;

            if (string.IsNullOrWhiteSpace(Domain))
                throw new InvalidOperationException($"{nameof(Domain)} must be non-null");

            if (string.IsNullOrWhiteSpace(User))
                throw new InvalidOperationException($"{nameof(User)} must be non-null");

            if (string.IsNullOrWhiteSpace(Password))
                throw new InvalidOperationException($"{nameof(Password)} must be non-null");
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class SetFileCredentialsResponse : ResponseBase
    {
        public override void Validate(OperatingSystem os)
        {
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class CreateRun : RequestBase<CreateRunResponse>
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public UploadContract UploadContract { get; set; }

        public override void Validate(OperatingSystem os)
        {
            // All rules come from UploadContract.Validate, called with the same operating system.
            UploadContract.Validate(os);
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class CreateRunResponse : ResponseBase
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string UcsRunId { get; set; }
        public override void Validate(OperatingSystem os)
        {
            // A create response must carry the new run's id.
            if (string.IsNullOrEmpty(UcsRunId))
                throw new InvalidOperationException($"Member {nameof(UcsRunId)} is invalid");
        }
    }


    [System.Runtime.Serialization.DataContractAttribute]
    public class DeleteRun : RequestBase<DeleteRunResponse>
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string UcsRunId { get; set; }

        public override void Validate(OperatingSystem os)
        {
            // As with GetRun, the id must be non-empty, but whitespace-only ids pass.
            if (string.IsNullOrEmpty(UcsRunId))
                throw new InvalidOperationException($"Member {nameof(UcsRunId)} is invalid");
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class DeleteRunResponse : ResponseBase
    {
        public override void Validate(OperatingSystem os)
        {
        }
    }


    [System.Runtime.Serialization.DataContractAttribute]
    public class GetRun : RequestBase<GetRunResponse>
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public string UcsRunId { get; set; }

        public override void Validate(OperatingSystem os)
        {
            if (string.IsNullOrEmpty(UcsRunId))
                throw new InvalidOperationException($"Member {nameof(UcsRunId)} is invalid");
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class GetRunResponse : ResponseBase
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public Run Run { get; set; }

        public override void Validate(OperatingSystem os)
        {
            // The run applies its own rules against the given operating system.
            Run.Validate(os);
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class GetRuns : RequestBase<GetRunsResponse>
    {
        public override void Validate(OperatingSystem os)
        {
        }
    }

    [System.Runtime.Serialization.DataContractAttribute]
    public class GetRunsResponse : ResponseBase
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public Run[] Runs { get; set; }

        public override void Validate(OperatingSystem os)
        {
            // Every run is validated in array order, and the first failure throws.
            foreach (var run in Runs)
                run.Validate(os);
        }
    }
}
