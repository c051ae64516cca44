/*
 * Snapshot of one run's upload progress: its state, file and byte counts, elapsed hours,
 * per-channel and per-signal states, and recent poll durations. Validate checks Name and UcsRunId,
 * then calls Validate on each channel stat and each signal state in turn.
 */
using System;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;
using System.Runtime.Serialization;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [DataContract]
    public class RunStats : IValidatable
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string UcsRunId { get; set; }
        [DataMember]
        public RunState State { get; set; }
        [DataMember]
        public int NumFilesUploaded { get; set; }
        [DataMember]
        public double NumBytesUploaded { get; set; }
        [DataMember]
        public double RunTimeHours { get; set; }
        [DataMember]
        public OutputChannelStats[] OutputChannelStats {  get; set; }
        [DataMember]
        public SignalState[] SignalStates { get; set; }
        [DataMember]
        public double[] MostRecentPollDurationsSec { get; set; }

        public void Validate(OperatingSystem os) {
            if (string.IsNullOrWhiteSpace(Name)) throw new InvalidOperationException($"{nameof(Name)} property of {nameof(RunStats)} must contain a non-empty string");
            if (string.IsNullOrWhiteSpace(UcsRunId)) throw new InvalidOperationException($"{nameof(UcsRunId)} property of {nameof(RunStats)} must contain a non-empty string");
            // Both arrays and every element must be non-null before Validate is called. Empty
            // arrays pass, and State and the numeric members are not checked.
            foreach (OutputChannelStats channelStat in OutputChannelStats)
                channelStat.Validate(os);
            foreach (var sig in SignalStates)
                sig.Validate(os);
        }
    }
}
