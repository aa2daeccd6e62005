using System;
using CommandLine;
using Shared.Debug;
using Shared.Utility.Version;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Utility;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var exitCode = -1;

#if PROXY_CLIENT
            // Both name the verb `client`: the proxy build runs the proxy client
            var clientOptionsType = typeof(ProxyOptions);
#else
            var clientOptionsType = typeof(ClientOptions);
#endif
            WindowsCommandLineParser.Parse(args, Console.Out, typeof(HeadlessOptions), typeof(PlapOptions),
                    typeof(PlapBackwardCompatibilityOptions), typeof(UtilityOptions), clientOptionsType)
                .WithParsed<HeadlessOptions>(options => exitCode = Run(new HeadlessApplication(), options))
                .WithParsed<PlapOptions>(options => exitCode = Run(new PlapApplication(), options))
                .WithParsed<UtilityOptions>(options => exitCode = UtilityCommands.Run(options))
                .WithParsed<ClientOptions>(options => exitCode = Run(new ClientApplication(options), options))
                .WithParsed<ProxyOptions>(options => exitCode = Run(new ClientApplication(options), options));

            return exitCode;
        }

        private static int Run(IWindowsApplication application, WindowsOptions options)
        {
            try
            {
                application.SetupLog(options.GetParsedLogLevel());
                Log.Info($"Application Version: {ApplicationVersion.Current().Version}");

                var upgradeRequired = application.UpgradeRequired();
                if (upgradeRequired)
                {
                    application.PreMigration();
                }

                var configuration = application.CreateConfiguration();
                if (upgradeRequired)
                {
                    application.PostMigration();
                }

                if (application.CheckUpdateAvailable(configuration.LogicFactory.VersionUpdateLogic))
                {
                    Log.Info("Installing the pending update instead of starting.");
                    return 0;
                }

                application.Start(configuration);
                return 0;
            }
            catch (Exception e)
            {
                Log.Fatal($"Could not start: '{e}'");
                return -1;
            }
        }
    }
}
