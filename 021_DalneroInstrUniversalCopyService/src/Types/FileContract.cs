/*
 * Describes one file-matching rule in an upload configuration: a search pattern, a category, the
 * output channels that receive matched files, a copy policy with any triggering signal names, and
 * upload options. MakeDefault builds a template. Validate first enforces the rules that tie the
 * copy policy to the signal list, then checks the category and the channel list, and last checks
 * the pattern through FilePath.Validate. Each failed check throws InvalidOperationException, so
 * only the first problem is reported.
 */
using System;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;
using System.Runtime.Serialization;
using System.Linq;
// ReSharper disable UnusedAutoPropertyAccessor.Global

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    /// <summary>
    /// Validate links two of these values to SignalsThatTriggerUpload: Signalled needs at least one
    /// non-blank name, and OnChange allows none.
    /// </summary>
    [DataContract]
    public enum CopyPolicy
    {
        [EnumMember]
        Atomic,
        [EnumMember]
        Signalled,
        [EnumMember]
        OnChange,
        [EnumMember]
        AlwaysCopy,
        [EnumMember]
        CopyIfNewer
    }

    [DataContract]
    public class FileContract : IValidatable
    {
        /// <summary>
        /// In this template Category and FilenameSearchPattern are empty, and the empty Category
        /// alone makes Validate throw until it is filled in. The single empty channel name
        /// satisfies the non-empty array check.
        /// </summary>
        public static FileContract MakeDefault() {

            var fileContract = new FileContract {
                FilenameSearchPattern = "",
                Category = "",
                CopyPolicy = CopyPolicy.Atomic,
                SignalsThatTriggerUpload = new string[0],
                DestinationOutputChannelNames = new[] {""},
            };
            return fileContract;
        }
        [DataMember]
        public string Category { get; set; }
        [DataMember]
        public string FilenameSearchPattern { get; set; }
        [DataMember]
        public string[] DestinationOutputChannelNames { get; set; }
        [DataMember]
        public CopyPolicy CopyPolicy { get; set; }
        [DataMember]
        public string[] SignalsThatTriggerUpload { get; set; }
        [DataMember]
        public bool DeleteAfterSuccessfulUpload { get; set; }
        [DataMember]
        public bool? EnsureDataIntegrity { get; set; }

        /// <summary>
        /// Obsolete with the error flag set, so any code that reads or writes it fails to compile.
        /// It has no DataMember and is not serialized.
        /// </summary>
        [Obsolete("EnsureTransmissionIntegrity has been renamed to EnsureDataIntegrity", true)]
        public bool EnsureTransmissionIntegrity { get; set; }

        [DataMember]
        public int UploadPriority { get; set; }

        public void Validate( OperatingSystem operatingSystem ) {

            // Zero passes; only negative priorities are rejected.
            if (UploadPriority < 0) throw new InvalidOperationException($"Only positive values are allowed for {nameof( UploadPriority )}");

            // Null, an empty array, or only blank entries all count as no signals. For example,
            // {null, " "} with Signalled throws.
            if (CopyPolicy == CopyPolicy.Signalled &&
                NoSignalFilesSpecified( SignalsThatTriggerUpload ))
            {
                throw new InvalidOperationException( $"A copy policy of \"{CopyPolicy}\" was specified for file \"{FilenameSearchPattern}\" " +
                                                     "without any corresponding values for SignalsThatTriggerUpload" );
            }
            // Blank entries are ignored here, so OnChange with {""} passes while {"Done"} throws.
            if (CopyPolicy == CopyPolicy.OnChange &&
                SomeSignalFilesSpecified( SignalsThatTriggerUpload ))
            {
                throw new InvalidOperationException( $"One or more FilesThatSignalExistence entries were supplied for file \"{FilenameSearchPattern}\" which has " +
                                                     $"a copy policy of \"{CopyPolicy}\"; this is ambiguous and is not allowed." );
            }

            if (string.IsNullOrWhiteSpace( Category )) throw new InvalidOperationException( $"The FileUploadContract.{nameof( Category )} property is null or empty; it must contain a valid string" );
            // Only the array itself is checked here. UploadContract checks that its names match
            // defined output channels.
            if (DestinationOutputChannelNames == null || DestinationOutputChannelNames.Length == 0) throw new InvalidOperationException( $"The FileUploadContract.{nameof(DestinationOutputChannelNames)} property is null or empty; it must contain at least one valid entry" );

            FilePath.Validate( FilenameSearchPattern, true, false, ValueSemantics.MustHaveNonEmptyString, operatingSystem, nameof( FilenameSearchPattern ) );
        }

        private static bool NoSignalFilesSpecified( string[] signalNames ) {
            // The first term is true for null or an empty array and short-circuits, so All never
            // sees null.
            return !(signalNames != null && signalNames.Length != 0) || signalNames.All(string.IsNullOrWhiteSpace);
        }

        private static bool SomeSignalFilesSpecified(string[] signalNames) {
            return signalNames != null && signalNames.Any(s => !string.IsNullOrWhiteSpace(s));
        }

        public override string ToString() {
            return string.Format( "\"{0}\": Category=\"{1}\"", FilenameSearchPattern, Category );
        }
    }
}
