using System;
using System.IO;
using Ralnedex.MAP.Common.Logging;

namespace Ralnedex.MAP.Common.Utility
{
    /// <summary>
    ///     A helper utility class to perform disk manipulation and lookup
    /// </summary>
    public class DiskUtility
    {
        /// <summary>
        ///     The byte unit that the calculation should use
        /// </summary>
        public enum DiskSizeUnits
        {
            /// <summary>
            ///     Kilobytes division
            /// </summary>
            Kb,

            /// <summary>
            ///     Megabytes division
            /// </summary>
            Mb,

            /// <summary>
            ///     Gigabytes division
            /// </summary>
            Gb,

            /// <summary>
            ///     Terrabytes division
            /// </summary>
            Tb,

            /// <summary>
            ///     Petabytes division
            /// </summary>
            Pb
        }

        /// <summary>
        ///     Gets DriveInfo for a specified folder path
        /// </summary>
        /// <param name="folderPath"> Folder path </param>
        /// <returns> </returns>
        public static DriveInfo GetDriveInfoFromPath(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                // An empty path raises NullReferenceException, not ArgumentException, so handlers
                // that catch argument errors will not see it.
                throw new NullReferenceException("Unable to get disk information because provided folder path is empty.");
            }

            var driveRoot = Path.GetPathRoot(folderPath);

            // UNC paths and mapped network drives return null, so callers must check for null
            // before CheckEnoughDiskSpace. A relative path has an empty root, which DriveInfo
            // rejects with an exception.
            if (driveRoot.StartsWith(@"\\") || new DriveInfo(driveRoot).DriveType == DriveType.Network)
            {
                Log.Debug("Cannot calculate space for the run because run folder is a network drive.");
                return null;
            }

            var currentDriveInfo = new DriveInfo(driveRoot);

            return currentDriveInfo;
        }

        /// <summary>
        ///     Provides a message to user in context of disk space challenges
        /// </summary>
        /// <param name="driveInfo"> Drive info </param>
        /// <param name="bytesRequired"> Bytes required </param>
        /// <returns> </returns>
        public static string CheckEnoughDiskSpace(DriveInfo driveInfo, long bytesRequired)
        {
            var message = string.Empty;

            // Free space equal to the requirement still counts as too little. An empty string
            // means there is enough space.
            if (driveInfo.AvailableFreeSpace <= bytesRequired)
            {
                // Requirements above 1003 MB are reported in whole, truncated GB, the rest in MB.
                // For example, 500,000,000 bytes reads "Need 500 MB" and 2,500,000,000 bytes reads
                // "Need 2 GB".
                if (ConvertBytesToDiskUnits(bytesRequired, DiskSizeUnits.Mb) > 1003L)
                {
                    message = string.Format(
                       "Not enough disk space on drive {0} for analysis. Need {1} GB to complete.",
                        driveInfo.Name,
                        ConvertBytesToDiskUnits(bytesRequired, DiskSizeUnits.Gb));
                }
                else
                {
                    message = string.Format(
                       "Not enough disk space on drive {0} for analysis. Need {1} MB to complete.",
                        driveInfo.Name,
                        ConvertBytesToDiskUnits(bytesRequired, DiskSizeUnits.Mb));
                }
            }
           
            return message;
        }

        /// <summary>
        ///     Converts a number of bytes to a specified unit
        /// </summary>
        /// <param name="numberOfBytes"> The number of bytes </param>
        /// <param name="unit"> The unit to convert to </param>
        /// <returns> Bytes in the unit you indicated </returns>
        public static long ConvertBytesToDiskUnits(long numberOfBytes, DiskSizeUnits unit)
        {
            switch (unit)
            {
                case DiskSizeUnits.Kb:
                    // Units are decimal (1000, not 1024), and every case truncates toward zero.
                    // For example, 1,999,999 bytes gives 1 Mb.
                    return numberOfBytes / 1000;

                case DiskSizeUnits.Mb:
                    return (long)(numberOfBytes / Math.Pow(1000, 2));

                case DiskSizeUnits.Gb:
                    return (long)(numberOfBytes / Math.Pow(1000, 3));

                case DiskSizeUnits.Tb:
                    return (long)(numberOfBytes / Math.Pow(1000, 4));
                case DiskSizeUnits.Pb:
                    return (long)(numberOfBytes / Math.Pow(1000, 5));
                default:
                    return numberOfBytes;
            }
        }
    }
}
