using System;
using System.Diagnostics;
using System.Globalization;

namespace Ralnedex.MAP.Common.Utility
{
    /// <summary>
    ///     Guard clauses for method arguments, with the texts of <see cref="TextMessages" />.
    /// </summary>
    public static class Check
    {
        /// <summary>
        ///     Checks of a single argument; each throws when the argument fails it.
        /// </summary>
        public static class Argument
        {
            /// <summary>
            ///     Throws <see cref="ArgumentNullException" /> for a null argument.
            /// </summary>
            [DebuggerStepThrough]
            public static void IsNotNull(object argument, string argumentName)
            {
                if (argument == null)
                {
                    throw new ArgumentNullException(argumentName, Format(TextMessages.ArgumentCannotBeNull, argumentName));
                }
            }

            /// <summary>
            ///     Throws <see cref="ArgumentException" /> for a string that is null, empty or made of
            ///     white space only.
            /// </summary>
            [DebuggerStepThrough]
            public static void IsNotEmpty(string argument, string argumentName)
            {
                if (string.IsNullOrWhiteSpace(argument))
                {
                    throw new ArgumentException(Format(TextMessages.ArgumentCannotBeNullOrEmpty, argumentName), argumentName);
                }
            }

            /// <summary>
            ///     Throws <see cref="ArgumentNullException" /> for null, then
            ///     <see cref="ArgumentException" /> for an empty or white-space string.
            /// </summary>
            [DebuggerStepThrough]
            public static void IsNotNullOrEmpty(string argument, string argumentName)
            {
                IsNotNull(argument, argumentName);
                IsNotEmpty(argument, argumentName);
            }

            private static string Format(string text, string argumentName)
            {
                return string.Format(CultureInfo.CurrentUICulture, text, argumentName);
            }
        }
    }
}
