/*
 * Shortens display text: null gives "", and text of len−3 characters or more is cut to that length
 * plus "...".
 */
namespace Dalnero.Instr.UniversalCopyService.Contracts.Utils
{
    internal static class StringUtils
    {
        public static string TrimWithEllipses(string str, int len)
        {
            if (str == null)
                return "";

            // A len of 3 or less still cuts at 3 characters, so the result can be longer than len.
            var trimToLen = len > "...".Length ? len - "...".Length : "...".Length;
            return str.Length >= trimToLen ? str.Substring(0, trimToLen) + "..." : str;
        }
    }
}
