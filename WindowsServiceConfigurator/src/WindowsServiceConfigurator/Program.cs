/*
 * Command-line configurator for the background service. It parses one of the get, set or reset
 * verbs and sets up file logging. It then sends the matching request over a named pipe and prints
 * the reply as text sections or JSON. Exit codes are 0 on success and 78 when the printed output
 * holds an error section. Parse errors, empty set requests, missing flags and any exception give
 * -1.
 */
using System;
using CommandLine;
using Newtonsoft.Json;
using Shared.Communication;
using Shared.Debug;
using Shared.Debug.Interfaces;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;
using Shared.Utility;
using Shared.Utility.Version;
using Windows.Shared.Logs;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using WindowsServiceConfigurator.Options;
using WindowsServiceConfigurator.Print;
using WindowsShared.CommandLine;

// ReSharper disable once CheckNamespace
namespace WindowsServiceConfigurator
{
    internal static class Program
    {
        /// <summary>
        /// One context serves the whole run, so the pipe name is chosen once during type
        /// initialization rather than per command.
        /// </summary>
        private static readonly ServiceContext ServiceContext = CreateServiceContext();

        private static ServiceContext CreateServiceContext()
        {
            // A registry value of exactly 1 selects the PLAP pipe; any other value selects the
            // headless one.
            var isSso = RegistryManager.ReadRegValueInt(RegistryQueries.RegistryIsPlap) == 1;

            Log.Info("Configurator is connecting to " + (isSso ? "SSO" : "Headless"));

            return new ServiceContext(new PipeClientFactory(isSso ? ServiceConstants.PlapPipeServiceName : ServiceConstants.PipeServiceName, 5));
        }

        private static void ParseLogs(SharedOptions options)
        {
            Log.Logger = new FileLog(ProgramPaths.GetLogsPath(ApplicationConstants.Id), "configurator");
            Log.Level = options.GetParsedLogLevel();

            // A level read from the registry overrides the command-line level set just above.
            if (LogUtil.ReadLogLevelRegistry(out var level))
                Log.Level = level;

            Log.Info($"Application Version: {ApplicationVersion.Current().Version}");
        }

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                var parsed = WindowsCommandLineParser.Parse<GetOptions, SetOptions, ResetOptions>(args, Console.Out);

                // Every verb type derives from SharedOptions, so logging is set up for any
                // successful parse, and before MapResult runs the command.
                parsed.InnerParsed.WithParsed<SharedOptions>(ParseLogs);

                // A parse failure falls to the last lambda and returns -1.
                return parsed.MapResult(
                    (GetOptions opts) => RunGetOptions(opts),
                    (SetOptions opts) => RunSetOptions(opts),
                    (ResetOptions opts) => RunResetOptions(opts),
                    _ => -1);
            }
            catch (UnauthorizedAccessException ex)
            {
                // C# requires this more specific catch to come before the general one.
                // ServiceContext unwraps AggregateException, so such an exception raised during
                // the request reaches this handler.
                Log.Error($"Could not complete request: '{ex.Message}'");
                
                Console.Error.WriteLine("Access Denied: The requested action requires elevated privileges.");
                return -1;
            }
            catch (Exception ex)
            {
                Log.Error($"Could not complete request: '{ex.Message}'");

                Console.Error.WriteLine("Error occurred while processing the request: " + ex.Message);
                return -1;
            }
        }

        private static int RunSetOptions(SetOptions options)
        {
            var contract = new ConfigurationContract
            {
                ControllerUrl = options.ControllerUrl,
                Password = options.Password,
                Username = options.Username,
                AuthenticationCertificatePath = options.AuthenticationCertificatePath,
                AuthenticationCertificatePassword = options.AuthenticationCertificatePassword,
                LocalComputerCertificateName = options.LocalComputerCertificateName,
            };

            // Nothing was set on the command line: return -1, with no request sent and nothing
            // printed.
            if (contract.IsEmpty())
                return -1;

            var response = ServiceContext.SendConfiguration(contract);

            var output = ConfigurationContractPrint.GetOutput(response);

            return ProcessCommand(response, output, options);
        }

        private static int RunGetOptions(GetOptions options)
        {
            object? contract = null;
            ConsoleOutput? output = null;

            // Status wins when both flags are given. With neither, contract and output stay null,
            // ProcessCommand throws, and Main turns that into -1.
            if (options.Status)
            {
                contract = ServiceContext.FetchStatus();

                output = StatusContractPrint.GetOutput((StatusContract) contract);
            }
            else if (options.Configuration)
            {
                contract = ServiceContext.GetConfig();
                output = StoredConfigurationContractPrint.GetOutput((StoredConfigurationContract) contract);
            }

            return ProcessCommand(contract, output, options);
        }

        private static int RunResetOptions(ResetOptions options)
        {
            object? contract = null;
            ConsoleOutput? output = null;

            // Configuration wins over Service; with neither flag, ProcessCommand throws and the
            // exit code is -1.
            if (options.Configuration)
            {
                contract = ServiceContext.RemoveConfig();

                output = GenericContractPrint.GetOutput((GenericContract) contract);
            }
            else if (options.Service)
            {
                contract = ServiceContext.RequestReload();

                output = GenericContractPrint.GetOutput((GenericContract) contract);
            }

            return ProcessCommand(contract, output, options);
        }

        private static int ProcessCommand(object? command, ConsoleOutput? console, SharedOptions options)
        {
            if (command == null || console == null)
            {
                throw new Exception("Invalid command");
            }

            Log.Info("Printing result..");

            // JSON mode prints the raw contract and skips the sections, yet the exit code below is
            // still computed from those sections.
            if (options.Json)
            {
                Console.WriteLine(JsonConvert.SerializeObject(command, Formatting.Indented));
            }
            else
            {
                ContractPrinter.Print(console);
            }

            // && binds tighter than ||, so Error and Failure sections count whatever their items,
            // while Errors counts only with at least one item. Example: Status plus an Errors
            // section with two items gives 78, and a lone Success section gives 0.
            var isError = console.Sections.Exists(output => output.Name == "Error" || output.Name == "Failure" || output.Name == "Errors" && output.Items.Count > 0);

            return isError ? 78 : 0;
        }
    }
}
