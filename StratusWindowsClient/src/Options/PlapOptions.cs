/*
 * Command-line verbs for the Windows SSO (PLAP) service: "plap", and a hidden "--plap" whose class
 * inherits everything from PlapOptions, so both parse the same way.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options
{
    [Verb("plap", HelpText = "Run client as Windows SSO service (only use for Windows services)")]
    public class PlapOptions : SharedOptions
    {
        [Usage]
        public static IEnumerable<Example> Examples
        {
            get
            {
                return WindowsOptions.CreateExamples<PlapOptions>();
            }
        }
    }

    /// <summary>
    /// Hidden from help; accepts the dashed form of the verb.
    /// </summary>
    [Verb("--plap", HelpText = "Run client as Windows SSO service (only use for Windows services)", Hidden = true)]
    public class PlapBackwardCompatibilityOptions : PlapOptions
    {
    }
}
