/*
 * Options class for the proxy client; every option is inherited from SharedServiceOptions.
 */
using CommandLine;

namespace Stratus.WindowsClient.Options
{
    [Verb("client", HelpText = "Run as proxy client")]
    public class ProxyOptions : SharedServiceOptions
    {

    }
}
