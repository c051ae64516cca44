// Part of the copy service stand-in (see Program.cs): one run made from an UploadContract. Once all
// of its RunCompletionSignals have arrived (through the API, or for a file signal when its file
// exists), each copy pass copies the files its FolderContracts select, keeping their path below the
// run folder, into each output channel's RootFolder\RelativeRunFolder. Only folder channels
// (FileCopy, LocalLan) are served. A channel that fails keeps its error in ExceptionInfo and is
// tried again on the next pass; when every channel is done the source files marked
// DeleteAfterSuccessfulUpload are deleted, the UploadCompletionSignalFiles are written and the run
// is Completed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalnero.Instr.UniversalCopyService.Contracts.Types;

namespace UniversalCopyService
{
    internal class CopyRun
    {
        private readonly object gate = new object();
        private readonly UploadContract contract;
        private readonly HashSet<string> signalled = new HashSet<string>();
        private readonly HashSet<string> doneChannels = new HashSet<string>();
        private readonly HashSet<string> toDelete = new HashSet<string>();
        private readonly Dictionary<string, OutputChannelStats> channelStats;
        private readonly DateTime created = DateTime.UtcNow;
        private RunState state = RunState.Active;

        public CopyRun(string id, UploadContract contract)
        {
            Id = id;
            this.contract = contract;
            channelStats = contract.OutputChannelContracts.ToDictionary(
                c => c.Name, c => new OutputChannelStats { Name = c.Name, State = OutputChannelState.Online });
        }

        public string Id { get; private set; }

        public void Signal(string name)
        {
            if (contract.Signals.All(s => s.Name != name))
                throw new KeyNotFoundException(string.Format("Run {0} has no signal named {1}", Id, name));
            lock (gate) signalled.Add(name);
        }

        /// <summary>
        /// Folder of the channel's copies, after checking that its root folder is there and
        /// writable.
        /// </summary>
        public static string ChannelFolder(OutputChannelContract channel)
        {
            if (channel.Type != OutputChannelType.FileCopy && channel.Type != OutputChannelType.LocalLan)
                throw new NotSupportedException("The copy service stand-in copies to folders only, not to " + channel.Type);
            if (string.IsNullOrWhiteSpace(channel.RootFolder) || !Directory.Exists(channel.RootFolder))
                throw new DirectoryNotFoundException("Output folder '" + channel.RootFolder + "' cannot be reached.");
            var probe = Path.Combine(channel.RootFolder, ".ucs-probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return Path.Combine(channel.RootFolder, channel.RelativeRunFolder ?? "");
        }

        public static CheckOutputChannelStatus CheckChannel(OutputChannelContract channel)
        {
            try
            {
                ChannelFolder(channel);
                return new CheckOutputChannelStatus { ChannelName = channel.Name, Online = true };
            }
            catch (Exception e)
            {
                return new CheckOutputChannelStatus
                {
                    ChannelName = channel.Name, Online = false, ExceptionType = e.GetType().Name, ExceptionMessage = e.Message
                };
            }
        }

        public void Step()
        {
            lock (gate)
            {
                if (state == RunState.Completed || !(contract.RunCompletionSignals ?? new string[0]).All(IsSignalled))
                    return;
            }

            foreach (var channel in contract.OutputChannelContracts.Where(c => !doneChannels.Contains(c.Name)))
            {
                var stats = channelStats[channel.Name];
                try
                {
                    var folder = ChannelFolder(channel);
                    foreach (var copy in FilesFor(channel.Name))
                    {
                        var target = Path.Combine(folder, copy.Item2);
                        if (!(copy.Item3.CopyPolicy == CopyPolicy.CopyIfNewer && File.Exists(target)
                              && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(copy.Item1)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            File.Copy(copy.Item1, target, true);
                            lock (gate)
                            {
                                stats.NumFilesUploaded++;
                                stats.NumBytesUploaded += new FileInfo(target).Length;
                            }
                        }
                        if (copy.Item3.DeleteAfterSuccessfulUpload) toDelete.Add(copy.Item1);
                    }
                    lock (gate)
                    {
                        stats.State = OutputChannelState.Online;
                        stats.ExceptionInfo = null;
                        doneChannels.Add(channel.Name);
                    }
                }
                catch (Exception e)
                {
                    lock (gate)
                    {
                        stats.State = OutputChannelState.Offline;
                        stats.ExceptionInfo = new ExceptionInfo(e);
                    }
                }
            }
            if (doneChannels.Count < channelStats.Count) return;

            foreach (var source in toDelete) File.Delete(source);
            foreach (var file in (contract.UploadCompletionSignalFiles ?? new string[0]).Where(f => !string.IsNullOrWhiteSpace(f)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "");
            }
            lock (gate) state = RunState.Completed;
            Console.WriteLine("Run {0} ({1}) completed", Id, contract.RunName);
        }

        /// <summary>
        /// Source file, its path below the run folder and its file contract, for every file that
        /// goes to the named channel.
        /// </summary>
        private IEnumerable<Tuple<string, string, FileContract>> FilesFor(string channelName)
        {
            foreach (var folder in contract.FolderContracts)
            {
                var runFolder = Path.Combine(folder.RootFolder, folder.RelativeRunFolder);
                var dataFolder = folder.FullPathToDataFolder;
                if (!Directory.Exists(dataFolder)) continue;
                foreach (var fileContract in folder.FileContracts)
                {
                    if (!fileContract.DestinationOutputChannelNames.Contains(channelName)) continue;
                    if (fileContract.CopyPolicy == CopyPolicy.Signalled)
                    {
                        bool triggered;
                        lock (gate) triggered = fileContract.SignalsThatTriggerUpload.All(IsSignalled);
                        if (!triggered) continue;
                    }
                    var option = folder.SearchRecursively ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                    foreach (var file in Directory.GetFiles(dataFolder, fileContract.FilenameSearchPattern, option))
                        yield return Tuple.Create(file, file.Substring(runFolder.Length).TrimStart(Path.DirectorySeparatorChar), fileContract);
                }
            }
        }

        private bool IsSignalled(string name)
        {
            return signalled.Contains(name) || contract.Signals.Any(
                s => s.Name == name && s.SignalType == SignalType.FileExistence && File.Exists(s.FilePath));
        }

        public Run Snapshot()
        {
            lock (gate)
            {
                var channels = channelStats.Values.Select(c => new OutputChannelStats
                {
                    Name = c.Name, State = c.State, ExceptionInfo = c.ExceptionInfo,
                    NumFilesUploaded = c.NumFilesUploaded, NumBytesUploaded = c.NumBytesUploaded
                }).ToArray();
                return new Run
                {
                    Name = contract.RunName,
                    UcsRunId = Id,
                    UploadContract = contract,
                    RunStats = new RunStats
                    {
                        Name = contract.RunName,
                        UcsRunId = Id,
                        State = state,
                        NumFilesUploaded = channels.Sum(c => c.NumFilesUploaded),
                        NumBytesUploaded = channels.Sum(c => c.NumBytesUploaded),
                        RunTimeHours = (DateTime.UtcNow - created).TotalHours,
                        OutputChannelStats = channels,
                        SignalStates = contract.Signals.Select(s => new SignalState { SignalName = s.Name, Signalled = IsSignalled(s.Name) }).ToArray(),
                        MostRecentPollDurationsSec = new double[0]
                    }
                };
            }
        }
    }
}
