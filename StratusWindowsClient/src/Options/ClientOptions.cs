/*
 * Command-line verb "client" for the standard client; all its options come from
 * SharedServiceOptions.
 */
using CommandLine;

namespace Stratus.WindowsClient.Options
{
    [Verb("client", HelpText = "Run as standard client")]
    public class ClientOptions : SharedServiceOptions
    {

    }
}
