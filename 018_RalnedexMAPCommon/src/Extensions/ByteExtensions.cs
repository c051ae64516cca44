namespace Ralnedex.MAP.Common.Extensions
{
    #region

    using System.Text;

    #endregion

    /// <summary>
    ///     Extension methods related to the <see cref="byte" /> type.
    /// </summary>
    public static class ByteExtensions
    {
        #region Public Methods and Operators

        /// <summary>
        ///     Converts the byte to a UTF8 <see cref="string" />
        /// </summary>
        /// <param name="characters">The <see cref="byte" /> to convert.</param>
        /// <returns>Given the input provided.</returns>
        public static string ToUTF8String(this byte[] characters)
        {
            // A new UTF8Encoding is built on each call; with its default settings invalid byte
            // sequences decode to replacement characters instead of throwing.
            var decoder = new UTF8Encoding();
            // A null array makes GetString throw, and an empty array gives an empty string.
            string decodedString = decoder.GetString(characters);
            return decodedString;
        }

        #endregion
    }
}
