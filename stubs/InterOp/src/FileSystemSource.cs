// Stand-in for the InterOp metric-files library, written from its callers in 024 and 026.
using System.IO;

namespace InterOp.IO.Read.Source
{
    /// <summary>
    /// A run folder on disk: its RunInfo.xml and the binary metric files under InterOp/.
    /// </summary>
    public class FileSystemSource
    {
        private readonly bool _allowSharedAccess;

        /// <param name="runFolder">The run folder (the one holding RunInfo.xml and InterOp/).</param>
        /// <param name="allowSharedAccess">Open the files so that a writer may still hold them open.</param>
        public FileSystemSource(string runFolder, bool allowSharedAccess = false)
        {
            RunFolder = runFolder;
            _allowSharedAccess = allowSharedAccess;
        }

        internal string RunFolder { get; private set; }

        internal string InterOpFolder
        {
            get { return Path.Combine(RunFolder, "InterOp"); }
        }

        internal string RunInfoPath
        {
            get { return Path.Combine(RunFolder, "RunInfo.xml"); }
        }

        /// <summary>
        /// The whole of InterOp/name, or null when it does not exist.
        /// </summary>
        internal byte[] ReadMetricFile(string name)
        {
            string path = Path.Combine(InterOpFolder, name);
            if (!File.Exists(path))
            {
                return null;
            }
            FileShare share = _allowSharedAccess ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, share))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
