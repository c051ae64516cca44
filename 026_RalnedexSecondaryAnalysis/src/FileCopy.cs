using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// File Copy
    /// </summary>
    public class FileCopy
    {
        /// <summary>
        /// Lock object to prevent multiple threads from writing to the queued file at the same time.
        /// </summary>

        private static readonly Object PSyncAccessQueuedFile = new Object();

        /// <summary>
        /// Synchronized access to the queued file, protect from writing the queued file at the same time
        /// </summary>
        public static Object SyncAccessQueuedFile
        {
            get { return PSyncAccessQueuedFile; }
        }

        /// <summary>
        /// File types used to filter out files during recursive file copy
        /// </summary>
        public static String[] FileTypesToExclude = new[] { ".bam" };

        /// <summary>
        /// The files to filter in for each type of file to include in a recursive
        /// run folder file copy.
        /// </summary>
        public static String[] RunFolderFilesToInclude = new[] { "CompletedJobInfo.xml", "RunStatistics.xml", ".txt"};

        /// <summary>
        /// Queue file for copy
        /// </summary>
        public static void QueueFileForCopy(string fileToCopy, string queuePath)
        {
            if (string.IsNullOrEmpty(queuePath))
                return;

            var file = new FileInfo(fileToCopy);
            // The file name carries a FILETIME stamp so that repeated queueing of the same file
            // gets distinct entries. It is written under a ".tran" name first so a reader only
            // ever sees finished entries.
            var transFile = Path.Combine(
                queuePath, string.Format("{0}_{1:d}.tran", file.Name, DateTime.Now.ToFileTime()));

            if (File.Exists(transFile))
                File.Delete(transFile);

            using (var fs = new FileStream(transFile, FileMode.Create))
            using (var sw = new StreamWriter(fs))
            {
                sw.WriteLine(fileToCopy);
            }

            // Renaming to ".trans" publishes the entry once its content is complete. Replace acts
            // on every ".tran" in the path, including any in the folder or file name.
            var readyToCopy = transFile.Replace(".tran", ".trans");
            // The lock only covers threads in this process, so overwriting an existing ".trans" is
            // serialized within the process and not across processes.
            lock (SyncAccessQueuedFile)
            {
                if (File.Exists(readyToCopy)) 
                    File.Delete(readyToCopy);
                File.Move(transFile, readyToCopy);
            }
        }
    }
}
