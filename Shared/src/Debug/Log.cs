using Shared.Debug.Interfaces;

namespace Shared.Debug
{
    public static class Log
    {
        /// <summary>
        /// Receives the messages; without a logger nothing is logged.
        /// </summary>
        public static ILogger Logger { get; set; }

        public static LogLevel Level { get; set; } = LogLevel.Info;

        public static bool IsDebugEnabled => IsEnabled(LogLevel.Debug);

        public static bool IsDumpEnabled => IsEnabled(LogLevel.Dump);

        public static void Fatal(string message) => Write(LogLevel.Fatal, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Trace(string message) => Write(LogLevel.Trace, message);

        public static void Dump(string message) => Write(LogLevel.Dump, message);

        private static bool IsEnabled(LogLevel level) => Logger != null && level <= Level;

        private static void Write(LogLevel level, string message)
        {
            if (IsEnabled(level))
            {
                Logger.Write(level, message);
            }
        }
    }
}
