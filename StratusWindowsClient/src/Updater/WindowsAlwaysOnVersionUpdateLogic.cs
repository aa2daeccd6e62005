using Shared.Debug;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Always-On: nobody is asked, the downloaded update is installed at once.
    /// </summary>
    public class WindowsAlwaysOnVersionUpdateLogic : WindowsHeadlessVersionUpdateLogic
    {
        protected override void OnDownloadComplete(string filePath)
        {
            base.OnDownloadComplete(filePath);

            Log.Info("Always-On mode: installing the downloaded update.");
            StartUpdating(out _);
        }
    }
}
