using System;
using System.IO;

namespace LogFile
{
    /// <summary>
    /// A text log: each message is appended to the file as one time-stamped line. A log made
    /// without a file writes nowhere.
    /// </summary>
    public class Log
    {
        private readonly string _logFileSpec;
        private readonly object _lock = new object();

        public Log()
        {
        }

        public Log(string logFileSpec)
        {
            _logFileSpec = logFileSpec;
            Directory.CreateDirectory(Path.GetDirectoryName(logFileSpec));
        }

        /// <summary>Append a line; the text is formatted only when arguments are given.</summary>
        public void Message(string format, params object[] args)
        {
            if (_logFileSpec == null) return;
            var text = (args == null || args.Length == 0) ? format : String.Format(format, args);
            lock (_lock) File.AppendAllText(_logFileSpec, String.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, text, Environment.NewLine));
        }

        /// <summary>Empty the log file.</summary>
        public void Reset()
        {
            if (_logFileSpec == null) return;
            lock (_lock) File.WriteAllText(_logFileSpec, String.Empty);
        }
    }
}
