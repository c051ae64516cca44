/*
 * Copies files that end in a configured extension from a source tree into one or two target trees,
 * keeping the relative paths. A file is copied only if its companion "processed" file exists (when
 * one is configured), if it is not already present at the same length, and if the directory passes
 * the size-match rule. MoveReadyFiles starts at the source root and runs the whole walk once per
 * target root. ProcessDirectory recurses through the directories and hands each matching file to
 * ProcessFiles. The static helpers create, mirror, empty and prune directory trees and report free
 * disk space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralnedex.Utility.Memory;
using System.Runtime.InteropServices;

namespace Ralnedex.Common
{
    /// <summary>
    /// Copies files matching a mask from the SourceDirectory tree into one or two target trees.
    /// Target paths are built by putting the target directory in place of the SourceDirectory
    /// prefix, and sources can be deleted afterwards.
    /// </summary>
    public class FileMover
    {
        /// <summary>
        /// Callback for progress and error messages. When it is null, Log writes to the console
        /// instead.
        /// </summary>
        public delegate void Logging(string message);

        /// <summary>
        /// When true, a directory's matching files are copied only if every one has the same length
        /// as the first. A single mismatch skips all of that directory's files, but its
        /// subdirectories are still visited.
        /// </summary>
        protected bool AllFileSizesMustMatch;

        /// <summary>
        /// The source is deleted only after the copy exists at the target with the same length as
        /// the source.
        /// </summary>
        protected bool DeleteAfter;
        /// <summary>
        /// When true, an existing target file is deleted and copied again even if its length
        /// already matches.
        /// </summary>
        protected bool ForcesCopy;
        protected Logging LogMethod;
        /// <summary>
        /// Directory names are compared case-insensitively. A matching directory is skipped along
        /// with its whole subtree, at any depth.
        /// </summary>
        protected List<string> ProtectedExclusionDirectoryList = new List<string>();
        protected List<string> ProtectedExclusionFileList = new List<string>();
        /// <summary>
        /// Used in two ways: as the search suffix ("*" + value), and as the text replaced to form
        /// the companion file name. The value "*.*" is treated as "all files".
        /// </summary>
        protected string ProtectedFileExtension = ".tif";

        /// <summary>
        /// Replaces the extension text in a source path to name the companion file that must exist
        /// before copying. Null turns this check off.
        /// </summary>
        protected string ProcessedFile = ".cif";
        protected string SourceDirectory = "";
        protected string TargetDirectory = "";
        protected string TargetDirectory2 = "";

        public FileMover(
            string sourceDirectory,
            string targetDirectory,
            string targetDirectory2,
            string fileMask,
            bool allFileSizesMustMatch,
            bool deleteAfter,
            string processedFile,
            Logging logfunction,
            bool forcesCopy)
        {
            SourceDirectory = sourceDirectory;
            TargetDirectory = targetDirectory;
            TargetDirectory2 = targetDirectory2;
            // The fileMask argument becomes the matched extension, for example ".tif", or "*.*"
            // for all files.
            ProtectedFileExtension = fileMask;
            AllFileSizesMustMatch = allFileSizesMustMatch;
            DeleteAfter = deleteAfter;
            ProcessedFile = processedFile;
            LogMethod = logfunction;
            ForcesCopy = forcesCopy;
        }

        public string FileExtension
        {
            set { ProtectedFileExtension = value; }
            get { return ProtectedFileExtension; }
        }

        public List<string> ExclusionFileList
        {
            set { ProtectedExclusionFileList = value; }
            get { return ProtectedExclusionFileList; }
        }

        public List<string> ExclusionDirectoryList
        {
            set { ProtectedExclusionDirectoryList = value; }
            get { return ProtectedExclusionDirectoryList; }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName,
                                                      out ulong lpFreeBytesAvailable,
                                                      out ulong lpTotalNumberOfBytes,
                                                      out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Only lpFreeBytesAvailable is filled, and the totals stay 0. It uses the ready drive with
        /// the longest root that is a case-insensitive prefix of the path, and it always reports success.
        /// </summary>
        private static bool GetDiskFreeSpaceManaged(string lpDirectoryName,
                                                    out ulong lpFreeBytesAvailable,
                                                    out ulong lpTotalNumberOfBytes,
                                                    out ulong lpTotalNumberOfFreeBytes)
        {
            DriveInfo[] driveInfo = DriveInfo.GetDrives();
            lpFreeBytesAvailable = 0;
            lpTotalNumberOfBytes = 0;
            lpTotalNumberOfFreeBytes = 0;
            int bestLength = -1;

            foreach (DriveInfo info in driveInfo)
            {
                if (info.IsReady && lpDirectoryName.IndexOf(info.Name, StringComparison.OrdinalIgnoreCase) == 0
                    && info.Name.Length > bestLength)
                {
                    bestLength = info.Name.Length;
                    lpFreeBytesAvailable = (ulong) info.AvailableFreeSpace;
                }
            }
            return true;
        }

        private static bool GetDiskFreeSpace(string lpDirectoryName,
                                             out ulong lpFreeBytesAvailable,
                                             out ulong lpTotalNumberOfBytes,
                                             out ulong lpTotalNumberOfFreeBytes)
        {
            // The choice rests only on whether the OS version string contains "Windows".
            if (Environment.OSVersion.ToString().IndexOf("Windows") != -1)
                return GetDiskFreeSpaceEx(lpDirectoryName, out lpFreeBytesAvailable,
                                          out lpTotalNumberOfBytes, out lpTotalNumberOfFreeBytes);
            else
                return GetDiskFreeSpaceManaged(lpDirectoryName, out lpFreeBytesAvailable,
                                               out lpTotalNumberOfBytes, out lpTotalNumberOfFreeBytes);
        }

        private void Log(string message)
        {
            if (LogMethod == null)
                Console.WriteLine(message);
            else
                LogMethod(message);
            return;
        }

        public bool MoveReadyFiles(bool processSubDirectories)
        {
            // With no primary target there is nothing to do, and this counts as success.
            if (String.IsNullOrEmpty(TargetDirectory))
                return true;
            // Any exception escaping the walk, including a missing source directory, is logged and
            // reported as false.
            try
            {
                var di = new DirectoryInfo(SourceDirectory);
                return ProcessDirectory(di, processSubDirectories);
            }
            catch (Exception exc)
            {
                Log("File Mover Error:" + exc);
                return false;
            }
        }

        private bool ProcessDirectory(DirectoryInfo sourceDir, bool processSubDirectories)
        {
            // sourceDir is the source root here, so its targets are the target roots themselves.
            string tdir = TargetDirectory;
            // The second target gets its own full walk. The results are ANDed, so the method
            // returns false if either walk rejected the root.
            bool returnVal = ProcessDirectory(sourceDir, tdir, processSubDirectories);
            if (!String.IsNullOrEmpty(TargetDirectory2))
            {
                tdir = TargetDirectory2;
                returnVal &= ProcessDirectory(sourceDir, tdir, processSubDirectories);
            }
            return returnVal;
        }

        private bool ProcessDirectory(DirectoryInfo sourceDir, string targetDirectory, bool processSubDirectories)
        {
            // Only the directory's own name is checked, not its path. An excluded root returns
            // false before any target directory is created.
            foreach (string item in ProtectedExclusionDirectoryList)
            {
                if (sourceDir.Name.ToUpper() == item.ToUpper())
                    return false;
            }

            try
            {
                // The target root is created even if the directory has no matching files. Deeper
                // target directories are created per file in ProcessFiles.
                if (!Directory.Exists(targetDirectory))
                    Directory.CreateDirectory(targetDirectory);
            }
            catch (Exception exc)
            {
                Log("File Mover Error:" + exc);
                return false;
            }
            // For ".tif" the pattern is "*.tif". For "*.*" the pattern would be "**.*", so it is
            // replaced by a plain listing of all files.
            FileInfo[] sentinelFiles = sourceDir.GetFiles("*" + ProtectedFileExtension);
            if (ProtectedFileExtension == "*.*")
            {
                sentinelFiles = sourceDir.GetFiles();
            }

            if (sentinelFiles.Length > 0)
            {
                long lastByte = sentinelFiles[0].Length;
                bool sameSize = true;
                if (AllFileSizesMustMatch)
                    foreach (FileInfo info in sentinelFiles)
                    {
                        if (info.Length != lastByte)
                        {
                            sameSize = false;
                            break;
                        }
                    }

                // Files are skipped only when matching sizes are required and a mismatch was
                // found.
                if (!(AllFileSizesMustMatch && !sameSize))
                    foreach (FileInfo s in sentinelFiles)
                    {
                        ProcessFiles(s, targetDirectory);
                    }
            }

            if (processSubDirectories)
                foreach (DirectoryInfo di in sourceDir.GetDirectories())
                    ProcessDirectory(di, targetDirectory, processSubDirectories);
            return true;
        }

        private bool ProcessFiles(FileInfo sourceFile, string targetDirectory)
        {
            // check exclusion list
            foreach (string item in ProtectedExclusionFileList)
            {
                // The file exclusion list matches bare file names, ignoring case.
                if (sourceFile.Name.ToUpper() == item.ToUpper())
                    return false;
            }

            string sourceRoot = Path.GetFullPath(SourceDirectory);
            // For example, SourceDirectory "C:\in", file "C:\in\a\b.tif" and target "D:\out" give
            // "D:\out\a\b.tif". The string replace is used only when the full name does not start
            // with the normalized root under ordinal, case-sensitive comparison.
            string targetFilePathname = sourceFile.FullName.StartsWith(sourceRoot, StringComparison.Ordinal)
                                            ? targetDirectory + sourceFile.FullName.Substring(sourceRoot.Length)
                                            : sourceFile.FullName.Replace(SourceDirectory, targetDirectory);
            var targetFileInfo = new FileInfo(targetFilePathname);

            if (ProcessedFile != null)
            {
                // For example, "C:\in\b.tif" with ".tif" and ".cif" gives "C:\in\b.cif". The
                // replace acts on every occurrence of the extension text in the path. Without the
                // companion, the file is left for a later run.
                string sourceProcessedFile = sourceFile.FullName.Replace(ProtectedFileExtension, ProcessedFile);
                if (!File.Exists(sourceProcessedFile))
                    return false;
            }

            // The order of the checks matters. A forced copy always replaces the target. Otherwise
            // an existing file of equal length counts as already copied, and one of a different
            // length is removed and copied again.
            if (targetFileInfo.Exists && ForcesCopy == true)
            {
                targetFileInfo.Delete();
            }
            else if (targetFileInfo.Exists && (targetFileInfo.Length == sourceFile.Length))
                return false;
            else if (targetFileInfo.Exists && (targetFileInfo.Length != sourceFile.Length))
            {
                // This is just a safety measure.
                targetFileInfo.Delete();
            }
            Log("Copy " + sourceFile.FullName + " to " + targetFilePathname);
            // Creates the target subdirectory that matches the file's relative path, since
            // ProcessDirectory creates only the target root.
            Directory.CreateDirectory(targetFileInfo.Directory.FullName);
            File.Copy(sourceFile.FullName, targetFilePathname, true);
            var copiedFileInfo = new FileInfo(targetFilePathname);
            // Checks the copy against the source length before any deletion, so a short or missing
            // copy leaves the source in place.
            if ((copiedFileInfo.Exists) && (copiedFileInfo.Length == sourceFile.Length))
            {
                if (DeleteAfter)
                {
                    Log("Deleting " + sourceFile.FullName);
                    sourceFile.Delete();
                }
            }
            return true;
        }

        public static bool EnsureFilesDirectoryExists(string filename)
        {
            var fi = new FileInfo(filename);
            // Ensures the directory that would contain the given file, not a directory named after
            // the file.
            return EnsureDirectoryExists(fi.Directory);
        }

        public static bool EnsureDirectoryExists(string pathName)
        {
            return EnsureDirectoryExists(new DirectoryInfo(pathName));
        }

        /// <summary>
        /// Attempts to create a directory, and if that fails because a container
        /// directory does not exist, recursively call this method on the
        /// parent directory.
        /// </summary>
        /// <param name="di"></param>
        /// <returns></returns>
        public static bool EnsureDirectoryExists(DirectoryInfo di)
        {
            try
            {
                if (di.Exists)
                    return true;
                di.Create();
                //The OS tends to delay writes to the filesystem, so giving it some time to finish.
                di = new DirectoryInfo(di.FullName);
                if (di.Exists)
                    return true;
            }
            catch (Exception creationException)
            {
                Console.WriteLine("Unable to create directory " + creationException);
            }

            // Fallback when creation failed. A full path with no separator character stops the
            // recursion and returns true. Otherwise the parents are ensured first, and the result
            // is true only if di is then reported as existing.
            try
            {
                //If we can't find on the drive that specified then stop trying, something is wrong.
                if (di.FullName.IndexOf(Path.DirectorySeparatorChar) < 0)
                    return true;
                EnsureDirectoryExists(di.Parent);
                if (di.Exists)
                    return true;
            }
            catch (Exception creationException)
            {
                Console.WriteLine("Unable to create parent directory " + creationException);
            }

            return false;
        }

        /// <summary>
        /// Mirrors only the folder tree, not the files. Each level recurses with its own source and
        /// target pair.
        /// </summary>
        public static void CreateDirectoryStructure(string imageBasePath, string intermediateBasePath)
        {
            // Mirrors folders only. For example, an image base with "2020\jan" creates
            // "<intermediate>\2020" and then "<intermediate>\2020\jan".
            Directory.CreateDirectory(intermediateBasePath);
            var tdirInfo = new DirectoryInfo(imageBasePath);
            foreach (DirectoryInfo dirInfo in tdirInfo.GetDirectories())
            {
                string newSourceDir = Path.Combine(intermediateBasePath, dirInfo.Name);
                Directory.CreateDirectory(newSourceDir);

                CreateDirectoryStructure(dirInfo.FullName, newSourceDir);
            }
        }

        public static ulong GetAvailableDiskSpace(string drive)
        {
            ulong FreeBytesAvailable;
            ulong TotalNumberOfBytes;
            ulong TotalNumberOfFreeBytes;

            // On failure, the message for the last Win32 error goes to standard error and 0 is
            // returned. The managed path always reports success, so a 0 from it means no ready
            // drive matched, or there is no free space.
            if (!GetDiskFreeSpace(drive, out FreeBytesAvailable, out TotalNumberOfBytes,
                                  out TotalNumberOfFreeBytes))
            {
                Console.Error.WriteLine("Error occurred: {0}",
                                        Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error()).Message);
            }
            else
                return FreeBytesAvailable;
            return 0;
        }

        /// <summary>
        /// The ext argument is a search pattern such as "*.tmp". Any error, including a missing
        /// directory, is swallowed silently.
        /// </summary>
        public static void DeleteFilesInSubDirectories(string directory, string ext)
        {
            try
            {
                var dir = new DirectoryInfo(directory);

                DeleteFilesInSubDirectories(dir, ext);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works bottom-up: subdirectories first, then the files of this directory. The directories
        /// themselves are kept. An exception ends the rest of the walk below that point without
        /// being reported.
        /// </summary>
        private static void DeleteFilesInSubDirectories(DirectoryInfo di, string ext)
        {
            try
            {
                DirectoryInfo[] dirs = di.GetDirectories();

                foreach (DirectoryInfo dir in dirs)
                {
                    DeleteFilesInSubDirectories(dir, ext);
                }

                FileInfo[] files = di.GetFiles(ext);

                foreach (FileInfo file in files)
                {
                    file.Delete();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only if this directory itself was deleted. For example, if "a" contains
        /// only an empty "b", then "b" is deleted during the child pass, "a" is read again, found
        /// empty and deleted.
        /// </summary>
        public static bool PruneEmptyDirectories(string directory)
        {
            try
            {
                var di = new DirectoryInfo(directory);

                if (di.GetDirectories().Length == 0 && di.GetFiles().Length == 0)
                {
                    di.Delete();
                    return true;
                }

                // Prune sub-directories
                DirectoryInfo[] dirs = di.GetDirectories();

                foreach (DirectoryInfo dir in dirs)
                {
                    PruneEmptyDirectories(dir);
                }

                // See if the directory is empty now

                di = new DirectoryInfo(directory);

                // A new DirectoryInfo is read so the listing reflects the children deleted just
                // above.
                if (di.GetDirectories().Length == 0 && di.GetFiles().Length == 0)
                {
                    di.Delete();
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Same pruning as the string overload, used for the recursion. Errors end this branch and
        /// return false.
        /// </summary>
        public static bool PruneEmptyDirectories(DirectoryInfo di)
        {
            try
            {
                if (di.GetDirectories().Length == 0 && di.GetFiles().Length == 0)
                {
                    di.Delete();
                    return true;
                }

                // Prune sub-directories
                DirectoryInfo[] dirs = di.GetDirectories();

                foreach (DirectoryInfo dir in dirs)
                {
                    PruneEmptyDirectories(dir);
                }

                // See if the directory is empty now

                di = new DirectoryInfo(di.FullName);

                // Checks again after the child pass using a fresh instance built from the same
                // full path.
                if (di.GetDirectories().Length == 0 && di.GetFiles().Length == 0)
                {
                    di.Delete();
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
