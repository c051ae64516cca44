/*
 * Appends path segments to a Uri by rebuilding it: absolute URIs are rejoined from slash-trimmed,
 * non-blank segments under scheme, host and non-default port with the query kept; relative ones
 * are split and rejoined as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralnedex.MAP.Api.Model
{
    public static class UriExtensions
    {
        public static Uri At(this Uri uri, params string[] segments)
        {
            // A null segments array yields null rather than the original uri.
            if (segments == null)
            {
                return null;
            }
            String concatenatedSegments;
            Uri result;
            if (uri.IsAbsoluteUri)
            {
                var allSegments = uri.Segments.Select(x => x.TrimStart('/').TrimEnd('/')).Where(x => !x.IsNullOrEmpty())
                    .ToList();
                allSegments.AddRange(segments.Select(x => x.TrimStart('/').TrimEnd('/')).Where(x => !x.IsNullOrEmpty()));

                var query = uri.Query ?? String.Empty;
                var baseUri = uri.Scheme + "://" + uri.Host;
                if (!uri.IsDefaultPort)
                {
                    baseUri += ":" + uri.Port;
                }
                baseUri += "/";

                result = new Uri(baseUri + String.Join("/", allSegments) + query);
            }
            else
            {
                // Example: relative "/a" with "c" joins to "/a/c", and the leading slash is then
                // trimmed to give "a/c".
                var allSegments = new List<String>(uri.OriginalString.Split('/'));
                allSegments.AddRange(segments);
                concatenatedSegments = String.Join("/", allSegments).TrimStart('/');
                result = new Uri(concatenatedSegments, UriKind.Relative);
            }
            return result;
        }

        /// <summary>
        /// Returns true for null or for a sequence with no elements; strings enumerate as
        /// characters.
        /// </summary>
        public static Boolean IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return ReferenceEquals(source, null) || !source.Any();
        }

    }
}
