/*
 * Defines the reset verb; Program.RunResetOptions maps its flags to a remove-config or
 * request-reload call on the service.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace WindowsServiceConfigurator.Options
{
    [Verb("reset", HelpText = "Remove options for service.")]
    public class ResetOptions : SharedOptions
    {
        /// <summary>
        /// Takes precedence over Service: with both set only the configuration is removed, and with
        /// neither set the command exits with -1.
        /// </summary>
        [Option('c', "config", Required = false, Default = null, HelpText = "Reset current configuration for service")]
        public bool Configuration { get; set; }

        /// <summary>
        /// Sends request-reload; its result prints as a single Success or Failure line.
        /// </summary>
        [Option('s', "service", Required = false, Default = null, HelpText = "Reset service to make it reload configuration, reconnect etc.")]
        public bool Service { get; set; }

        /// <summary>
        /// Help examples, one per flag.
        /// </summary>
        [Usage]
        public static IEnumerable<Example> Examples =>
            WindowsOptions.CreateExamples<ResetOptions>(new List<Example>
            {
                new Example("Reset the configuration used for service", new ResetOptions()
                {
                    Configuration = true
                }),
                new Example("Reload the service", new ResetOptions()
                {
                    Service = true
                }),
            });
    }
}
