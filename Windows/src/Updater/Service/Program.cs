/*
 * Entry point that parses the command line into one of three verbs, sets the log level and
 * dispatches to service mode or self-update mode, each with its own log file name.
 */
using System;
using CommandLine;
using Shared.Debug;
using Windows.Shared.Logs;
using Windows.Shared.Resources;
using Windows.Shared.Service;
using WindowsShared.CommandLine;

namespace Windows.Updater.Service
{
    internal static class Program
    {
        private const int ExitCodeSuccess = 0;
        private const int ExitCodeFailure = -1;


        [STAThread]
        private static void Main(string[] args)
        {
            // Preset to failure, so the process reports -1 if anything below throws before the
            // final assignment.
            Environment.ExitCode = ExitCodeFailure;

            var parseResult = WindowsCommandLineParser.Parse<ServiceOptions, SelfUpdateOptions, SelfUpdateBackwardOptions>(args, Console.Out);

            var versionString = $"ApplicationVersion: {(global::Shared.Utility.Version.ApplicationVersion.Current().Version)}";

            parseResult.InnerParsed
                .WithParsed<WindowsOptions>(options =>
                {
                    // The level from the options is applied first, and a level stored in the
                    // registry overrides it when one is present.
                    Log.Level = options.GetParsedLogLevel();

                    if (LogUtil.ReadLogLevelRegistry(
                        out var customLogLevel))
                    {
                        Log.Level = customLogLevel;
                    }
                })
                .WithNotParsed(errors => { Log.Level = LogLevel.Warn; });

            // The "self" and hidden "--s" verbs run the same self-update, and any parse error maps
            // to the failure code.
            var exitCode = parseResult.MapResult(
                (ServiceOptions opts) => RunServiceOptions(versionString),
                (SelfUpdateOptions opts) => RunSelfUpdateOptions(versionString),
                (SelfUpdateBackwardOptions opts) => RunSelfUpdateOptions(versionString),
                errs => ExitCodeFailure);

            Environment.ExitCode = exitCode;

            Log.Info("Exiting");
        }

        private static int RunServiceOptions(string versionString)
        {
            // Service mode logs to "updater" under the program data path.
            Log.Logger = new FileLog(ProgramPaths.GetProgramDataPath(ApplicationConstants.Id), "updater");

            Log.Info(versionString);
            Log.Info("Starting in update service mode");

            WindowsService.Start(new UpdateService());

            return ExitCodeSuccess;
        }

        private static int RunSelfUpdateOptions(string versionString)
        {
            // Logs to a separate "updater_bootloader" file, so self-update runs are kept apart
            // from the service log.
            Log.Logger = new FileLog(ProgramPaths.GetProgramDataPath(ApplicationConstants.Id), "updater_bootloader");

            Log.Info(versionString);
            Log.Info("Starting in self update mode");

            SelfUpdate.Update();

            return ExitCodeSuccess;
        }
    }
}
