/*
 * Pairs a typed, read-only response payload with the shared response status.
 */
namespace Ralnedex.MAP.Api.Client.Api
{
    public interface IRestResponse<TResult> : IHasResponseStatus
    {
        TResult Response { get; }
    }
}
