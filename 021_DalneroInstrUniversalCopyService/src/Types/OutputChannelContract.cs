/*
 * Describes one named output destination and the settings its type needs: folders for file copies,
 * or a run id, API URL and token for BaseSpace. Validate always requires a non-blank Name, then
 * checks only the members that the chosen Type uses.
 */
using System;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using System.Runtime.Serialization;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{

    [DataContract]
    public class OutputChannelContract : IValidatable
    {
        /// <summary>
        /// In this template RootFolder is empty. It is validated with MustHaveNonEmptyString, so it
        /// needs a value before the contract is validated.
        /// </summary>
        public static OutputChannelContract MakeDefault()
        {
            var contract = new OutputChannelContract
            {
                Name = "FileCopy",
                RootFolder = "",
                RelativeRunFolder = "",
                Type = OutputChannelType.FileCopy
            };
            return contract;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public OutputChannelType Type { get; set; }

        [DataMember]
        public string BaseSpaceRunId { get; set; }

        [DataMember]
        public string BaseSpaceApiUrl { get; set; }

        [DataMember]
        public string BasespaceApiToken { get; set; }

        [DataMember]
        public string RootFolder { get; set; }

        [DataMember]
        public string RelativeRunFolder { get; set; }

        public override string ToString() {
            // The backslash is fixed whatever the host OS. For example, Name A, RootFolder D:\x
            // and RelativeRunFolder run1 give "A": Type="FileCopy", Destination="D:\x\run1".
            return string.Format("\"{0}\": Type=\"{1}\", Destination=\"{2}\\{3}\"",
                Name, Type, RootFolder, RelativeRunFolder);
        }

        public void Validate(OperatingSystem os) {
            if (string.IsNullOrWhiteSpace(Name)) throw new InvalidOperationException($"Member {nameof(Name)} is invalid");
            // BaseSpaceInstrumentLog and LocalLan have no case, so for them only Name is checked.
            switch (Type) {
                case OutputChannelType.FileCopy:
                    FilePath.Validate(RootFolder, false, true, ValueSemantics.MustHaveNonEmptyString, os, nameof(RootFolder));
                    FilePath.Validate(RelativeRunFolder, false, false, ValueSemantics.CanBeEmptyString, os, nameof(RelativeRunFolder));
                    break;
                case OutputChannelType.BaseSpace:
                    // BasespaceApiToken is not checked for any type.
                    if (string.IsNullOrWhiteSpace(BaseSpaceRunId)) throw new InvalidOperationException($"Member {nameof(BaseSpaceRunId)} is invalid");
                    if (string.IsNullOrWhiteSpace(BaseSpaceApiUrl)) throw new InvalidOperationException($"Member {nameof(BaseSpaceApiUrl)} is invalid");
                    break;
            }
        }
    }
}
