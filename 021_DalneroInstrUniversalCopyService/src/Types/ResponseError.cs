/*
 * Error detail contract marked Obsolete with the error flag, so any reference to it fails to
 * compile. Every member sets EmitDefaultValue false, so a null member is left out of the
 * serialized form, and Order fixes the member sequence from ErrorCode to Meta.
 */
using System.Collections.Generic;
using System.Runtime.Serialization; // for IsRequired and EmitDefaultValue

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [System.Runtime.Serialization.DataContract]
    [System.Obsolete("This will be removed shortly, it was a failed attempt at emulating proprietary ServiceStack DTOs", true)]
    public class ResponseError : IMeta
    {
        // ReSharper disable once InconsistentNaming
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 1 /* ErrorCode */)]
        public string ErrorCode { get; set; }

        // ReSharper disable once InconsistentNaming
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 2 /* FieldName */)]
        public string FieldName { get; set; }

        // ReSharper disable once InconsistentNaming
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 3 /* Message */)]
        public string Message { get; set; }

        /// <summary>
        /// Meta is the member that IMeta requires.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Order = 4 /* Meta */)]
        public Dictionary<string, string> Meta { get; set; }
    }
}
