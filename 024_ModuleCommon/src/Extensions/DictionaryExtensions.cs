/*
 * Adds a dictionary lookup that returns a caller-supplied default instead of throwing when the key
 * is absent.
 */
using System.Collections.Generic;
using System.Linq;

namespace ModuleCommon.Extensions
{
    /// <summary>
    /// Extension Object and methods for Dictionaries
    /// </summary>
    public static class DictionaryExtensions
    {
        public static TV GetValueOrDefault<TK, TV>(this IDictionary<TK, TV> target, TK key, TV defaultValue)
        {
            // A null or empty dictionary returns the default before any lookup is tried.
            if (target == null || !target.Any())
            {
                return defaultValue;
            }

            TV value;

            return target.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
