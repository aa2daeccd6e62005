/*
 * Declares the command-line verbs: "service" runs the updater as a Windows service and "self" runs
 * the self-update. The hidden "--s" verb is an older spelling that Program sends to the same
 * self-update.
 */
using CommandLine;
using CommandLine.Text;

using WindowsShared.CommandLine;

namespace Windows.Updater.Service
{
    public class SharedOptions : WindowsOptions
    {
        [Usage]
        public static System.Collections.Generic.IEnumerable<Example> Examples
        {
            get => CreateExamples<SharedOptions>();
        }
    }

    [Verb("--s", HelpText = "Backward compatible verb for old version", Hidden = true)]
    public class SelfUpdateBackwardOptions : SharedOptions { }

    [Verb("self", HelpText = "Run application in self update mode")]
    public class SelfUpdateOptions : SharedOptions { }

    [Verb("service", HelpText = "Run application in service mode")]
    public class ServiceOptions : SharedOptions { }
}
