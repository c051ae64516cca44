// Stand-in for the maker's hashed resource manifest parser library (MAP.HashedResourceManifestParser,
// not served): the one type 011's BaseAnalysisWorkflow calls, its integrity check of the module's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace MAP.HashedResourceManifestParser.Types
{
    /// <summary>
    /// A module's list of installed files with their SHA-256 checksums, one "checksum  path" line a
    /// file, as sha256sum writes it. The files are secure when the manifest exists, lists at least one
    /// file, and every listed file exists with that checksum.
    /// </summary>
    public class HashedResourceManifest
    {
        private readonly string _manifestPath;
        private readonly bool _pathsRelativeToManifest;

        /// <param name="manifestPath">The checksum file.</param>
        /// <param name="pathsRelativeToManifest">Relative paths in it are taken from the manifest's
        /// folder (otherwise from the current folder).</param>
        public HashedResourceManifest(string manifestPath, bool pathsRelativeToManifest)
        {
            _manifestPath = manifestPath;
            _pathsRelativeToManifest = pathsRelativeToManifest;
        }

        public bool AreFilesSecure
        {
            get
            {
                if (!File.Exists(_manifestPath))
                {
                    return false;
                }

                var entries = File.ReadAllLines(_manifestPath).Where(line => line.Trim().Length > 0).ToList();
                return entries.Any() && entries.All(IsEntrySecure);
            }
        }

        private bool IsEntrySecure(string entry)
        {
            var space = entry.IndexOf(' ');
            if (space < 0)
            {
                return false;
            }

            var checksum = entry.Substring(0, space);
            var path = entry.Substring(space).Trim().TrimStart('*');
            if (_pathsRelativeToManifest)
            {
                path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_manifestPath)), path);
            }

            if (!File.Exists(path))
            {
                return false;
            }

            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), checksum, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
