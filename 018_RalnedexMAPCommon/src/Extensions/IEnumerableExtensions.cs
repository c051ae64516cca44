namespace Ralnedex.MAP.Common.Extensions
{
    #region

    using System;
    using System.Collections.Generic;

    #endregion

    /// <summary>
    ///     Extension methods of the <see cref="IEnumerable{T}" /> type.
    /// </summary>
    public static class IEnumerableExtensions
    {
        #region Public Methods and Operators

        /// <summary>
        ///     Samples each of the values of a given enumerable.
        /// </summary>
        /// <typeparam name="T">The type of the enumeration.</typeparam>
        /// <param name="enumerable">The <see cref="IEnumerable{T}" /> to perform the operation on.</param>
        /// <param name="action">The <see cref="Action{T}" /> to invoke.</param>
        /// <returns>The original enumerbable.</returns>
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            // The source is enumerated eagerly, before this method returns, so the action runs for
            // every element even if the returned sequence is never used.
            foreach (T enumeration in enumerable)
            {
                action(enumeration);
            }

            // The same instance is returned, not a copy. A lazy source such as a LINQ query will
            // run again when the caller enumerates the result.
            return enumerable;
        }

        #endregion
    }
}
