using System.IO;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Stratus.WindowsClient.SettingsManagement;
using Windows.Shared.Resources;
using CertificateManager = Shared.Cryptography.CertificateManager;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Downloads the client update to program data and has the update service install it.
    /// </summary>
    public class WindowsHeadlessVersionUpdateLogic : VersionUpdateLogic
    {
        protected const string UpdateNotStarted = "The update could not be started.";

        protected string InstallerPath { get; private set; }

        public WindowsHeadlessVersionUpdateLogic() : base(CreateSettingsManager(),
            Directory.CreateDirectory(Path.Combine(ProgramPaths.GetProgramDataPath(ApplicationConstants.Id), "Updates")).FullName)
        {
        }

        protected override void OnDownloadComplete(string filePath)
        {
            InstallerPath = filePath;
        }

        public override bool StartUpdating(out ErrorMessage errorMessage)
        {
            errorMessage = new ErrorMessage(UpdateNotStarted);
            if (InstallerPath == null || !File.Exists(InstallerPath))
            {
                Log.Warn("No downloaded update to install.");
                return false;
            }

            if (!UpdateServiceClient.Update(InstallerPath))
            {
                return false;
            }

            errorMessage = null;
            return true;
        }

        private static ServiceSettingsManager CreateSettingsManager()
        {
            var keychain = new Keychain(ServiceConstants.ServiceKeychainTargetPrefix);
            return new ServiceSettingsManager(new SecureStorage(new CertificateManager(ApplicationConstants.CertificateStoreName), keychain), keychain);
        }
    }
}
