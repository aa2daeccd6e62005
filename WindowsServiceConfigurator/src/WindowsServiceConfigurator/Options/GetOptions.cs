/*
 * Defines the get verb; Program.RunGetOptions reads its two flags to choose which request goes to
 * the service.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace WindowsServiceConfigurator.Options
{
    [Verb("get", HelpText = "Retrieve information about the running service.")]
    public class GetOptions : SharedOptions
    {
        /// <summary>
        /// Checked first in RunGetOptions: with both flags set only the status is fetched, and with
        /// neither set the command throws and exits with -1.
        /// </summary>
        [Option('s', "status", Required = false, Default = null, HelpText = "Display status information such as 'connected', errors etc.")]
        public bool Status { get; set; }

        [Option('c', "config", Required = false, Default = null, HelpText = "Display the current configuration used for the service.")]
        public bool Configuration { get; set; }

        /// <summary>
        /// Help examples, one per flag.
        /// </summary>
        [Usage]
        public static IEnumerable<Example> Examples =>
            WindowsOptions.CreateExamples<GetOptions>(new List<Example>
            {
                new Example("Get the current status ('connected', 'idle' etc.) for service", new GetOptions()
                {
                    Status = true
                }),
                new Example("Get the current configuration used for service", new GetOptions()
                {
                    Configuration = true
                }),
            });
    }
}
