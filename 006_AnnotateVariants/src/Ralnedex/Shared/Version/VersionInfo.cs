/*
 * Holds constant version and build-time strings for the shared version namespace.
 */
namespace Ralnedex.Shared.Version
{
    internal class VersionInfo
    {
        public const string VersionString = "2.5.43.3";
        public const string BuildDateString = "10/27/2015 8:18:21 AM";
    }
}
