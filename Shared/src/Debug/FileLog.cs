using System;
using System.IO;
using System.Threading;
using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    /// <summary>
    /// Appends timestamped lines to the file &lt;path&gt;/&lt;name&gt;.log.
    /// </summary>
    public class FileLog : ILogger
    {
        private readonly object _lock = new object();
        private readonly string _filePath;

        public FileLog(string path, string name)
        {
            Directory.CreateDirectory(path);
            _filePath = Path.Combine(path, name + ".log");
        }

        public void Write(LogLevel level, string message)
        {
            var line = Line(level, message) + Environment.NewLine;
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(_filePath, line);
                }
                catch (IOException)
                {
                    // A log line must never break the caller.
                }
            }
        }

        internal static string Line(LogLevel level, string message)
        {
            return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] [{Thread.CurrentThread.ManagedThreadId}] {message}";
        }
    }
}
