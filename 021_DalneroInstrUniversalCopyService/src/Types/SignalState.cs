/*
 * Pairs a signal name with whether it has been signalled. Validate rejects a null, empty or
 * whitespace SignalName and checks nothing else. RunStats.Validate calls it for each entry in
 * SignalStates.
 */
using System;
using System.Runtime.Serialization;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [DataContract]
    public class SignalState : IValidatable
    {
        [DataMember]
        public string SignalName { get; set; }
        [DataMember]
        public bool Signalled { get; set; }

        public void Validate(OperatingSystem os) {
            if (string.IsNullOrWhiteSpace(SignalName)) throw new InvalidOperationException($"{nameof(SignalName)} property of {nameof(SignalState)} must contain a non-empty string");
        }
    }
}
