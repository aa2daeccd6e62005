namespace Shared.Client.Logic.Components.AutoUpdate {
    using App.Interfaces;
    using Debug;
    using Shared.Client.Logic.Components.AutoUpdate.Types;
    using Shared.Client.Logic.Components.Ui.Types;
    using System;
    using System.IO;

    /// <summary>
    /// This class coordinates the installer downloading and updating logic.
    /// Its children should implement the logic for an specific platform.
    /// </summary>
    public abstract class VersionUpdateLogic : IVersionUpdateLogic {
        protected readonly ISettingsManager SettingsManager;
        private readonly FileDownloader _fileDownloader;

        protected readonly string InstallerDownloadTempPath;

        /// <summary>
        /// Delegate the installation.
        /// </summary>
        /// <param name="errorMessage">details about the failure if the update could not be started</param>
        /// <returns>true if update started, false if something went wrong</returns>
        public abstract bool StartUpdating(out ErrorMessage errorMessage);

        public event UpdateStateChangedDelegate UpdateStateChanged;

        protected VersionUpdateLogic(
            ISettingsManager settingsManager,
            string installerDownloadTempPath
        ) : this(
            settingsManager,
            installerDownloadTempPath,
            new FileDownloader(installerDownloadTempPath)
        ) { }

        protected VersionUpdateLogic(
            ISettingsManager settingsManager,
            string installerDownloadTempPath,
            FileDownloader fileDownloader
        ) {
            InstallerDownloadTempPath = installerDownloadTempPath;
            SettingsManager = settingsManager;
            _fileDownloader = fileDownloader;

            _fileDownloader.OnDownloadCompleted += HandleOnDownloadCompleted;
            _fileDownloader.OnDownloadErrored += HandleOnDownloadError;
        }

        public bool TriggerVersionUpdate(string url) {
            OnTriggerUpdate(url);
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Downloading));
            _fileDownloader.Download(url);

            // It is always possible to start download as download url should be known before
            return true;
        }

        private void HandleOnDownloadCompleted(string filePath) {
            // Verify installer
            if (!VerifyInstaller(filePath)) {
                Log.Warn("Installer was downloaded but not verified");

                try {
                    File.Delete(filePath);
                } catch (DirectoryNotFoundException) { }  // Nothing to delete
                UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
                return;
            }

            OnDownloadComplete(filePath);

            // Download is done, marking the pending update and reporting completion
            SettingsManager.HasPendingVersionUpdate = true;
            UpdateStateChanged?.Invoke(new UpdateClientResult(StartUpdating, null, false));
        }

        /// <summary>
        /// Actions that should be taken after begin update has been successfully called.
        /// </summary>
        protected virtual bool OnTriggerUpdate(string url) {
            return true;
        }

        /// <summary>
        /// Actions that should be taken after successful download
        /// </summary>
        protected virtual void OnDownloadComplete(string filePath) { }

        /// <summary>
        /// Checks for any sort of signed certificate if the downloaded installer is verified to run
        /// or if the downloaded file has the right file name extension.
        /// </summary>
        /// <param name="filePath">Path to the downloaded installer</param>
        /// <returns>false if the check fails and the installer should not run</returns>
        protected virtual bool VerifyInstaller(string filePath) { return true; }

        private void HandleOnDownloadError(Exception exception) {
            UpdateStateChanged?.Invoke(new UpdateClientResult(UpdateClientState.Error));
        }

        public bool HasPendingVersionUpdate() {
            return SettingsManager.HasPendingVersionUpdate;
        }
    }
}
