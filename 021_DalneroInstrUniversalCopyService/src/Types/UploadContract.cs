/*
 * Describes a complete upload configuration for a run: its signals, the signals that complete the
 * run, the folder contracts whose file contracts select files, and the named output channels those
 * files go to. Validate checks the run name and the upload-completion signal files, then each
 * collection on its own, then the cross-references between them: channel names used by file
 * contracts against defined channels, and run-completion names against defined signals. The
 * cross-reference steps run last because they read the arrays without null checks. They rely on
 * the earlier steps having rejected null or empty collections.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [DataContract]
    public class UploadContract : IValidatable
    {
        /// <summary>
        /// The one default signal has no FilePath, so it is a ServiceApi signal, and
        /// RunCompletionSignals names it, so the signal cross-check passes. The empty RunName still
        /// makes Validate throw.
        /// </summary>
        public static UploadContract MakeDefault()
        {
            var contract = new UploadContract
            {
                RunName = "",
                ConfigurationName = "",
                OriginatingSoftwareApplication = "",
                Signals = new[] { new Signal { Name = "AnalysisComplete", FilePath = null } },
                RunCompletionSignals = new[] { "AnalysisComplete" },
                UploadCompletionSignalFiles = new string[0],
                FolderContracts = new[] { FolderContract.MakeDefault() },
                OutputChannelContracts = new[] { OutputChannelContract.MakeDefault() },
                ApiKeyFilePath = "",
            };
            return contract;
        }

        [DataMember]
        public string RunName { get; set; }

        [DataMember]
        public string ConfigurationName { get; set; }

        [DataMember]
        public string OriginatingSoftwareApplication { get; set; }

        [DataMember]
        public string ApiKeyFilePath { get; set; }

        /// <summary>
        /// Validate checks neither polling period.
        /// </summary>
        [DataMember]
        public int FilePollingPeriodSeconds { get; set; }

        [DataMember]
        public int SignalFilePollingPeriodSeconds { get; set; }

        [DataMember]
        public Signal[] Signals { get; set; }

        [DataMember]
        public string[] RunCompletionSignals { get; set; }

        [DataMember]
        public string[] UploadCompletionSignalFiles { get; set; }

        [DataMember]
        public FolderContract[] FolderContracts { get; set; }

        [DataMember]
        public OutputChannelContract[] OutputChannelContracts { get; set; }

        public void Validate(OperatingSystem operatingSystem) {
            if (string.IsNullOrWhiteSpace(RunName)) throw new InvalidOperationException($"No value specified for {nameof(RunName)} property");

            // A null array is allowed, and each entry is validated with CanBeNull.
            if (UploadCompletionSignalFiles != null) {
                foreach (var f in UploadCompletionSignalFiles) {
                    FilePath.Validate(f, false, true, ValueSemantics.CanBeNull, operatingSystem, nameof(UploadCompletionSignalFiles));
                }
            }

            ValidateSignals(operatingSystem);
            ValidateFolderContracts(operatingSystem);
            ValidateOutputChannelContracts(operatingSystem);
            ValidateThatFolderContractsReferenceValidOutputContracts();
            ValidateThatInputFilesCompleteSignalsReferenceValidSignals();
        }

        private void ValidateThatInputFilesCompleteSignalsReferenceValidSignals() {
            // Null skips the check, and an empty array passes. Blank names are rejected before the
            // lookup.
            if (RunCompletionSignals == null) return;
            var emptyStrings = RunCompletionSignals.Where(string.IsNullOrWhiteSpace).ToArray();
            if (emptyStrings.Any()) throw new InvalidOperationException("One or more RunCompletionSignals elements are null or white space and do not represent valid Signal names.");
            // Names are matched case-sensitively. For example, Signals {A, B} with
            // RunCompletionSignals {A, C} throws and lists C.
            var undefinedSignals =
                RunCompletionSignals
                .Where(signalName => Signals.All(sig => sig.Name != signalName))
                .ToArray();
            if (undefinedSignals.Any()) throw new InvalidOperationException("One or more RunCompletionSignals elements specify the following Signal names which do not exist in the Signals property: " +
                                                                            $"{string.Join(", ", undefinedSignals)}");
        }

        /// <summary>
        /// The check runs both ways. For example, defined channels {Disk, Cloud} with file
        /// contracts using only Disk throws and names Cloud, while a file contract naming Tape
        /// throws for the undefined name first.
        /// </summary>
        private void ValidateThatFolderContractsReferenceValidOutputContracts() {
            
            var definedNames = OutputChannelContracts.Select(c => c.Name).ToArray();
            var namesAreUsed = GetChannelNamesUsed();
            // Except removes duplicates and compares strings ordinally, so names that differ only
            // in case do not match.
            var undefinedNames = namesAreUsed.Except( definedNames ).ToArray();
            if (undefinedNames.Any()) throw new InvalidOperationException("One or more FileContracts specified the following DestinationOutputChannelNames which " +
                                                                          "are not configured as output channels in the OutputChannelContracts property: " +
                                                                          $"{string.Join(", ", undefinedNames)}");
            var unusedNames = definedNames.Except( namesAreUsed ).ToArray();
            if (unusedNames.Any()) throw new InvalidOperationException("One or more OutputChannelContracts are unused; they are defined in the OutputChannelContracts " +
                                                                       "array but not referenced from any FileContracts as an output channel: " +
                                                                       $"{string.Join(", ", unusedNames)}");
        }

        private void ValidateOutputChannelContracts( OperatingSystem operatingSystem ) {

            if (OutputChannelContracts == null) throw new InvalidOperationException($"Property {nameof(OutputChannelContracts)} must have a non-null value");
            if (OutputChannelContracts.Length == 0) throw new InvalidOperationException($"Property {nameof(OutputChannelContracts)} must have at least one element");

            var channelNames = OutputChannelContracts.Select( c => c.Name ).ToArray();
            // Comparing counts before and after Distinct detects duplicates, compared
            // case-sensitively. This runs before each contract's own Validate, so two null names
            // are reported as duplicates.
            var numDistinctNames = channelNames.Distinct().ToArray();

            if (channelNames.Length != numDistinctNames.Length)
            {
                throw new InvalidOperationException($"Property {nameof( OutputChannelContracts )} has one or more elements with the same name");
            }
            foreach (var outputChannelContract in OutputChannelContracts)
            {
                outputChannelContract.Validate( operatingSystem );
            }
        }

        private void ValidateSignals(OperatingSystem operatingSystem) {
            if (Signals == null || Signals.Length == 0) throw new InvalidOperationException($"Property {nameof(Signals)} must have at least one entry");
            // Nulls are rejected before the loop calls Validate on each element.
            if (Signals.Any(f => f == null)) throw new InvalidOperationException($"Property {nameof(Signals)} has one or more null entries");
            foreach (var signal in Signals) {
                signal.Validate(operatingSystem);
            }
            // By this point every Name is non-blank. Names that differ only in case count as
            // distinct.
            var numDistinct = Signals.Select(s => s.Name).Distinct().Count();
            if (Signals.Length > numDistinct) throw new InvalidOperationException($"Property {nameof(Signals)} has one or more entries with a duplicate {nameof(Signal.Name)} property value");
        }

        private void ValidateFolderContracts( OperatingSystem operatingSystem ) {

            if (FolderContracts == null) throw new InvalidOperationException($"Property {nameof( FolderContracts )} must have a non-null value");
            if (FolderContracts.Length == 0) throw new InvalidOperationException($"Property {nameof( FolderContracts )} must have at least one element");

            foreach (var folderContract in FolderContracts)
                folderContract.Validate( operatingSystem );
        }

        private string[] GetChannelNamesUsed()
        {
            // Collects every destination name from every file contract in every folder contract,
            // without duplicates. Each FileContracts and DestinationOutputChannelNames array must
            // be non-null.
            return FolderContracts
                .SelectMany(fold => fold.FileContracts)
                .SelectMany(contract => contract.DestinationOutputChannelNames)
                .Distinct()
                .ToArray();
        }

        public override string ToString() {
            // For example, RunName R with folders rooted at /a and /b and one channel gives "R":
            // FolderContracts="/a, /b", NumOutputChannels=1.
            var paths = string.Join(", ", FolderContracts.Select( fold => fold.RootFolder ));
            return $"\"{RunName}\": FolderContracts=\"{paths}\", " + $"NumOutputChannels={OutputChannelContracts.Length}";
        }
    }
}
