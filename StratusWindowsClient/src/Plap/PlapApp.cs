using Microsoft.Win32;
using Shared.Client.App;
using Shared.Client.Logic;
using Shared.Debug;
using Shared.Utility.Thread;
using Stratus.WindowsClient.Updater;
using System;
using System.IO;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Stratus.WindowsClient.Plap
{
    /// <summary>
    /// Class for handling business logic for plapService to perform actions through ICA
    /// </summary>
    public class PlapApp : ApplicationContext
    {
        public PlapApp(LogicFactory logicFactory) : base(logicFactory, false, true)
        {
        }

        public void Run(bool blocking = false)
        {
            
            LongThread.Run(StartClientInstallation, "headless app async install");

            // Start business thread, handles all kinds of clientside business logic
            StartBusinessLogic();

            if (blocking)
            {
                // Waiting for business logic thread to finish
                WaitForBusinessLogicThread();
            }
        }

        /// <summary>
        /// After every update, until a client check in is successfully completed 
        /// this method should run in the background and attempt to finalize a 
        /// most recently started update (Plap service side)
        /// </summary>
        private void StartClientInstallation()
        {
            var filePath = RegistryManager.ReadRegValue(RegistryQueries.RegistryAutoUpdateRebootFileLocationQuery, RegistryView.Default);
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            if (!File.Exists(filePath))
            {
                return;
            }

            InstallOnReboot.Install();
            try
            {
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                Log.Warn("could not remove reboot file with reason " + e.Message);
            }
        }
    }
}
