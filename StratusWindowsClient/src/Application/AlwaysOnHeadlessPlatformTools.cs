using Shared.Client.App.Interfaces;
using Shared.Debug;

namespace Stratus.WindowsClient.Application
{
    /// <summary>
    /// Always-On: the service keeps its connection and cannot be paused.
    /// </summary>
    public class AlwaysOnHeadlessPlatformTools : IPlatformTools
    {
        public bool Pause
        {
            set
            {
                if (value)
                {
                    Log.Info("Always-On mode: pause request ignored.");
                }
            }
        }

        public bool ShouldIBeRunning => true;
    }
}
