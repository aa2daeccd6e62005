/*
 * Runs one user's login session in two steps. RunAsync first starts the service executable as the
 * current user and waits on that process. It then starts a pipe service listener keyed by the
 * user's domain and name and launches the UI executable. Both steps run through Task.Run and share
 * one cancellation token. Dispose cancels that token, disposes the listener and terminates the UI
 * process, logging failures instead of throwing. If RunAsync never reached StartClient, Dispose
 * only cancels.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Stratus.WindowsClient.Plap.Factory;
using Windows.Shared.UserSessionInfo;
using Windows.Shared.Utils;
using static Windows.Shared.Utils.ProcessExtensions;
using Shared.Client.Service;
using Shared.Debug;

namespace Stratus.WindowsClient.Plap.Login
{
    public class UserLoginContext : IDisposable
    {
        private const string UiParams = " --plap";
        private const string ServiceParams = " utility -w";

        private readonly PlapPipeServiceListenerFactory _serviceListenerFactory;
        private readonly string _uiPath;
        private readonly string _servicePath;

        private readonly WindowsUser _user;
        /// <summary>
        /// Shared by both Task.Run calls. Cancelling it in Dispose stops a step that has not
        /// started yet. A step already running is not interrupted.
        /// </summary>
        private readonly CancellationTokenSource _clientCancellationTokenSource = new CancellationTokenSource();


        private IServiceListener _serviceListener;
        /// <summary>
        /// Stays null until StartClient gets a handle, so Dispose has nothing to terminate before
        /// then.
        /// </summary>
        private ProcessInformation? _process;

        public UserLoginContext(PlapPipeServiceListenerFactory serviceListenerFactory, string uiPath, string servicePath, WindowsUser user)
        {
            _serviceListenerFactory = serviceListenerFactory;
            _uiPath = uiPath;
            _servicePath = servicePath;
            _user = user;
        }

        public void Dispose()
        {
            // Cancelling first keeps a pending RunAsync step from starting while the listener and
            // process are torn down.
            _clientCancellationTokenSource.Cancel();
            try
            {
                _serviceListener?.Dispose();
            }
            catch (Exception e)
            {
                Log.Trace($"Service listener threw error '{e.Message}'");
            }

            try
            {
                TerminateProcess(_process);
            }
            catch (Exception e)
            {
                Log.Trace($"Failed to terminate process '{e.Message}'");
            }
        }

        private void TerminateProcess(ProcessInformation? processHandle)
        {
            if (!_process.HasValue)
            {
                return;
            }

            Log.Info("Terminating EvsaTix process");
            ProcessExtensions.TerminateProcess(processHandle.Value);
        }

        /// <summary>
        /// Returns false when either step throws, including the cancellation raised by awaiting a
        /// cancelled Task.Run, or when StartClient reports failure.
        /// </summary>
        public async Task<bool> RunAsync()
        {
            try
            {
                await Task.Run(WaitForWindows, _clientCancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                Log.Error($"Error occured when waiting for tray '{e.Message}'");
                return false;
            }

            try
            {
                if (!await Task.Run(StartClient, _clientCancellationTokenSource.Token))
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error occured when starting client process '{e.Message}'");
                return false;
            }

            return true;
        }

        private bool WaitForWindows()
        {
            try
            {
                Log.Info($"Waiting for Windows to boot '{_servicePath}'");
                // The UI is not launched until this call returns. Any exception is logged and
                // turned into false.
                ProcessExtensions.WaitForProcess(_servicePath.StartProcessAsCurrentUser(ServiceParams, null, false), 60000);
            }
            catch (Exception e)
            {
                Log.Error($"Waiting for Windows failed with '{e.Message}'");
                return false;
            }

            return true;
        }

        private bool StartClient()
        {
            // An earlier listener is disposed before the field is replaced, so repeated calls keep
            // only one listener.
            _serviceListener?.Dispose();
            _serviceListener = _serviceListenerFactory.CreateServiceListener(CreateUserId(_user));
            _serviceListener.Start();

            Log.Info($"Start new Ui process using path '{_uiPath}' for '{_user.Name}'");
            try
            {
                _process = _uiPath.StartProcessAsCurrentUser(UiParams, null, true);
                // On a null handle the listener started above stays running until Dispose.
                if (!_process.HasValue)
                {
                    Log.Error("Invalid process handle returned when starting UI for PLAP");
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Could not start process '{e.Message}'");
                return false;
            }

            return true;
        }

        private static string CreateUserId(WindowsUser user)
        {
            // For example, Domain "CORP" and Name "jdoe" give "CORP\jdoe".
            return user.Domain + @"\" + user.Name;
        }
    }
}
