using System;
using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    /// <summary>
    /// Writes the log lines of <see cref="FileLog"/> to standard output.
    /// </summary>
    public class ConsoleLog : ILogger
    {
        public void Write(LogLevel level, string message)
        {
            Console.WriteLine(FileLog.Line(level, message));
        }
    }
}
