using System.Collections.Generic;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using Shared.Debug;

namespace WindowsShared.CommandLine
{
    public class WindowsOptions
    {
        [Option('l', "loglevel", Required = false, Default = LogLevel.Info, HelpText = "Set the log level (e.g. 'debug'); the registry value LogLevel overrides it.")]
        public LogLevel LogLevel { get; set; }

        protected static IEnumerable<Example> SharedExamples => WindowsExamples<WindowsOptions>();

        public LogLevel GetParsedLogLevel()
        {
            return LogLevel;
        }

        public static IEnumerable<Example> CreateExamples<T>() where T : WindowsOptions, new()
        {
            return WindowsExamples<T>();
        }

        public static IEnumerable<Example> CreateExamples<T>(List<Example> examples) where T : WindowsOptions, new()
        {
            return examples.Concat(WindowsExamples<T>());
        }

        public static IEnumerable<Example> WindowsExamples<T>() where T : WindowsOptions, new()
        {
            yield return new Example("Log with debug level", new T { LogLevel = LogLevel.Debug });
        }
    }
}
