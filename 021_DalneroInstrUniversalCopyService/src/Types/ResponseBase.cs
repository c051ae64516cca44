/*
 * Base for response contracts that carries a serialized ExceptionInfo. CheckAndThrow turns a
 * non-null ExceptionInfo into a UcsApiException holding the message, exception type and stack
 * trace, and does nothing when it is null. Subclasses supply Validate.
 */
using System;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;
using System.Runtime.Serialization;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [DataContract]
    public abstract class ResponseBase : IResponse
    {
        public abstract void Validate(OperatingSystem os);

        [DataMember]
        public ExceptionInfo ExceptionInfo { get; set; }

        public void CheckAndThrow() {
            if (ExceptionInfo != null) {
                throw new UcsApiException(ExceptionInfo.Message) {
                    ServerExceptionType = ExceptionInfo.Type,
                    ServerStackTrace = ExceptionInfo.StackTrace
                };
            }
        }
    }
}
