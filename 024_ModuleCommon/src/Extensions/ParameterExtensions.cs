/*
 * Looks up analysis parameters by type and optional format, ignoring case, and can narrow them to
 * one library. The single-result methods call the list methods and then check the count. With
 * validate on, a missing or duplicate match throws; with it off, callers get an empty sequence,
 * null, or the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralnedex.MAP.Api.Model.Model;

namespace ModuleCommon.Extensions
{
    /// <summary>
    /// ParameterExtensions Object Extensions
    /// </summary>
    public static class ParameterExtensions
    {
        /// <summary>
        /// Extension Method for getting Parameters for a Module
        /// </summary>
        /// <exception cref="Exception" />
        public static IEnumerable<AnalysisParameter> GetParameters(this Analysis analysis, string type, string format = null, bool validate = true)
        {
            // Both sides are lowered, so "Fastq" matches "FASTQ". The query is lazy, so each Any
            // or enumeration runs the filter again.
            var parameters = analysis.Parameters.Where(p => p.Type.ToLower() == type.ToLower());

            if (format != null)
            {
                parameters = parameters.Where(p => p.Format.ToLower() == format.ToLower());
            }

            // With validate off, an empty sequence is returned for the caller to handle.
            if (validate && !parameters.Any())
            {
                throw new Exception(string.Format("No parameters found of type '{0}' and format '{1}'", type, format));
            }

            return parameters;
        }

        /// <summary>
        /// Gets the first type for parameter type.
        /// </summary>
        /// <exception cref="Exception" />
        public static AnalysisParameter GetParameter(this Analysis analysis, string type, string format = null, bool validate = true)
        {
            // ToList fixes the matches, so the count and FirstOrDefault see the same set.
            var parameters = analysis.GetParameters(type, format, validate).ToList();
            var count = parameters.Count();

            if (validate && count > 1)
            {
                throw new Exception(string.Format("Duplicate parameters found of type '{0}' and format '{1}'", type, format));
            }

            return parameters.FirstOrDefault();
        }

        /// <summary>
        /// Indicates if a certain parameter is found.
        /// </summary>
        public static bool HasParameter(this Analysis analysis, string type, string format = null, string value = null)
        {
            // Validation is off here, so no match gives null instead of an exception. Two or more
            // matches skip the duplicate check, and the first one is compared.
            var param = analysis.GetParameter(type, format, false);

            if (param == null)
            {
                return false;
            }

            // A null value means presence alone is enough; otherwise values compare ignoring case,
            // so "True" matches "true".
            return value == null || param.Value.ToLower() == value.ToLower();
        }

        /// <summary>
        /// Gets the parameter for the library.
        /// </summary>
        public static IEnumerable<AnalysisParameter> GetLibraryParameters(this Analysis analysis, Library library, string type, string format = null, bool validate = true)
        {
            if (library == null)
            {
                throw new Exception("Unable to get library parameter.  Library is null");
            }

            // The type and format filter runs first. With validate on, it throws the generic
            // message if no parameter of that type exists at all, so the library-specific message
            // below is reached only when the type exists but not for this library.
            var parameters = analysis.GetParameters(type, format, validate);

            // Parameters with no library are dropped, and libraries match by Id rather than by
            // reference.
            parameters = parameters.Where(p => p.Library != null && p.Library.Id == library.Id);

            if (validate && !parameters.Any())
            {
                throw new Exception(string.Format("No parameters found for library {0} of type '{1}' and format '{2}'", library.Name, type, format));
            }

            return parameters;
        }

        /// <summary>
        /// Gets the library parameter
        /// </summary>
        /// <exception cref="Exception" />
        public static AnalysisParameter GetLibraryParameter(this Analysis analysis, Library library, string type, string format = null, bool validate = true)
        {
            if (library == null)
            {
                throw new Exception("Unable to get library parameter.  Library is null");
            }

            var parameters = analysis.GetLibraryParameters(library, type, format, validate).ToList();
            var count = parameters.Count();

            // The count is taken after narrowing to the library, so two libraries that each hold
            // one parameter of the type do not trigger this.
            if (validate && count > 1)
            {
                throw new Exception(string.Format("Duplicate parameters found for library {0} of type '{1}' and format '{2}'", library.Name, type, format));
            }

            return parameters.FirstOrDefault();
        }
    }
}
