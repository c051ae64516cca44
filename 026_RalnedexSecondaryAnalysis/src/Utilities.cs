using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Ralnedex.Common;
using SequencingFiles;

namespace Ralnedex.SecondaryAnalysis
{
    public static class Utilities
    {
        private const string NumProcessorsMacro = "[NUM_PROCESSORS]";

        public static string GetReverseComplement(string bases)
        {
            return SequenceUtilities.GetReverseComplement(bases);
        }

        public static bool ArrayContains<T>(T[] array, T value)
        {
            return Array.IndexOf(array, value) >= 0;
        }

        public static bool IsThisMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }

        /// <summary>
        /// The mono program running this process, which starts the helper .exe files under Mono.
        /// </summary>
        public static string GetMonoPath()
        {
            return IsThisMono() ? Process.GetCurrentProcess().MainModule.FileName : "mono";
        }

        /// <summary>
        /// java of JAVA_HOME when that is set, else java from the PATH.
        /// </summary>
        public static string GetJavaExecutable()
        {
            var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (string.IsNullOrEmpty(javaHome)) return "java";
            return Path.Combine(javaHome, "bin", IsThisMono() ? "java" : "java.exe");
        }

        public static string GetAssemblyFolder(Type type)
        {
            return Path.GetDirectoryName(type.Assembly.Location);
        }

