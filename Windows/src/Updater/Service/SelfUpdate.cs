/*
 * Replaces the installed updater with the copy this process runs from, then reinstalls the updater
 * service. Update stops the service, copies the running directory over the install location read
 * from the registry, and sets a registry flag so the service can later delete the upgrade folder.
 * It then uninstalls and reinstalls the service with restart-on-failure recovery, and finally
 * starts the client for the current user. Each step is retried a fixed number of times, and a
 * failure is logged without stopping the steps that follow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Shared.Debug;
using Shared.Utility;
using Windows.Shared.Resources;
using Windows.Shared.Service;
using Windows.Shared.SettingsManagement;
using Windows.Shared.Utils;

namespace Windows.Updater.Service
{
    public static class SelfUpdate
    {
        /// <summary>
        /// MaxTries is used by both the copy loop and the service install loop in Update;
        /// MaxTriesService limits the uninstall loop.
        /// </summary>
        private const int MaxTries = 5;
        private const int StatusRetrySleepTime = 1000;
        private const int MaxTriesService = 5;
        private const int InstallRetrySleepTime = 1500;

        public static void Update()
        {
            var stratusPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterInstallLocationQuery);
            // The directory this process runs from is the source of the copy.
            var upgradePath = AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                Log.Info("Stopping and waiting for service to end");

                // The service is stopped first so its files are not held open during the copy. A
                // failure is logged and the copy is tried anyway.
                ServiceStatus.StopServiceAndWaitForExit(ApplicationConstants.UpdaterServiceName);
            }
            catch (Exception e)
            {
                Log.Info($"{e.Message} and {e.StackTrace}");
                // Nothing to do but try again
            }

            int copyTries;
            // Up to five attempts, with a one-second pause after each failure. Break leaves
            // copyTries below MaxTries, so it equals MaxTries only when every attempt failed.
            for (copyTries = 0; copyTries < MaxTries; copyTries++)
            {
                try
                {
                    Log.Info($"Copy dir '{upgradePath}' to '{stratusPath}'");
                    Filesystem.CopyFiles(upgradePath, stratusPath);
                }
                catch (Exception e)
                {
                    Log.Info($"Failed to copy upgrade files - reason '{e.Message}'");
                    // Give the stopped service some time to release its files
                    Thread.Sleep(StatusRetrySleepTime);
                    continue;
                }

                break;
            }

            if (copyTries == MaxTries)
            {
                Log.Error("Could not copy upgrade files, upgrade not marked");
            }
            else
            {
                Log.Info("Upgrade complete, write to register");
                // UpdateService reads this flag when it starts, deletes the upgrade folder while
                // the flag is set, and then writes 0.
                RegistryManager.WriteRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery, 1);
            }

            int tries;
            // Up to five attempts with 1.5 s between them; tries equals MaxTries only when none
            // succeeded.
            for (tries = 0; tries < MaxTries; tries++)
            {
                if (InstallAndStartService(ApplicationConstants.UpdaterServiceName, ApplicationConstants.UpdaterServiceDisplayName))
                {
                    break;
                }

                Thread.Sleep(InstallRetrySleepTime);
            }

            if (tries == MaxTries)
            {
                Log.Error($"Could not install and start service!");
            }
            else
            {
                Log.Info($"Service successfully installed!");
            }

            try
            {
                Log.Info("Starting client");
                // This is reached whatever the earlier steps did, so the client is started even
                // after a failed copy or install.
                var clientPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationUiExecutable);
                var clientDirectory = Path.GetDirectoryName(clientPath);
                ProcessExtensions.StartProcessAsCurrentUser(clientPath, null, clientDirectory, true);
            }
            catch (Exception e)
            {
                Log.Error($"Could not start normal client after upgrading - reason '{e.Message}'");
            }
        }

        /// <summary>
        /// Returns false if the old service is still present after the uninstall attempts, or if
        /// installing or setting recovery throws. Otherwise the result is a final
        /// ServiceIsInstalled check.
        /// </summary>
        private static bool InstallAndStartService(string serviceName, string serviceDisplayName)
        {
            var status = ServiceInstaller.GetServiceStatus(serviceName);

            int i;
            // The status is queried again after each pass. The loop ends as soon as it reports
            // NotInstalled, or after five passes with a one-second pause each.
            for (i = 0; status != ServiceState.NotInstalled && i < MaxTriesService; status = ServiceInstaller.GetServiceStatus(serviceName), i++)
            {
                try
                {
                    Log.Info($"Uninstalling current service '{serviceName}'");
                    ServiceInstaller.Uninstall(serviceName);
                }
                catch (Exception e)
                {
                    Log.Warn($"Could not uninstall current service '{e.Message}'");
                    // Nothing to do but try again
                }

                // Give it some time and retry
                Thread.Sleep(StatusRetrySleepTime);
            }

            if (status != ServiceState.NotInstalled)
            {
                Log.Warn("Service was never fully removed");
                return false;
            }

            Log.Info("Service successfully removed");

            // Quoting keeps a path with spaces as one argument. The trailing "service" verb makes
            // the new service start in ServiceOptions mode.
            var servicePath = "\"" + RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterServiceInstallLocationQuery) + "\"";
            try
            {
                Log.Info($"Installing and starting current service '{serviceName}'");
                ServiceInstaller.InstallAndStart(serviceName, serviceDisplayName, $"{servicePath} service");
                SetRecoveryOptions(serviceName);
            }
            catch (ApplicationException e)
            {
                Log.Warn($"Could not install current service '{serviceName}' in path '{servicePath}' with reason '{e.Message}'");
                return false;
            }
            catch (InvalidOperationException e)
            {
                // Thrown by SetRecoveryOptions when sc exits non-zero. The service is already
                // installed by then, but the attempt still counts as failed.
                Log.Warn($"Could not set restart options for service '{serviceName}' in path '{servicePath}' with reason '{e.Message}'");
                return false;
            }

            return ServiceInstaller.ServiceIsInstalled(serviceName);
        }

        /// <summary>
        /// Runs "sc failure" so the service manager restarts the service 5000 ms after a failure
        /// and resets the failure count after 30 seconds. A non-zero sc exit code throws
        /// InvalidOperationException.
        /// </summary>
        private static void SetRecoveryOptions(string serviceName)
        {
            int exitCode;
            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                startInfo.FileName = "sc";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.Arguments = $"failure \"{serviceName}\" reset= 30 actions= restart/5000";
                process.Start();
                // Waits with no timeout so the exit code can be read.
                process.WaitForExit();
                exitCode = process.ExitCode;
            }

            if (exitCode != 0)
            {
                throw new InvalidOperationException();
            }
        }
    }
}
