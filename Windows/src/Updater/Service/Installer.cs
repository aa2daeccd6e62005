/*
 * Copies an installer from a local path into a temp folder, limits its access rules to the current
 * identity, checks its certificate and then runs it on a background thread. RunFromPath holds a
 * lock while it copies and verifies, and a shared in-progress flag turns away a second request
 * until the background run clears it. The background run closes the running client and shows the
 * installation UI. It then runs the installer silently in a retry-or-cancel loop, and on success
 * it launches the bootloader with the "self" verb so the updater can replace itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Shared.Debug;
using Shared.Utility;
using Stratus.WindowsClient.Updater;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Windows.Shared.Utils;

namespace Windows.Updater.Service
{
    public class Installer : IDisposable
    {
        /// <summary>
        /// Guards the in-progress check and the copy-and-verify step in RunFromPath, so two callers
        /// cannot both pass the check.
        /// </summary>
        private readonly object _installationLock = new object();

        private const string BootloaderOptions = "self";
        private const long AllowedMaxFileSize = 157286400L; // 150 MB, use long it is used for file sizes later on
        /// <summary>
        /// Only used in the size warning: 157286400 / 1000000 = 157.29, rounded up to 158.
        /// </summary>
        private static readonly decimal AllowedMaxFileSizeMb = Math.Ceiling((decimal)AllowedMaxFileSize / (1000 * 1000));

        /// <summary>
        /// Set inside the lock once a copy is verified. It is cleared by the background thread
        /// after StartInstallation returns, and also by Dispose.
        /// </summary>
        private bool _installationInProgress;
        private const int InstallerCopyMaxRetries = 3;
        private const int InstallerCopyRetryDelay = 500;

        /// <summary>
        /// Only resets the in-progress flag; there is nothing else to release.
        /// </summary>
        public void Dispose() => _installationInProgress = false;

        /// <summary>
        /// Returns true once the installation thread is started, not when the installation
        /// finishes. Returns false if another installation is running or the copy fails any of its
        /// checks.
        /// </summary>
        public bool RunFromPath(string path)
        {
            // A new GUID for each call gives each request its own file name, so a leftover copy
            // from an earlier attempt is never reused.
            var tempInstallerPath = Path.Combine(ProgramPaths.TempEvsaTixPath, Guid.NewGuid() + " installer.exe");

            Log.Info($"Installer file will be copied to {tempInstallerPath}");

            lock (_installationLock)
            {
                if (_installationInProgress)
                {
                    Log.Warn("An installation is already in progress");
                    return false;
                }

                if (!CopyAndVerifyInstaller(path, tempInstallerPath))
                {
                    // Removes a partial or unverified copy so it is not left in the temp folder.
                    Filesystem.RemoveFileIfExists(tempInstallerPath);

                    Log.Info("Auto-update failed.");

                    return false;
                }

                // Set before the lock is released, so the next caller sees it even though the
                // installation itself starts after the lock is left.
                _installationInProgress = true;
            }

            global::Shared.Utility.Thread.LongThread.Run(() =>
            {
                StartInstallation(tempInstallerPath);
                _installationInProgress = false;
            }, "installer_thread");

            return true;
        }

        /// <summary>
        /// The order matters: copy, then reduce the copy's access list to the current identity,
        /// then check the certificate. The file that is checked is therefore the same locked-down
        /// copy that is later run.
        /// </summary>
        private static bool CopyAndVerifyInstaller(string path, string tempInstallerPath)
        {
            // Local copy of the file always
            if (new Uri(path).IsUnc)
            {
                Log.Warn($"Installer in path {path} is on a network drive");
                return false;
            }

            if (!File.Exists(path))
            {
                Log.Warn($"Could not locate installer in path '{path}'.");
                return false;
            }

            var copied = false;

            // Each RobustCopy call itself tries up to three times, so a source that never copies
            // gets up to nine attempts, each followed by a 500 ms pause.
            for (var i = 0; i < InstallerCopyMaxRetries; i++)
            {
                copied = RobustCopy(path, tempInstallerPath);
                if (copied)
                {
                    break;
                }

                Thread.Sleep(InstallerCopyRetryDelay);
            }

            if (!copied)
            {
                Log.Warn("Failed to copy and set permissions of installer file.");
                return false;
            }

            if (!RestrictPermissions(tempInstallerPath))
            {
                return false;
            }

            if (!Windows.Shared.Updater.Verification.VerifyCert(tempInstallerPath))
            {
                Log.Warn("Certificate could not be verified");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The size is read once from the source. It is used both for the size limit and as the
        /// size the finished copy must match; an oversized or unreadable source returns false
        /// without copying.
        /// </summary>
        private static bool RobustCopy(string path, string tempInstallerPath, int copyRetries = InstallerCopyMaxRetries)
        {
            long size;
            try
            {
                size = new FileInfo(path).Length;
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to get file info from '{path}' with reason '{ex.Message}'.");
                return false;
            }

            if (size > AllowedMaxFileSize)
            {
                Log.Warn($"Installer in path '{path}' is bigger than '{AllowedMaxFileSizeMb}' MB.");
                return false;
            }

            try
            {
                // A failure here is only logged; the copy attempts below then fail and report it.
                Directory.CreateDirectory(Path.GetDirectoryName(tempInstallerPath) ?? "");
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to create directory. " +
                                 $"Reason: '{ex.Message}.'");
            }

            var copiedSuccess = false;
            for (var i = 0; i < copyRetries; i++)
            {
                // Deleting the destination before each attempt stops a partial file from an
                // earlier try from affecting the next one.
                Filesystem.RemoveFileIfExists(tempInstallerPath);

                copiedSuccess = Filesystem.CopyAndVerifySize(path, tempInstallerPath, size);
                if (copiedSuccess)
                {
                    break;
                }

                Thread.Sleep(InstallerCopyRetryDelay);
            }

            if (copiedSuccess)
            {
                return true;
            }

            Log.Warn("Failed to copy installer file.");
            return false;
        }

        /// <summary>
        /// Returns false on any exception, which makes CopyAndVerifyInstaller give up before the
        /// certificate check.
        /// </summary>
        private static bool RestrictPermissions(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                var fileSecurity = fileInfo.GetAccessControl();
                // Turns off inheritance and drops the inherited rules rather than copying them, so
                // only explicit rules remain.
                fileSecurity.SetAccessRuleProtection(true, false);

                // Explicit rules are removed as well, leaving an empty list before the single
                // allow rule is added.
                var rules = fileSecurity.GetAccessRules(true, true, typeof(NTAccount));
                foreach (FileSystemAccessRule rule in rules)
                    fileSecurity.RemoveAccessRule(rule);

                using (var identity = WindowsIdentity.GetCurrent())
                {
                    // The current process identity gets full control and nothing else has a rule;
                    // the change is only written to the file by SetAccessControl.
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(identity.Name, FileSystemRights.FullControl, AccessControlType.Allow));
                    fileInfo.SetAccessControl(fileSecurity);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Permission failure '{ex.Message}'.");
                return false;
            }
        }

        /// <summary>
        /// Runs on the installer thread. Exceptions are caught and logged here so they do not
        /// escape the thread, and the bootloader starts only when InstallClient reports success.
        /// </summary>
        private void StartInstallation(string path)
        {
            Log.Info("Running verified installer");

            try
            {
                if (InstallClient(path))
                    SuccessfulInstallation();
            }
            catch (Exception e)
            {
                Log.Warn($"Failure during installation {e.Message} and reason {e.StackTrace}");
            }
        }

        /// <summary>
        /// The using block disposes the UI on every exit path. The loop reruns the installer with
        /// "/S /X" after each failure for as long as the user chooses retry. It returns true when a
        /// run's exit code passes VerifyExitCode, and false on cancel or when the UI fails to
        /// start.
        /// </summary>
        private static bool InstallClient(string installerPath)
        {
            using (var ui = new InstallationUi())
            {
                // Closes the client before the UI starts and the installer runs.
                CloseEvsaTix();

                Log.Debug("Starting installer UI");
                if (!ui.Start())
                {
                    Log.Warn("Could not start updater UI");
                    return false;
                }

                while (true)
                {
                    ui.Show();

                    if (InstallerUtils.RunInstaller(installerPath, out var exitcode, "/S /X") && InstallerUtils.VerifyExitCode(exitcode))
                    {
                        Log.Info("Client was successfully installed");
                        return true;
                    }

                    Log.Warn($"Installer failed with exit code {exitcode}");

                    // Show error gui and then perhaps retry, if returned false, user pressed cancel
                    if (!ui.ShowErrorAndGetInput())
                    {
                        break;
                    }

                    Log.Info("Retry installation");
                }

                Log.Info("User pressed cancel");
                return false;
            }

        }

        /// <summary>
        /// Closes the service process, then waits up to 3000 ms for the client executable to exit.
        /// It calls CloseProcess on that executable only if it is still running after the wait.
        /// </summary>
        private static void CloseEvsaTix()
        {
            const int timeoutMs = 3000;
            ProcessUtils.CloseProcess("EvsaTix SDP Service", true, timeoutMs);

            if (!ProcessUtils.WaitForProcToExit(ApplicationConstants.Executable, timeoutMs))
            {
                Log.Debug("EvsaTix SDP still running, kill process");
                ProcessUtils.CloseProcess(ApplicationConstants.Executable, true, timeoutMs);
            }
        }

        /// <summary>
        /// The bootloader path comes from the registry. The "self" argument selects
        /// SelfUpdateOptions in Program, which runs SelfUpdate.Update. A start failure is only
        /// logged, and the installation still counts as done.
        /// </summary>
        private static void SuccessfulInstallation()
        {
            var bootloaderPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterBootloaderInstallLocationQuery);

            Log.Info("Start update service upgrade process");
            Log.Debug($"Starting bootloader in path {bootloaderPath}");
            try
            {
                Process.Start(bootloaderPath, BootloaderOptions);
            }
            catch (Exception e)
            {
                Log.Warn($"Could not start bootloader in path {bootloaderPath} due to {e.Message}");
            }
        }
    }
}
