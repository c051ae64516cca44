/*
 * Pairs a run's name and id with its upload contract and statistics. Validate delegates only to
 * UploadContract.Validate, so UploadContract must be non-null, and Name, UcsRunId and RunStats are
 * not checked here.
 */
using System;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;
using System.Runtime.Serialization;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [DataContract]
    public class Run : IValidatable
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string UcsRunId { get; set; }

        [DataMember]
        public UploadContract UploadContract { get; set; }

        [DataMember]
        public RunStats RunStats { get; set; }

        public void Validate( OperatingSystem os ) {
            UploadContract.Validate( os );
        }
    }
}
