/*
 * A named signal that is either raised through the service API or indicated by a file's existence,
 * chosen by whether FilePath is set. Validate requires a name and checks the path only for file
 * signals.
 */
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;
using System;
using System.Runtime.Serialization;
// ReSharper disable PossibleNullReferenceException

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [DataContract]
    public class Signal : IValidatable
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FilePath { get; set; }

        /// <summary>
        /// Computed and not serialized. A null, empty or whitespace FilePath such as " " yields
        /// ServiceApi.
        /// </summary>
        public SignalType SignalType => string.IsNullOrWhiteSpace(FilePath)
            ? SignalType.ServiceApi
            : SignalType.FileExistence;

        public void Validate(OperatingSystem os) {
            if (string.IsNullOrWhiteSpace(Name)) throw new InvalidOperationException($"Property {nameof(Signal)}.{nameof(Name)} must contain a non-empty string");
            // Utils is spelled out because the FilePath property hides the FilePath class here.
            if (SignalType == SignalType.FileExistence)
                Utils.FilePath.Validate(FilePath, false, true, ValueSemantics.MustHaveNonEmptyString, os, $"{nameof(Signal)}.{nameof(FilePath)}");
        }
    }
}
