// Stand-in for ServiceStack v3 (not served): the two extension methods the product calls.
using System;
using System.Collections.Generic;

namespace ServiceStack.Common.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// The items joined with the separator between them.
        /// </summary>
        public static string Join(this List<string> items, string separator)
        {
            return string.Join(separator, items);
        }
    }
}

namespace ServiceStack.Text
{
    public static class TypeExtensions
    {
        /// <summary>
        /// What a field of this type holds before it is set: null for reference types, the zero
        /// value for value types.
        /// </summary>
        public static object GetDefaultValue(this Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
