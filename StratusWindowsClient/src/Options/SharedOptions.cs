/*
 * Common base for the client's verb option classes; it adds nothing to WindowsOptions.
 */
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options
{
    public class SharedOptions : WindowsOptions
    {

    }
}
