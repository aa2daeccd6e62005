using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration
{
    /// <summary>
    /// Platform tools of a client that runs whenever it is not paused.
    /// </summary>
    public class DefaultPlatformTools : IPlatformTools
    {
        public bool Pause { get; set; }

        public bool ShouldIBeRunning => !Pause;
    }
}