        /// <summary>
        /// Where a tool is: the sample sheet's CustomExecutablePath setting for it (keyed by the
        /// lower-case name), else the file of that name beside this assembly, else the one on the
        /// PATH; where none is found, the path beside this assembly.
        /// </summary>
        public static string GetExecutablePath(string name, Dictionary<string, string> customPaths = null)
        {
            string customPath;
            if (customPaths != null && customPaths.TryGetValue(name.ToLowerInvariant(), out customPath))
                return customPath;
            var besideAssembly = Path.Combine(GetAssemblyFolder(typeof(Utilities)), name);
            if (File.Exists(besideAssembly)) return besideAssembly;
            foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (folder.Length > 0 && File.Exists(Path.Combine(folder, name))) return Path.Combine(folder, name);
            }
            return besideAssembly;
        }

        /// <summary>
        /// Runs the jobs on up to maxThreads threads (all cores when 0), each as a process on
        /// this machine. Every job runs; with throwOnError, a failed job then stops the caller
        /// with a JobFailedException.
        /// </summary>
        public static void DoWorkParallelThreads(IsisConfiguration config, ErrorHandler log, ErrorHandler error,
            List<UnitOfWork> jobs, int maxThreads = 0, bool logCommandLine = true, bool logCompletion = true, bool throwOnError = true)
        {
            if (maxThreads <= 0) maxThreads = TaskResourceRequirements.NumCores > 0 ? TaskResourceRequirements.NumCores : Environment.ProcessorCount;
            var failures = new List<string>();
            Parallel.ForEach(jobs, new ParallelOptions { MaxDegreeOfParallelism = maxThreads }, job =>
            {
                try
                {
                    new JobManager(config.MaximumGigabytesPerProcess, 0, log, error).ProcessJob(job, logCommandLine, logCompletion, throwOnError);
                }
                catch (JobFailedException e)
                {
                    lock (failures) failures.Add(e.Message);
                }
            });
            if (failures.Count > 0) throw new JobFailedException(string.Join(Environment.NewLine, failures));
        }

        public static void DoWorkSingleThread(IsisConfiguration config, ErrorHandler log, ErrorHandler error, UnitOfWork job)
        {
            DoWorkParallelThreads(config, log, error, new List<UnitOfWork> { job }, 1);
        }

        /// <summary>
        /// Runs tasks of the given needs side by side as far as this machine's cores and memory
        /// allow; [NUM_PROCESSORS] in a command line becomes the cores each task gets. A failed
        /// task is run again up to maxAttempts times in all.
        /// </summary>
        public static void DoWorkParallel(IsisConfiguration config, ErrorHandler log, ErrorHandler error,
            List<UnitOfWork> tasks, TaskResourceRequirements requirements, int maxAttempts = 1)
        {
            var cores = requirements.GetNumberCoresPerTask(tasks.Count).ToString();
            foreach (var task in tasks)
                task.CommandLine = (task.CommandLine ?? "").Replace(NumProcessorsMacro, cores);
            var remaining = tasks;
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    DoWorkParallelThreads(config, log, error, remaining, requirements.GetMaximumParallelTasks(remaining.Count));
                    return;
                }
                catch (JobFailedException)
                {
                    remaining = remaining.Where(t => t.ExitCode != 0).ToList();
                    if (attempt >= maxAttempts) throw;
                    log(string.Format("Running {0} failed task(s) again", remaining.Count));
                }
            }
        }

        /// <summary>
        /// Runs a program and waits for it; its output goes to this console.
        /// </summary>
        public static int ExecuteCommand(string executable, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs a shell command line (pipes, redirections): through bash under Mono, cmd elsewhere.
        /// </summary>
        public static int ExecuteShellCommand(string command)
        {
            if (IsThisMono())
                return ExecuteCommand("bash", string.Format("-o pipefail -c \"{0}\"", command.Replace("\\", "\\\\").Replace("\"", "\\\"")));
            return ExecuteCommand("cmd", string.Format("/C \"{0}\"", command));
        }

        /// <summary>
        /// Adds the extra options to a command line. Each extra option (a token starting with '-'
        /// and the tokens after it up to the next option) takes the place of the same option in
        /// the command line when replaceExisting is set; otherwise, or where the command line has
        /// no such option, it is appended.
        /// </summary>
        public static string MergeCommandLineOptions(string commandLine, string additionalOptions, bool replaceExisting = true)
        {
            if (string.IsNullOrWhiteSpace(additionalOptions)) return commandLine;
            var tokens = SplitCommandLine(commandLine);
            var extra = SplitCommandLine(additionalOptions);
            for (var i = 0; i < extra.Count; )
            {
                var end = i + 1;
                while (end < extra.Count && !IsOption(extra[end])) end++;
                var option = extra.GetRange(i, end - i);
                var at = replaceExisting && IsOption(option[0]) ? tokens.IndexOf(option[0]) : -1;
                if (at < 0)
                {
                    tokens.AddRange(option);
                }
                else
                {
                    var valueEnd = at + 1;
                    while (valueEnd < tokens.Count && !IsOption(tokens[valueEnd]) && valueEnd - at < option.Count) valueEnd++;
                    tokens.RemoveRange(at, valueEnd - at);
                    tokens.InsertRange(at, option);
                }
                i = end;
            }
            return string.Join(" ", tokens);
        }

        private static bool IsOption(string token)
        {
            return token.Length > 1 && token[0] == '-' && !char.IsDigit(token[1]);
        }

        /// <summary>
        /// Splits at spaces outside double quotes; the quotes stay in the tokens.
        /// </summary>
        private static List<string> SplitCommandLine(string commandLine)
        {
            var tokens = new List<string>();
            var token = new StringBuilder();
            var quoted = false;
            foreach (var c in commandLine ?? "")
            {
                if (c == '"') quoted = !quoted;
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (token.Length > 0) tokens.Add(token.ToString());
                    token.Clear();
                }
                else token.Append(c);
            }
            if (token.Length > 0) tokens.Add(token.ToString());
            return tokens;
        }

        /// <summary>
        /// Doubles the backslashes that end a path, so that a quoted Windows path does not escape
        /// its closing quote.
        /// </summary>
        public static string EscapeTrailingBackslashes(string path)
        {
            var trimmed = path.TrimEnd('\\');
            return trimmed + new string('\\', 2 * (path.Length - trimmed.Length));
        }

        public static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        public static void SafeDelete(IEnumerable<string> paths)
        {
            foreach (var path in paths) SafeDelete(path);
        }

        public static void SafeDeleteFolder(string path)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch (Exception)
            {
            }
        }

        public static void XMLSerialize(object item, string path)
        {
            using (var writer = new StreamWriter(path))
            {
                new XmlSerializer(item.GetType()).Serialize(writer, item);
            }
        }

        /// <summary>
        /// Waits up to a minute until the file can be opened for writing alone, e.g. when a
        /// finished process has not let go of it yet.
        /// </summary>
        public static void WaitForFileUnlock(string path, ErrorHandler error)
        {
            for (var attempt = 0; attempt < 120; attempt++)
            {
                try
                {
                    using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        return;
                }
                catch (FileNotFoundException)
                {
                    return;
                }
                catch (IOException)
                {
                    Thread.Sleep(500);
                }
            }
            error(string.Format("File {0} is still locked", path));
        }

        [DllImport("libc", EntryPoint = "symlink", SetLastError = true)]
        private static extern int SymLink(string target, string linkPath);

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        private static extern int NativeReadLink(string path, byte[] buffer, int size);

        [DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WindowsSymLink(string linkPath, string target, int flags);

        /// <summary>
        /// Makes linkPath a symbolic link to the existing file targetPath.
        /// </summary>
        public static void CreateSymbolicLink(string linkPath, string targetPath)
        {
            var made = IsThisMono() ? SymLink(targetPath, linkPath) == 0 : WindowsSymLink(linkPath, targetPath, 0);
            if (!made)
                throw new IOException(string.Format("Unable to link {0} to {1} (error {2})", linkPath, targetPath, Marshal.GetLastWin32Error()));
        }

        /// <summary>
        /// The file a symbolic link points to (relative targets resolved from the link's folder);
        /// any other path as it is.
        /// </summary>
        public static string ReadLink(string path)
        {
            if (!IsThisMono()) return path;
            var buffer = new byte[4096];
            var length = NativeReadLink(path, buffer, buffer.Length);
            if (length <= 0) return path;
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Encoding.UTF8.GetString(buffer, 0, length));
        }

        /// <summary>
        /// The bases of the first sequence of a FASTA file.
        /// </summary>
        public static string LoadFASTA(string path)
        {
            var bases = new StringBuilder();
            foreach (var line in File.ReadLines(path).SkipWhile(l => l.StartsWith(">")).TakeWhile(l => !l.StartsWith(">")))
                bases.Append(line.Trim());
            return bases.ToString();
        }

        /// <summary>
        /// Reads a tile's _pos.txt: one cluster a line, its X and Y separated by white space.
        /// </summary>
        public static FloatPoint[] LoadPosFile(string path)
        {
            return File.ReadLines(path)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length >= 2)
                .Select(fields => new FloatPoint { X = float.Parse(fields[0], System.Globalization.CultureInfo.InvariantCulture), Y = float.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture) })
                .ToArray();
        }
    }
}
