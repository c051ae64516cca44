using System.Collections.Generic;
using Ralnedex.MAP.Api.Client.Interfaces;
using Ralnedex.MAP.Api.Model.Model;

namespace ModuleCommon.Extensions
{
    /// <summary>
    /// Entension object and methods for Gets on all Libraries/Resources
    /// </summary>
    public static class ConnectionExtensions
    {
        /// <summary>
        /// Extension for getting all files attached to a module.
        /// </summary>
        public static List<ResourceCompact> GetAllResources(this IMapConnection connection, ModuleCompact workflow, int fetchLimit = 25)
        {
            return GetAll(
                (limit, offset) => connection.ListModuleResources(workflow.Name, workflow.VersionName, limit, offset),
                fetchLimit);
        }

        /// <summary>
        /// Extension for to get all Libraries found only on this analysis.
        /// </summary>
        public static List<Library> GetAllLibraries(this IMapConnection connection, Analysis analysis, int fetchLimit = 25)
        {
            return GetAll(
                (limit, offset) => connection.ListLibrariesForAnalysis(analysis.Id, limit, offset),
                fetchLimit);
        }

        /// <summary>
        /// All extensions depend on this method.
        /// </summary>
        private static List<T> GetAll<T>(System.Func<int, int, ListResponse<T>> fetchAction, int fetchLimit = 25)
        {
            // Pages through a list until the running count reaches TotalCount. An empty page with
            // a non-zero TotalCount keeps the loop going without end.
            var results = new List<T>();

            var fetchOffset = 0;

            var totalCount = 0;

            do
            {
                // Offsets go up by fetchLimit: with 25 they run 0, 25, 50.
                var libs = fetchAction(fetchLimit, fetchOffset);

                results.AddRange(libs.Items);

                totalCount = libs.TotalCount;

                fetchOffset += fetchLimit;
            }
            while (results.Count < totalCount);

            return results;
        }
    }
}
