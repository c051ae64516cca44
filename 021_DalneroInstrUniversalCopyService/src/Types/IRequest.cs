namespace Dalnero.Instr.UniversalCopyService.Contracts.Types
{
    /// <summary>
    /// Marks a request DTO with the response type it is answered by.
    /// </summary>
    public interface IRequest<TResponse>
    {
    }
}
