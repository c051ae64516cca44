/*
 * Hands out IMapConnection instances; apiUrl is optional and defaults to null.
 */
using System;

namespace Ralnedex.MAP.Api.Client.Interfaces
{
    public interface IMapConnectionFactory
    {
        IMapConnection GetConnection(String apiUrl=null);
    }
}
