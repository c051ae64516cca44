/*
 * Appends timestamped, name-tagged lines to a file inside the given folder. The stream opens in
 * append mode at construction and stays open until Dispose flushes and closes it, so written
 * entries may sit in the writer's buffer until then.
 */
using System;
using System.IO;

namespace ModuleCommon
{
    public class FileLogger : IDisposable
    {
        private string _analysisFolder;
        private string _loggerFilePath;
        private string _name;
        private StreamWriter _fileLoggerStream;
        public FileLogger(string analysisFolder, string loggerFilePath, string name)
        {
            _analysisFolder = analysisFolder;
            _loggerFilePath = loggerFilePath;
            _name = name;
            _fileLoggerStream = new StreamWriter(new FileStream(Path.Combine(_analysisFolder, _loggerFilePath), FileMode.Append));
        }

        public void LogMessage(string message)
        {
            _fileLoggerStream.Write(FormatMessage(message));
        }

        public string FormatMessage(string message, Exception ex = null)
        {
            // Each entry is month/day/year, a comma, 24-hour time with milliseconds, a comma, the
            // logger name, a colon and the message; an exception's full text follows on its own
            // line.
            var result = string.Format("{0},{1}:{2}", DateTime.Now.ToString("MM/dd/yyyy,HH:mm:ss.fff"), _name, message);
            if (ex != null)
            {
                result = result + "\n" + ex.ToString();
            }
            return result + "\n";
        }

        public void LogError(string message, Exception ex)
        {
            _fileLoggerStream.Write(FormatMessage(message, ex));
        }

        public void Dispose()
        {
            if (_fileLoggerStream != null)
            {
                _fileLoggerStream.Flush();
                _fileLoggerStream.Close();
            }
        }
    }
}
