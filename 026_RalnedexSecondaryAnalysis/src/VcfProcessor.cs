using System;
using System.IO;
using SequencingFiles;
namespace Ralnedex.SecondaryAnalysis
{
    public class VcfProcessor : IDisposable
    {
        protected ErrorHandler Error;
        protected bool IsDisposed;
        protected bool IsOpen;
        protected ErrorHandler Log;
        protected StreamWriter OutputWriter;
        protected VcfReader Reader;

        public virtual void Dispose()
        {
            lock (this)
            {
                // The flag is set under the lock, so Close runs at most once, even with concurrent
                // Dispose calls.
                if (IsDisposed) return;
                IsDisposed = true;
                Close();
            }
        }

        protected void OnError(string message)
        {
            if (Error != null) Error(message);
        }

        protected void OnLog(string message)
        {
            if (Log != null) Log(message);
        }

        /// <summary>
        /// Failures while disposing the reader are ignored, so a failing reader does not stop the writer
        /// being disposed. A failure while flushing the writer is passed on to the caller.
        /// </summary>
        protected void Close()
        {
            IsOpen = false;
            if (Reader != null)
            {
                try { Reader.Dispose(); }
                catch { }
                Reader = null;
            }
            if (OutputWriter != null)
            {
                try { OutputWriter.Dispose(); }
                finally { OutputWriter = null; }
            }
        }

        protected string GetFilterName(string filterLine)
        {
            // If "ID=" is missing, IndexOf returns -1, so this becomes 2. Substring throws when no
            // comma follows. For "##FILTER=<ID=q10,Description=...>" it returns "q10".
            int ID = filterLine.IndexOf("ID=") + 3;
            int comma = filterLine.IndexOf(",", ID);
            return filterLine.Substring(ID, comma - ID);
        }
    }
}
