/*
 * Command-line verb "headless" for running as a Windows service. It adds no options to
 * SharedOptions and builds its usage examples with the shared WindowsOptions helper.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options
{
    [Verb("headless", HelpText = "Run client as headless service (only use for Windows services)")]
    public class HeadlessOptions : SharedOptions
    {
        [Usage]
        public static IEnumerable<Example> Examples
        {
            get
            {
                return WindowsOptions.CreateExamples<HeadlessOptions>();
            }
        }
    }
}
