/*
 * Base for request contracts. Subclasses supply Validate, and ResponseType exposes the TResponse
 * type argument, which must implement IResponse, as a Type object at run time.
 */
using System;
using Dalnero.Instr.UniversalCopyService.Contracts.Utils;
using OperatingSystem = Dalnero.Instr.UniversalCopyService.Contracts.Utils.OperatingSystem;
using System.Runtime.Serialization;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    [DataContract]
    public abstract class RequestBase<TResponse> : IRequest<TResponse>, IValidatable, ISpecifiesResponseType
        where TResponse : IResponse
    {
        public abstract void Validate(OperatingSystem os);
        public Type ResponseType => typeof(TResponse);
    }
}
