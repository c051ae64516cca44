/*
 * Defines the validation contract shared by requests and responses, error reporting on responses
 * through ExceptionInfo and CheckAndThrow, and a way for a type to report its response type.
 */
using System;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;


namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    public interface IResponse : IValidatable
    {
        ExceptionInfo ExceptionInfo { get; set; }
        void CheckAndThrow();
    }

    public interface ISpecifiesResponseType
    {
        Type ResponseType { get; }
    }

    public interface IValidatable
    {
        void Validate( OperatingSystem os );
    }
}
