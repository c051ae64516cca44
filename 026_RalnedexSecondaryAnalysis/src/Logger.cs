/*
 * Buffers log and error lines in memory while a background loop appends them to a log file and an
 * error file and echoes them to the console. Callers on any thread use WriteToLog or
 * WriteErrorToLog, which timestamp each line and store it three ways under the matching lock.
 * Those stores are a queue that InternalExecute drains to the file, a queue drained by
 * GetLatestLogEntries or GetLatestErrorEntries, and a capped list read by index. InternalStart
 * must run first: it resolves the file paths, falls back to the assembly folder when the chosen
 * directory is not writable, and empties every store. The file loop keeps running after Done until
 * both file queues are empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Ralnedex.Common;

namespace Ralnedex.SecondaryAnalysis
{
    public class Logger : Worker
    {
        /// <summary>
        /// Default file names; SetLogFileName and SetErrorFileName replace them, taking effect only
        /// when InternalStart next builds the paths.
        /// </summary>
        private string _errorFileName = "AnalysisError.txt";
        private string _logFileName = "AnalysisLog.txt";

        public bool WriteLogToConsole = true;

        #region private variables

        private const int QueueLengthThreshold = 0;
        /// <summary>
        /// Separate from the file queues, so draining it through GetLatestErrorEntries does not
        /// affect what reaches the error file.
        /// </summary>
        private readonly Queue<string> _dynamicErrorEntries;
        private readonly Queue<string> _dynamicLogEntries;
        private readonly object _errorEntryLock = new object();
        private readonly Queue<string> _errorEntries;
        private readonly object _logEntryLock = new object();

        private readonly Queue<string> _logEntries;

        /// <summary>
        /// Read by index through GetLogEntries and GetErrorEntries; each list is emptied once it
        /// passes MaxNumberStaticLogEntries, after which indexes start again from 0.
        /// </summary>
        private readonly List<string> _staticErrorEntries;
        private readonly List<string> _staticLogEntries;
        private const int MaxNumberStaticLogEntries = 100000;
        private string _errorPath;
        private string _logDir;

        private string _logPath;

        #endregion

        public Logger()
        {
            _logEntries = new Queue<string>();
            _errorEntries = new Queue<string>();
            _dynamicErrorEntries = new Queue<string>();
            _dynamicLogEntries = new Queue<string>();
            _staticErrorEntries = new List<string>();
            _staticLogEntries = new List<string>();
        }

        public void SetLoggingDirectory(string logDir)
        {
            _logDir = logDir;
        }

        public void SetLogFileName(string logFile)
        {
            _logFileName = logFile;
        }

        public void SetErrorFileName(string errorFile)
        {
            _errorFileName = errorFile;
        }

        public override void InternalStart()
        {
            string converterFolder = Utilities.GetAssemblyFolder(typeof(Utilities));
            // With no directory set, logs go next to the assembly that contains Utilities.
            if (string.IsNullOrEmpty(_logDir))
                _logDir = converterFolder;

            // create error and log paths
            _logPath = Path.Combine(_logDir, _logFileName);
            _errorPath = Path.Combine(_logDir, _errorFileName);
            // Write access is probed with a throwaway file; if that fails, the assembly folder is
            // tried instead.
            bool bCanWrite = CanWrite(_logPath);

            // if cannot write to run folder then do not log to the run folder
            // which can happen with the data is on a read-only media like a DVD or read-only network folder
            // we will simply log to the worker folder in that case
            if (!bCanWrite)
            {
                _logPath = Path.Combine(converterFolder, _logFileName);
                _errorPath = Path.Combine(converterFolder, _errorFileName);
                bCanWrite = CanWrite(_logPath);
            }
            // When neither folder is writable, the error is reported but the paths stay set, and
            // InternalExecute still opens them.
            if (!bCanWrite)
                OnError("Logger: Can't write to " + _logDir + " or " + converterFolder);          

            // Everything queued before this point is discarded, including any error line queued by
            // CanWrite.
            _logEntries.Clear();
            _errorEntries.Clear();
            _dynamicLogEntries.Clear();
            _dynamicErrorEntries.Clear();
            _staticErrorEntries.Clear();
            _staticLogEntries.Clear();

            // A trailing separator makes GetFileName return empty, so the last character is
            // dropped first; C:\Runs\Run1\ gives Run1.
            string s = Path.GetFileName(_logDir);
            if (s.Length == 0)
                s = Path.GetFileName(_logDir.Substring(0, _logDir.Length - 1));

            WriteToLog(GetVersionString() + ": Starting Logging for " + s);
            WriteToLog("Run by user: " + WindowsIdentity.GetCurrent().Name);
            WriteErrorToLog(GetVersionString() + ": Starting Error Logging for " + s);
            WriteErrorToLog("Run by user: " + WindowsIdentity.GetCurrent().Name);
        }

        public override void InternalExecute()
        {
            // Both files are opened in append mode with ReadWrite sharing, so other processes can
            // read them while this loop holds them for its whole run.
            using (var sLog = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                using (var sError = new FileStream(_errorPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (var swLog = new StreamWriter(sLog))
                    {
                        using (var swError = new StreamWriter(sError))
                        {
                            // Keeps looping after Done until both queues are empty, so lines
                            // queued during shutdown still reach the files.
                            while (!(Done && !HaveLogEntriesToWrite()))
                            {
                                string sbEntry;

                                lock (_logEntryLock)
                                {
                                    // Each queue is drained completely under its lock and flushed
                                    // once per batch; writers wait on that lock meanwhile.
                                    if (_logEntries.Count > 0 || Done)
                                    {
                                        while (_logEntries.Count > 0)
                                        {
                                            sbEntry = _logEntries.Dequeue();
                                            swLog.WriteLine(sbEntry);
                                            if (WriteLogToConsole)
                                                Console.WriteLine(sbEntry);
                                        } ;
                                        swLog.Flush();
                                    }
                                }

                                lock (_errorEntryLock)
                                {
                                    if (_errorEntries.Count > 0 || Done)
                                    {
                                        while (_errorEntries.Count > 0)
                                        {
                                            sbEntry = _errorEntries.Dequeue();
                                            swError.WriteLine(sbEntry);

                                            // Error lines always go to the console, whatever
                                            // WriteLogToConsole says.
                                            Console.WriteLine(sbEntry);
                                        } ;
                                        swError.Flush();
                                    }
                                }

                                // UpdateIntervalInMsec, inherited from Worker, sets how long a
                                // queued line can wait before reaching disk.
                                Thread.Sleep(UpdateIntervalInMsec);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Formats the line separately for each store, so the three copies can carry timestamps a
        /// few milliseconds apart. The static list is emptied when it already holds more than
        /// 100000 entries: the 100002nd call clears 100001 entries and leaves one.
        /// </summary>
        public void WriteToLog(string line)
        {
            lock (_logEntryLock)
            {
                _logEntries.Enqueue(LogString(line));
                _dynamicLogEntries.Enqueue(LogString(line));
                if (_staticLogEntries.Count > MaxNumberStaticLogEntries)
                {
                    _staticLogEntries.Clear();
                }
                _staticLogEntries.Add(LogString(line));
            }
        }

        public void WriteErrorToLog(string line)
        {
            lock (_errorEntryLock)
            {
                _errorEntries.Enqueue(LogString(line));
                _dynamicErrorEntries.Enqueue(LogString(line));
                if (_staticErrorEntries.Count > MaxNumberStaticLogEntries)
                {
                    _staticErrorEntries.Clear();
                }
                _staticErrorEntries.Add(LogString(line));
            }
        }

        /// <summary>
        /// Expands the exception into lines through ExceptionUtils and logs each as its own
        /// timestamped entry.
        /// </summary>
        public void WriteErrorToLog(Exception ex)
        {
            var exceptionMessages = ExceptionUtils.GetComprehensiveErrorStringArray(ex, true, true);
            foreach (string line in exceptionMessages)
            {
                WriteErrorToLog(line);
            }
        }

        /// <summary>
        /// Joins the date, the time to milliseconds and the text with commas; the date uses the
        /// current culture's short format.
        /// </summary>
        private string LogString(string line)
        {
            return string.Format("{0},{1},{2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToString("HH:mm:ss.fff"),
                line);
        }

        /// <summary>
        /// Tests write access by creating and deleting a uniquely named .dat file in the target
        /// directory, creating the directory if needed. An existing file is never opened.
        /// </summary>
        private bool CanWrite(string testPath)
        {
            bool writePermission = false;
            try
            {
                string dirPath = Path.GetDirectoryName(testPath);
                string filePath = Path.Combine(dirPath, "T" + Guid.NewGuid().ToString("N") + ".dat");

                if (!Directory.Exists(dirPath))
                    Directory.CreateDirectory(dirPath);

                FileStream fs = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write);
                fs.Close();
                File.Delete(filePath);
                writePermission = true;
            }
            catch (Exception ex)
            {
                // The failure is queued directly rather than through WriteErrorToLog, so it skips
                // LogString and the dynamic and static stores.
                string sbEntry = DateTime.Now + ", Logger Error attempting to write to log directory path " + testPath + ", Exception: " +
                             ex.Message;
                lock (_errorEntryLock)
                    _errorEntries.Enqueue(sbEntry);
                writePermission = false;
            }
            return writePermission;
        }

        /// <summary>
        /// The write loop checks this after Done to decide whether to stop; each queue is checked
        /// under its own lock.
        /// </summary>
        private bool HaveLogEntriesToWrite()
        {
            bool haveEntries = false;

            lock (_logEntryLock)
            {
                if (_logEntries.Count > 0)
                    haveEntries = true;
            }
            lock (_errorEntryLock)
            {
                if (_errorEntries.Count > 0)
                    haveEntries = true;
            }

            return haveEntries;
        }

        #region For external access to the log entries

        public List<string> GetLatestLogEntries()
        {
            // Returns and removes everything queued since the previous call, so two callers would
            // split the entries between them.
            return DequeueEntries(_dynamicLogEntries, _logEntryLock);
        }

        public List<string> GetLatestErrorEntries()
        {
            return DequeueEntries(_dynamicErrorEntries, _errorEntryLock);
        }

        private List<string> DequeueEntries(Queue<string> items, object lockObject)
        {
            var returnList = new List<string>();
            string item;

            lock (lockObject)
            {
                while (items.Count > 0)
                {
                    item = items.Dequeue();
                    returnList.Add(item);
                }
            }

            return returnList;
        }

        public List<string> GetLogEntries(int startIndex)
        {
            return GetEntries(startIndex, _staticLogEntries, _logEntryLock);
        }

        public List<string> GetErrorEntries(int startIndex)
        {
            return GetEntries(startIndex, _staticErrorEntries, _errorEntryLock);
        }

        /// <summary>
        /// Copies entries from startIndex to the end under the lock; a negative index counts as 0,
        /// and an index past the end gives an empty list. Passing the count already received
        /// returns only newer lines, until the list is cleared at its cap.
        /// </summary>
        private List<string> GetEntries(int startIndex, List<string> items, object lockObject)
        {
            var returnList = new List<string>();
            string item;

            lock (lockObject)
            {
                if (startIndex < 0)
                    startIndex = 0;

                for (int i = startIndex; i < items.Count; i++)
                {
                    item = items[i];
                    returnList.Add(item);
                }
            }

            return returnList;
        }
        #endregion
    }
}
