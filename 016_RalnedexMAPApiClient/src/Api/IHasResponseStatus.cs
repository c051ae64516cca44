/*
 * Lets a response expose a settable ServiceStack ResponseStatus for messages and errors.
 */
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ralnedex.MAP.Api.Client.Api
{
    public interface IHasResponseStatus
    {
        ResponseStatus ResponseStatus { get; set; }
    }
}
