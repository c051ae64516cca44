/*
 * Checks and compares file-system path strings by the rules of a chosen target operating system.
 * Validate first applies the null and empty rule selected by ValueSemantics. For non-blank paths
 * it then applies the rooted-or-relative rule and a character whitelist from IsIllegalChar.
 * PathsAreTheSame compares case-sensitively only for Linux, and GetRelativePathBetweenFolders
 * derives one folder's path relative to another through Uri.
 */
using System;
using System.IO;
using System.Linq;

namespace Dalnero.Instr.UniversalCopyService.Contracts.Utils
{
    public static class FilePath
    {
        public static void Validate(string path, bool inclWildcard, bool mustBeFullyRooted, ValueSemantics valueSemantics, OperatingSystem operatingSystem, string propertyName)
        {
            switch (valueSemantics)
            { 
                // CanBeNull adds no rule, and a null or blank path then stops at the blank check
                // below.
                case ValueSemantics.CanBeNull:
                    break;
                case ValueSemantics.CanBeEmptyString:
                    // Null is rejected but "" passes; "   " (non-empty and all whitespace) is
                    // rejected.
                    if (path == null)
                        throw new InvalidOperationException($"Property \"{propertyName}\" must have a non-null value");
                    if (path.Length > 0 && path.All(Char.IsWhiteSpace))
                        throw new InvalidOperationException($"Property \"{propertyName}\" must have a non-empty value");
                    break;
                case ValueSemantics.MustHaveNonEmptyString:
                    if (String.IsNullOrWhiteSpace(path))
                        throw new InvalidOperationException($"Property \"{propertyName}\" must have a non-empty string value");
                    break;
            }

            // Blank paths that got past the switch, including any value the switch does not list,
            // end here. Rooting and character rules therefore apply only to paths with content.
            if (String.IsNullOrWhiteSpace(path))
                return;

            // mustBeFullyRooted is a strict either-or: true demands a rooted path and false
            // demands a relative one, so "run1" passes only when it is false.
            var isFullyRooted = Path.IsPathRooted(path);
            if (mustBeFullyRooted && !isFullyRooted)
                throw new InvalidOperationException($"Property {propertyName} (\"{path}\") is a relative path; it must have fully rooted file path value");
            if (!mustBeFullyRooted && isFullyRooted)
                throw new InvalidOperationException($"Property {propertyName} (\"{path}\") is a fully rooted path; it must be a relative file path value");

            #region Invalid chars
            // Every offending character is collected so the message lists all of them, repeats
            // included: "a|b|c" lists '|', '|'.
            var invalidChars = path.Where(c => IsIllegalChar(c, inclWildcard, operatingSystem)).ToArray();
            if (invalidChars.Any())
            {
                var strInclWildcard = inclWildcard ? "wildcard" : "";
                var invalidCharsStr = String.Join(", ", invalidChars.Select(c => "'" + c + "'"));
                throw new InvalidOperationException(
                    $"Property {propertyName} contains illegal path \"{path}\" with the following characters that" +
                    $" are not valid in a {strInclWildcard} file system path for " +
                    $"the {operatingSystem} operating system: {invalidCharsStr}");
            }
            #endregion
        }


        public static bool PathsAreTheSame(string path1, string path2, OperatingSystem operatingSystem)
        {
            // == is an ordinal, case-sensitive comparison, so on Linux "Run" and "run" differ.
            // Other systems compare with invariant culture ignoring case, so the two match.
            return operatingSystem == OperatingSystem.Linux
                ? path1 == path2
                : String.Compare(path1, path2, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        public static bool IsIllegalChar(char c, bool inclWildcard, OperatingSystem operatingSystem)
        {
            // Windows accepts '\' and ':' (so "C:\data" passes) and any other system accepts only
            // '/', so each side rejects the other's separator.
            var pathSeps = operatingSystem == OperatingSystem.Windows
                ? new[] { '\\', ':' }
                : new[] { '/' };

            // && binds tighter than ||, so '*' is legal only when inclWildcard is true. Letters
            // and digits of any script pass through char.IsLetterOrDigit, while characters such as
            // '?', '(' or '+' are illegal.
            bool isLegalChar = char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '_' || c == '-' || c == '*' && inclWildcard
                            || pathSeps.Any(sep => c == sep);

            return !isLegalChar;
        }

        public static string GetRelativePathBetweenFolders(string rootFolder, string fullFolderPath)
        {
            // Both folders must be non-empty; fullFolderPath is checked first.
            if (String.IsNullOrEmpty(fullFolderPath))
                throw new ArgumentNullException(nameof(fullFolderPath));
            if (string.IsNullOrEmpty(rootFolder))
                throw new ArgumentNullException(nameof(rootFolder));

            // Without a trailing separator Uri treats the last segment as a file name, so root
            // "C:\data" would make the result start with "data". With it, "C:\data\" and
            // "C:\data\run1" give "run1" plus a trailing separator.
            fullFolderPath = EnsureTrailingSlash(fullFolderPath);
            rootFolder = EnsureTrailingSlash(rootFolder);

            // Both strings must be absolute paths, since new Uri throws UriFormatException for a
            // relative string such as "run1".
            Uri path1 = new Uri(fullFolderPath);
            Uri path2 = new Uri(rootFolder);

            if (path2.Scheme != path1.Scheme)
                throw new ArgumentException(
                    $"Cannot deduce relative path between the run folder \"{rootFolder}\" and " +
                    $"this path to a run file \"{fullFolderPath}\". " +
                    $"The Uri.Scheme property differs between them, meaning one might be an HTTP, and the " +
                    $"other a file path, etc.. There is likely something wrong with the {nameof(Contracts.Types.UploadContract)}.");

            var relativeUri = path2.MakeRelativeUri(path1);
            // MakeRelativeUri returns '/'-separated, percent-escaped text. Separators are switched
            // to the running system's separator and escapes such as %20 are undone, so a folder
            // "run 1" comes back as "run 1" and not "run%201".
            var s = relativeUri.ToString().Replace('/', Path.DirectorySeparatorChar);
            return Uri.UnescapeDataString(s);
        }

        private static string EnsureTrailingSlash(string folder)
        {
            var ensuredFolder = folder;
            // The running system's separator is appended only when missing, so "C:\data\" is left
            // as it is.
            if (!ensuredFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                ensuredFolder = $"{ensuredFolder}{Path.DirectorySeparatorChar}";
            return ensuredFolder;
        }
    }
}
