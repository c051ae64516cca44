using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.MAP.Api.Client.Interfaces;

namespace ModuleCommon.SampleSheetHelper
{
    /// <summary>
    /// Checks that each genome folder named in the sample sheet is a genome installed on the server
    /// (by relative or full path, ignoring case and slash direction).
    /// </summary>
    public partial class GenomeValidator
    {
        private readonly IMapConnection _connection;

        public GenomeValidator(IMapConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// The object is one genome folder or a list of them.
        /// </summary>
        public SampleSheetHelperResponse Validate<T>(object obj)
        {
            var folders = obj is string ? new[] { (string)obj } : obj as IEnumerable<string>;
            if (folders == null)
            {
                throw new ArgumentException("genome data type is not valid type");
            }

            var response = new SampleSheetHelperResponse { Section = Sections.Data, HasError = false };
            var installed = _connection.GetInstalledGenomes().SelectMany(g => new[] { g.RelativePath, g.FullPath })
                .Where(p => p != null).Select(Normalize).ToList();
            foreach (var folder in folders.Where(f => !installed.Contains(Normalize(f ?? ""))))
            {
                response.AddError(string.Format("Genome folder \"{0}\" is not installed", folder));
            }

            return response;
        }

        private static string Normalize(string path)
        {
            return path.ToLower().Replace('/', '\\').TrimEnd('\\');
        }
    }
}
