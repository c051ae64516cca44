/*
 * Names the API response type whose payload is an Analysis.
 */
using Ralnedex.MAP.Api.Model.Model;

namespace Ralnedex.MAP.Api.Client.Api
{
    public class GetAnalysisResponse : ApiResponse<Analysis>
    {
    }
}
