/*
 * Windows service body for the updater: it owns one Installer and a named-pipe server that passes
 * requests to it, and it launches background cleanup tasks at start. The cleanups empty the
 * installer temp folder, remove the upgrade folder when the self-update flag is set, and remove an
 * Updater\Current folder under the install directory. One cancellation token, cancelled in
 * Dispose, stops cleanup work that has not started and cuts short the wait between removal
 * attempts.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service.Interfaces;
using Shared.Utility;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;

namespace Windows.Updater.Service
{
    public class UpdateService : ISystemService, IDisposable
    {
        private const int MaxTriesRemoveUpgradeFolder = 3;
        private const int RemoveUpgradeFolderWaitTime = 1000;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        
        private readonly UpdaterPipeServer _updaterPipeServer;
        private readonly Installer _installer;

        /// <summary>
        /// Read once in the constructor and removed by the upgrade cleanup task.
        /// </summary>
        private readonly string _upgradeDir;

        public UpdateService()
        {
            _installer = new Installer();
            _updaterPipeServer = new UpdaterPipeServer(_installer, ServiceConstants.UpdateServicePipeName, "UpdaterPipeServer");
            _upgradeDir = RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterUpgradeLocationQuery);
        }
        
        public void Dispose()
        {
            // The pipe server is disposed before the installer flag is reset and before the
            // cleanup token is cancelled.
            _updaterPipeServer.Dispose();
            _installer.Dispose();
            _cancellationTokenSource.Cancel();
        }

        public void StartService(bool blocking = false)
        {
            // The tasks are started but not awaited, so the pipe server starts without waiting for
            // the cleanup.
            RemoveTasks(_cancellationTokenSource.Token);

            _updaterPipeServer.Start();
        }

        private void RemoveTasks(CancellationToken cancellationToken)
        {
            var factory = new TaskFactory();

            factory.StartNew(() =>
            {
                try
                {
                    // This is the folder where Installer copies installers before running them.
                    Filesystem.RemoveFilesInFolder(ProgramPaths.TempEvsaTixPath);
                }
                catch (Exception)
                {
                    // EvsaTix may be running at the same time and removal may fail
                    Log.Warn("Failed to clean installer temp folder.");
                }

            }, cancellationToken);

            Log.Debug("Check for upgrade leftovers to remove");

            factory.StartNew(() =>
            {
                var upgraded = RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery) == "1";

                if (!upgraded)
                {
                    return;
                }

                Log.Debug("Service has been upgraded, remove leftover files");

                // i runs from 0 to MaxTriesRemoveUpgradeFolder inclusive, so there are four
                // attempts and only the fourth passes lastTry as true. Cancellation stops any
                // further attempts.
                for (var i = 0; i <= MaxTriesRemoveUpgradeFolder && !cancellationToken.IsCancellationRequested; i++)
                {
                    var lastTry = i == MaxTriesRemoveUpgradeFolder;

                    if (Filesystem.RemoveFolder(_upgradeDir, lastTry))
                    {
                        Log.Info("Upgrade files successfully removed");
                        // The flag is cleared only after a successful removal, so a failed cleanup
                        // is tried again at the next start.
                        RegistryManager.WriteRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery, "0");
                        return;
                    }

                    // Waits one second, or less if Dispose cancels the token; the loop condition
                    // then ends the loop.
                    cancellationToken.WaitHandle.WaitOne(RemoveUpgradeFolderWaitTime);
                }

                Log.Warn("Upgrade folder could not be fully removed");

            }, cancellationToken);

            factory.StartNew(() =>
            {
                // Called with false as the second argument, the same as the non-final upgrade
                // attempts, and the result is ignored.
                Filesystem.RemoveFolder(
                        Path.Combine(RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationInstallationDirectory), "Updater", "Current"),
                        false);

            }, cancellationToken);
        }
    }
}
