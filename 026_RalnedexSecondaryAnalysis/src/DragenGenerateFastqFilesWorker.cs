/*
 * Defines the protobuf-serialized argument and result records passed between FASTQ-generation
 * worker threads. It also defines a long-running worker that drains a folder of .trans request
 * files, copying or symbolically linking each listed source file into an output folder.
 * InternalStart removes leftover requests and creates the queue folder. InternalExecute then loops
 * in CopyQueuedFiles until Done, listing the queue on each pass and handing each request to
 * CopyQueuedFile, which maps the source path from the run folder or alignment folder onto the
 * output folder. Failed requests stay queued, with failure counts kept in a dictionary shared
 * across passes. IsCopyComplete reports true once no request files remain.
 */
using Ralnedex.Common;
using Isis.Shared;
using SequencingFiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Ralnedex.SecondaryAnalysis
{
    #region Custom types for serialization and communication between Worker threads

    /// <summary>
    /// Result of one FASTQ-generation worker, serialized with protobuf-net; the ProtoMember numbers
    /// are wire tags, so changing or reusing one stops data written with the old tags from reading
    /// back correctly.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class GenerateFastqFilesOutputs
    {
        [ProtoBuf.ProtoMember(1)]
        public long TotalBasesQ30;

        [ProtoBuf.ProtoMember(2)]
        public long TotalBases;

        /// <summary>
        /// Dictionaries travel as parallel key and value lists; entry i of the key list pairs with
        /// entry i of the value list, as filled by SetDict.
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public List<string> AdapterMaskingKeys = new List<string>();

        [ProtoBuf.ProtoMember(4)]
        public List<string> AdapterMaskingValues = new List<string>();

        [ProtoBuf.ProtoMember(5)]
        public List<int> AdapterCountKeys = new List<int>();

        [ProtoBuf.ProtoMember(6)]
        public List<long> AdapterCountValues = new List<long>();

        [ProtoBuf.ProtoMember(7)]
        public long[] TrimmedLengths;

        [ProtoBuf.ProtoMember(8)]
        public string ReadName;

        [ProtoBuf.ProtoMember(9)]
        public List<string> ErrorMessages = new List<string>();

        [ProtoBuf.ProtoMember(10)]
        public bool FatalError;

        /// <summary>
        /// Appends every pair of dict to the two lists in the dictionary's enumeration order,
        /// keeping keys and values aligned by index. The lists are not cleared first, so a second
        /// call on the same lists duplicates the pairs.
        /// </summary>
        public static void SetDict<K, V>(Dictionary<K, V> dict, List<K> keylist, List<V> valuelist)
        {
            foreach (KeyValuePair<K, V> pair in dict)
            {
                keylist.Add(pair.Key);
                valuelist.Add(pair.Value);
            }
        }
    }

    /// <summary>
    /// Input for one FASTQ-generation worker, passed between threads through protobuf-net; only
    /// members carrying a ProtoMember tag are written.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class GenerateFastqFilesArguments
    {
        #region serialized properties

        [ProtoBuf.ProtoMember(1)]
        public List<string> Adapters;

        [ProtoBuf.ProtoMember(2)]
        public bool ConvertMissingFilesToNoCalls;

        [ProtoBuf.ProtoMember(3)]
        public int FirstCycle;

        [ProtoBuf.ProtoMember(4)]
        public int CycleCount;

        [ProtoBuf.ProtoMember(5)]
        public int LaneNumber;

        [ProtoBuf.ProtoMember(6)]
        public List<int> LimitTileNumbers;

        [ProtoBuf.ProtoMember(7)]
        public int MinimumTrimmedReadLength = 35;

        [ProtoBuf.ProtoMember(8)]
        public RunInfo RTARunInfo;

        [ProtoBuf.ProtoMember(9)]
        public string ReadName;

        [ProtoBuf.ProtoMember(10)]
        public int ReadTrimQualityScoreLevel;

        [ProtoBuf.ProtoMember(11)]
        public bool RemoveFilteredReads;

        [ProtoBuf.ProtoMember(12)]
        public bool ReverseComplement;

        [ProtoBuf.ProtoMember(13)]
        public int RunFolderNumber = 1;

        [ProtoBuf.ProtoMember(14)]
        public string SourceRunFolder;

        [ProtoBuf.ProtoMember(15)]
        public bool TrimAdapter;

        [ProtoBuf.ProtoMember(16)]
        public string WorkingRunFolder;

        [ProtoBuf.ProtoMember(17)]
        public string BaseCallsFolder;

        [ProtoBuf.ProtoMember(18)]
        public FastqConfig Config;

        #endregion

        /// <summary>
        /// Has no ProtoMember tag, so protobuf-net leaves it out, and XmlIgnore keeps it out of
        /// XML; the event stays with the in-process instance that holds it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public ManualResetEvent DoneEvent;

        [ProtoBuf.ProtoMember(19)]
        public int FirstCycle2;

        [ProtoBuf.ProtoMember(20)]
        public int CycleCount2;

        [ProtoBuf.ProtoMember(21)]
        public List<SampleSheet.Sample> Samples;

        public GenerateFastqFilesArguments()
        {  // must have a parameterless constructor if has user-defined constructors with params
        }

        /// <summary>
        /// Sets only the listed members. ConvertMissingFilesToNoCalls, LimitTileNumbers,
        /// RTARunInfo, ReadTrimQualityScoreLevel, BaseCallsFolder, FirstCycle2, CycleCount2 and
        /// Samples keep their defaults, as do MinimumTrimmedReadLength at 35 and RunFolderNumber at
        /// 1.
        /// </summary>
        public GenerateFastqFilesArguments(int laneNumber, string readName, int firstCycle,
            int cycleCount, ManualResetEvent doneEvent, List<string> adapters, bool trimAdapter,
            bool removeFilteredReads, string sourceRunFolder, string workingRunFolder, bool reverseComplement,
            FastqConfig config)
        {
            Adapters = adapters;
            DoneEvent = doneEvent;
            FirstCycle = firstCycle;
            LaneNumber = laneNumber;
            CycleCount = cycleCount;
            ReadName = readName;
            RemoveFilteredReads = removeFilteredReads;
            TrimAdapter = trimAdapter;
            SourceRunFolder = sourceRunFolder;
            WorkingRunFolder = workingRunFolder;
            ReverseComplement = reverseComplement;
            Config = config;
        }
    }

    public class FastqSummary
    {
        public long NumberReadsRaw { get; set; }
        public long NumberReadsPF { get; set; }
    }
    #endregion

    #region FileCopyWorker

    /// <summary>
    /// Copies files named in .trans request files into CopyBasePath, or links them when built with
    /// createSymbolicLinks true. RunInfo must be set before starting, since the methods read its
    /// CopyQueueFolder, RunFolder and AlignmentFolder.
    /// </summary>
    public class FileCopyWorker : Worker
    {
        private readonly bool _createSymbolicLinks;
        private AnalysisJobInfo _runInfo;

        public string CopyBasePath { get; set; }

        public int FileCopyWaitFinishTimeInSeconds = 1800;

        /// <summary>
        /// When a pass finds more pending request files than this, CopyQueuedFile deletes each
        /// request without copying it.
        /// </summary>
        public const int MaximumNumberOfQueuedFiles = 10000000;

        public FileCopyWorker(string copyBasePath, bool createSymbolicLinks)
        {
            CopyBasePath = copyBasePath;
            _createSymbolicLinks = createSymbolicLinks;
        }

        public AnalysisJobInfo RunInfo
        {
            get { return _runInfo; }
            set { _runInfo = value; }
        }

        public bool VerifyFilesAfterNetworkCopy { get; set; }

        public override void InternalStart()
        {
            // delete old copy queue files
            if (Directory.Exists(RunInfo.CopyQueueFolder))
            {
                // Requests left over from an earlier run are removed so they are not copied again;
                // a file that cannot be deleted is logged and left in place.
                foreach (string file in Directory.GetFiles(RunInfo.CopyQueueFolder, "*.trans"))
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        fileInfo.Delete();
                    }
                    catch
                    {
                        OnLog("Warning: Problem deleting old trans file - skipping: " + file);
                    }
                }
            }

            // Creates the queue folder when it is absent, so the copy loop and IsCopyComplete can
            // list it.
            EnsureDirectoryExists(RunInfo.CopyQueueFolder);
        }

        public override void InternalExecute()
        {
            CopyQueuedFiles();
        }

        /// <summary>
        /// Handles one request by mapping its source under baseTarget, removing any existing
        /// target, copying or linking, and optionally verifying. The request file is deleted on
        /// success or when tooManyFiles is set. On failure it stays for the next pass with its
        /// count in errorList raised by one, and after more than 100 failures it is dropped.
        /// </summary>
        protected void CopyQueuedFile(FileInfo item, string baseSource, string baseTarget,
            bool tooManyFiles, Dictionary<string, int> errorList)
        {
            if (string.IsNullOrEmpty(baseTarget))
            {
                item.Delete();  // just discard the queued trans file
                return;
            }

            bool deleteFile = true;
            string sourceFile = "";
            string targetFile = "";
            try
            {
                // The shared FileCopy.SyncAccessQueuedFile lock is held only while the first line
                // is read. An empty request file yields a null path, which throws at the next test
                // and lands in the outer catch as an invalid queue file.
                lock (FileCopy.SyncAccessQueuedFile)
                {
                    using (var sr = new StreamReader(new FileStream(item.FullName, FileMode.Open)))
                    {
                        sourceFile = sr.ReadLine(); // source file
                    }
                }

                // source already lies in the target folder: just delete
                if (sourceFile.Contains(baseTarget))
                {
                    // This test and the two Contains tests below are case-sensitive, while
                    // ReplaceString matches without regard to case.
                    File.Delete(item.FullName);
                    return;
                }
                    // there can be race condition scenario where the file gets deleted after copy.
                else if (!File.Exists(sourceFile))
                {
                    // A request whose source no longer exists is dropped rather than retried.
                    OnError(string.Format("Copy/delete thread: Unable to find {0} as specified in trans file {1} - deleting trans file", sourceFile, item.FullName));
                    File.Delete(item.FullName);
                    return;
                }

                targetFile = "";
                if (sourceFile.Contains(baseSource))
                {
                    // Keeps the path below the run folder; for example, D:\Runs\R1\Data\a.bin with
                    // baseTarget E:\Out becomes E:\Out\Data\a.bin.
                    targetFile = ReplaceString(sourceFile, baseSource, baseTarget, StringComparison.InvariantCultureIgnoreCase);
                }
                else if (sourceFile.Contains(_runInfo.AlignmentFolder))
                {
                    // A source under the alignment folder is mapped the same way, with the
                    // alignment folder as the prefix to replace.
                    targetFile = ReplaceString(sourceFile, _runInfo.AlignmentFolder, baseTarget, StringComparison.InvariantCultureIgnoreCase);
                }
                else
                {
                    // copying to a different alignment folder specified, keep filename so go there directly
                    targetFile = Path.Combine(baseTarget, Path.GetFileName(sourceFile));
                }

                var targetInfo = new FileInfo(targetFile);
                // When requests are being dropped in bulk, no directories are created.
                if (!tooManyFiles)
                    EnsureDirectoryExists(targetInfo.DirectoryName);

                try
                {
                    // An existing target is deleted before copying. Failures here are only logged,
                    // and the copy below is still attempted.
                    if (sourceFile != targetFile && File.Exists(sourceFile))
                    {
                        if (!tooManyFiles)
                        {
                            if (File.Exists(targetFile))
                            {
                                File.Delete(targetFile);
                            }
                        }
                    }
                    else if (sourceFile == targetFile)
                    {
                        // Equal paths are only logged; nothing is copied, and deleteFile stays
                        // true, so the request is removed as done.
                        OnError("Source and target are the same " + sourceFile + " = " + targetFile);
                        OnError("replaced " + _runInfo.RunFolder + " with " + baseTarget);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    OnError("Unable to delete file because of permissions." + ex);
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("being used by another process"))
                    {
                        OnError("Unable to delete file because it is in use. We will retry later " + ex);
                    }
                    else
                    {
                        OnError("Unable to delete existing file: " + ex.Message);
                    }
                }

                // copy the file as fast as possible
                try
                {
                    if (!tooManyFiles)
                    {
                        var startTime = DateTime.Now;

                        // The case-insensitive compare also skips the copy when source and target
                        // differ only by case.
                        if (File.Exists(sourceFile) && string.Compare(sourceFile, targetFile, true) != 0)
                        {
                            if (!_createSymbolicLinks)
                            {
                                // Overwrite is true, so a target that survived the delete step
                                // above is replaced.
                                File.Copy(sourceFile, targetFile, true);
                                OnLog("Copy " + sourceFile + " to " + targetFile, 
                                    (int)(DateTime.Now - startTime).TotalMilliseconds);
                            }
                            else
                            {
                                // The link path comes first, then the file it points to.
                                Utilities.CreateSymbolicLink(targetFile, sourceFile);
                                OnLog("Create symbolic link from " + sourceFile + " to " + targetFile,
                                    (int)(DateTime.Now - startTime).TotalMilliseconds);
                            }

                            // Verification compares lengths, then at most the first 256 bytes. A
                            // mismatch throws into the catch below, so the request is kept and
                            // retried.
                            if( VerifyFilesAfterNetworkCopy )
                                if( !AreTheFilesTheSame(sourceFile, targetFile, 256 ) )
                                {
                                    OnLog("Copy " + sourceFile + " to " + targetFile + " did not verify.");
                                    throw new ApplicationException("The file contents are not the same");
                                }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("being used by another process"))
                    {
                        OnLog("File in use, the file will be copied later " + item.Name);
                    }
                    else
                    {
                        OnError("Unable to copy Queued file (retry later) " + ex.Message);
                    }

                    // Any copy, link or verification failure keeps the request, adds one to the
                    // count for its path and pauses a second before the next request.
                    deleteFile = false;

                    if (errorList.ContainsKey(item.FullName))
                        errorList[item.FullName] = errorList[item.FullName] + 1;
                    else
                        errorList.Add(item.FullName, 1);
                    Thread.Sleep(1000);
                }

            }
            catch (Exception ex)
            {
                // Anything thrown outside the copy step, such as a null or unreadable source path,
                // is counted the same way and the request is kept.
                OnError("Queue file is invalid (retry later): " + sourceFile + " " + ex.Message);

                deleteFile = false;
                if (errorList.ContainsKey(item.FullName))
                    errorList[item.FullName] = errorList[item.FullName] + 1;
                else
                    errorList.Add(item.FullName, 1);
            }

            // With tooManyFiles set, the request is removed whether or not anything was copied.
            if (deleteFile || tooManyFiles)
            {
                item.Delete();
                return;
            }

            // after number of failures then remove trans file
            if (errorList.ContainsKey(item.FullName) && errorList[item.FullName] > 100)
            {
                // Counts live in the dictionary owned by CopyQueuedFiles. It clears that
                // dictionary at the start of a pass once more than five request paths have failed,
                // so a count can only pass 100 while few requests are failing together.
                OnError(string.Format("Unable to copy file {0} for {1} times. Deleting request.", item.FullName, errorList[item.FullName]));
                item.Delete();
                errorList.Remove(item.FullName);
            }
        }

        /// <summary>
        /// Copy thread for dealing with queued files requests. These request files are actually 
        /// plain text files and will contain a source file.
        /// This is a long running thread that executes until Done is set to true.
        /// </summary>
        public void CopyQueuedFiles()
        {
            try
            {
                OnLog("Copy thread starting: maximum requests = " + MaximumNumberOfQueuedFiles);

                var runInfo = new DirectoryInfo(_runInfo.RunFolder);
                string runFolder = runInfo.FullName;

                // handle the case where the customer wants to read and write to the same location
                string baseTarget = "";
                // Full paths are compared upper-cased, so folders that differ only by case or
                // relative form count as the same, and the worker stops.
                if (!String.IsNullOrEmpty(CopyBasePath))
                {
                    if (Path.GetFullPath(CopyBasePath).ToUpper() == Path.GetFullPath(_runInfo.RunFolder).ToUpper())
                    {
                        OnError("Output (or Copy) directory must be different from current run folder: " + CopyBasePath);
                        Stop();
                        return;
                    }

                    // this directory must be different from the source folder
                    var targetInfo = new System.IO.DirectoryInfo(CopyBasePath);
                    // baseTarget is the absolute form of CopyBasePath. CopyQueuedFile replaces the
                    // absolute run folder prefix with it.
                    baseTarget = targetInfo.FullName;

                    // as the output directory doesn't get cloned until after the job completes
                    // then we have to create the directories ourselves
                    if (!Directory.Exists(baseTarget))
                    {
                        EnsureDirectoryExists(baseTarget);
                        // If still don't exist then cannot do anything
                        if (!Directory.Exists(baseTarget))
                        {
                            OnError("Cannot find or create output directory: " + (baseTarget));
                            Stop();
                            return;
                        }
                    }
                }
                else
                {
                    OnError("No destination folder defined for copy");
                    Stop();
                    return;
                }

                // Failure counts keyed by request file path, kept across passes and updated by
                // CopyQueuedFile.
                var errorList = new Dictionary<string, int>();
                while (!Done)
                {
                    // pause longer when copies keep failing
                    if (errorList.Count > 5)  // number of Copy jobs that have been tried and failed
                    {
                        // More than five failed request paths trigger a ten-second back-off and
                        // clear all counts; otherwise the queue is polled every second.
                        Thread.Sleep(10000);
                        errorList.Clear();
                    }
                    else
                    {
                        Thread.Sleep(1000); // lessen number of directory checks for queue requests so other intense threads get time
                    }

                    try
                    {
                        // get a list of the current queued objects, if they
                        // are deleted then skip them
                        var directory = new System.IO.DirectoryInfo(_runInfo.CopyQueueFolder);
                        EnsureDirectoryExists(directory);
                        // The folder is listed fresh on each pass, so requests added during a pass
                        // are picked up by the next one.
                        var queueFiles = directory.GetFiles("*.trans");

                        // if too many files then simply delete them
                        bool tooManyFiles = queueFiles.Length > MaximumNumberOfQueuedFiles;
                        // With more than MaximumNumberOfQueuedFiles requests, every request in
                        // this pass is deleted without copying.
                        if (tooManyFiles)
                        {
                            OnError("The number of queued files has exceeded the upper limit at " + queueFiles.Length);
                        }
                        if (queueFiles.Length > 0)
                        {
                            OnLog("The copy queue has " + queueFiles.Length + " items.");
                        }
                        
                        foreach (var item in queueFiles)
                        {
                            CopyQueuedFile(item, runFolder, baseTarget, tooManyFiles, errorList);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while listing or processing ends only this pass; the loop
                        // tries again after the next sleep.
                        OnError("File copying error: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the setup before the loop, such as an invalid run folder
                // path; the copy thread then ends.
                OnError("Copy Thread has terminated abnormally. " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when all files are completed copying
        /// </summary>
        /// <returns></returns>
        public bool IsCopyComplete()
        {
            // Returns false only while .trans files remain in the queue folder. Done, an unset
            // RunInfo, or an error while checking all count as complete.
            try
            {
                if (Done) return true;
                if (_runInfo == null) return true;

                // get a list of the current queued objects, if they
                // are deleted then skip them
                var directory = new System.IO.DirectoryInfo(_runInfo.CopyQueueFolder);
                EnsureDirectoryExists(directory);

                var queueFiles = directory.GetFiles("*.trans");
                if (queueFiles.Length > 0) return false;
            }
            catch (Exception ex)
            {
                OnError("Unable to check if copy completed. " + ex.Message);
            }

            return true;
        }

        // courtesy of https://stackoverflow.com/questions/6275980/string-replace-ignoring-case
        public static string ReplaceString(string str, string oldValue, string newValue, StringComparison comparison)
        {
            // Replaces every occurrence of oldValue, scanning left to right without overlap and
            // matching by comparison. For example, str C:\RUN\a with oldValue c:\run, newValue
            // E:\Out and a case-ignoring comparison gives E:\Out\a; text outside the matches keeps
            // its case.
            var sb = new StringBuilder();

            int previousIndex = 0;
            int index = str.IndexOf(oldValue, comparison);
            while (index != -1)
            {
                sb.Append(str.Substring(previousIndex, index - previousIndex));
                sb.Append(newValue);
                index += oldValue.Length;

                previousIndex = index;
                index = str.IndexOf(oldValue, index, comparison);
            }
            sb.Append(str.Substring(previousIndex));

            return sb.ToString();
        }

        public bool EnsureDirectoryExists(string pathName)
        {
            return EnsureDirectoryExists(new DirectoryInfo(pathName));
        }

        /// <summary>
        /// Returns true when the directory exists or was created, rechecking through a new
        /// DirectoryInfo because the passed one may hold an outdated Exists value. If that fails,
        /// it recursively ensures the parent and checks again. A path with no separator or no
        /// parent returns true without that step. Errors inside are logged rather than thrown.
        /// </summary>
        public bool EnsureDirectoryExists(DirectoryInfo di)
        {
            try
            {
                if (di.Exists) return true;

                // create the directory and hopefully it works
                di.Create();

                // refresh and check
                di = new DirectoryInfo(di.FullName);
                if (di.Exists) return true;
            }
            catch (Exception ex)
            {
                OnError("Unable to create directory " + ex);
            }

            // if fail then recurse up a level and try to create a parent
            try
            {
                // check if valid directory with parent (e.g. does contain "slashes")
                if (di.FullName.IndexOf(Path.DirectorySeparatorChar) < 0
                    || null == di.Parent) return true;    // d'oh, it's not a directory, so don't

                // create using recursive call, copy to target
                EnsureDirectoryExists(di.Parent.FullName);

                // check if it is now created
                if (di.Exists)
                    return true;
            }
            catch (Exception ex)
            {
                OnError("Unable to create parent directory " + ex);
            }

            // Reached when neither the direct create nor the parent pass made the directory
            // appear.
            return false; // couldnt make it
        }

        /// <summary>
        /// Reports the files as different only on a proven length or byte difference within the
        /// first maxLength bytes. End of stream and the in-use error return true; other errors are
        /// logged and also return true. With maxLength 256, two equal-length files that differ only
        /// after byte 256 count as the same.
        /// </summary>
        private bool AreTheFilesTheSame(string sourcePath, string targetPath, int maxLength)
        {
            try
            {
                using (var stream1 = new BinaryReader(new FileStream(sourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
                {
                    using (var stream2 = new BinaryReader(new FileStream(targetPath, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
                    {
                        if (stream1.BaseStream.Length != stream2.BaseStream.Length)
                        {
                            return false;
                        }

                        // Stops at the end of the source or after maxLength bytes; equal lengths
                        // were already checked, so the target cannot run out first.
                        while (stream1.BaseStream.Length > stream1.BaseStream.Position && stream1.BaseStream.Position < maxLength)
                        {
                            byte b1 = stream1.ReadByte();
                            byte b2 = stream2.ReadByte();
                            
                            if( b1 != b2 )
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // endof stream is ok
                return true;
            }
            catch (IOException ex)
            {
                if (ex.Message.Contains( "being used by another process" ))
                {
                    return true;
                }

                OnError("Unexpected error when comparing files, ignoring file comparison. " + ex.Message);
            }
            catch (Exception ex)
            {
                OnError("Unknown error when comparing files, ignoring file comparison. " + ex.Message);
            }

            return true;
        }
    }

    #endregion
}
