namespace Ralnedex.MAP.Common.Extensions
{
    #region

    using System.Diagnostics;
    using System.Globalization;

    using Ralnedex.MAP.Common.Utility;

    #endregion

    /// <summary>
    ///     Extension methods of the <see cref="string" /> type
    /// </summary>
    public static class StringExtensions
    {
        #region Public Methods and Operators

        /// <summary>
        ///     Performs a <see cref="long.TryParse(string, out long)" /> on a given string.
        /// </summary>
        /// <param name="idAsString">The <see cref="string" /> representation of a unique.</param>
        /// <returns>An integer over the unique if parsable othersiwe null.</returns>
        [DebuggerStepThrough]
        public static long? AsLong(this string idAsString)
        {
            // Null input gives null, the same as unparsable input, so callers cannot tell
            // "missing" from "invalid".
            if (idAsString == null)
            {
                return null;
            }

            long value;

            // TryParse uses the current culture and integer number styles. For example, " 42 "
            // gives 42, while "4.2" and any value beyond the Int64 range give null.
            if (!long.TryParse(idAsString, out value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        ///     Allows inline formatting strings.
        /// </summary>
        /// <param name="instance">A <see cref="string" /> alluding to formatting place holders i.e. "{0}, {1}=</param>
        /// <param name="args">The format place holder values to combine with the instance string passed.</param>
        /// <returns>The contents of the instance after the formatting has been applied.</returns>
        [DebuggerStepThrough]
        public static string FormatWith(this string instance, params object[] args)
        {
            // Null or empty format strings are rejected before formatting. Null or missing args
            // still surface as exceptions from string.Format.
            Check.Argument.IsNotNullOrEmpty(instance, "instance");

            // Formatting uses the current UI culture, so numbers and dates follow the user's
            // display language rather than the invariant culture.
            return string.Format(CultureInfo.CurrentUICulture, instance, args);
        }

        #endregion
    }
}
