/*
 * Starts the installer UI executable and drives it over a JSON-RPC connection on a named pipe.
 * Start reads the executable path from the registry, launches it with the updater argument and
 * then connects, and it succeeds only if both the process and the RPC connection exist. Show and
 * the exit request are one-way notifications, while ShowErrorAndGetInput waits for a boolean
 * reply. Dispose asks the UI to exit, waits briefly, terminates the UI if it is still running and
 * releases the connection.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Windows.Shared.Utils;

namespace Windows.Updater.Service
{
    public class InstallationUi : IDisposable
    {
        private const string UiParams = " --updater";
        private const int UiConnectionTimeout = 10;
        /// <summary>
        /// In seconds; Dispose multiplies it by 1000 to wait 5000 ms.
        /// </summary>
        private const int ExitTimeout = 5;

        private readonly PipeClientFactory _clientPipeFactory;

        private JsonRpc _jsonRpc;
        private ProcessExtensions.ProcessInformation? _process;

        public InstallationUi()
        {
            _clientPipeFactory = new PipeClientFactory(ServiceConstants.UpdateServiceUiPipeName, UiConnectionTimeout);
        }

        public void Dispose()
        {
            Log.Debug("Dispose installer UI");
            try
            {
                Exit();
            }
            catch (IOException e)
            {
                Log.Warn(e.Message);
            }

            try
            {
                // Gives the UI up to 5 seconds to close after the exit notification before it is
                // terminated; errors here are only logged, so the RPC connection is still
                // released.
                if (!_process.GetProcess().WaitForExit(ExitTimeout * 1000))
                {
                    Log.Debug("Terminate installer UI");
                    _process.TerminateProcess();
                }
            }
            catch (Exception e)
            {
                Log.Warn(e.Message);
            }

            _jsonRpc?.Dispose();
            _process = null;
        }

        public bool Start()
        {
            if (Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) == null)
            {
                Log.Error("Could not get assembly path for updater ui");
                return false;
            }

            var path = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationUiExecutable, Microsoft.Win32.RegistryView.Default);
            var workingDirectory = Path.GetDirectoryName(path);
            // The working directory is the folder of the path read from the registry, and UiParams
            // supplies the arguments.
            _process = ProcessExtensions.StartProcessAsCurrentUser(path, UiParams, workingDirectory);
            if (!_process.HasValue)
            {
                Log.Error("Ui process handle is invalid");
                return false;
            }

            Log.Debug("Starting client connection");
            StartClientConnection();
            // A failed connection leaves _jsonRpc null, so Start returns false even though the UI
            // process was started.
            return _jsonRpc != null;
        }

        private void StartClientConnection()
        {
            try
            {
                var stream = _clientPipeFactory.Create().AsStream("InstallationUiRpc");
                // Messages are JSON objects separated by newlines, read from and written to the
                // same pipe stream.
                var handler = new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter());
                _jsonRpc = new JsonRpc(handler);
                _jsonRpc.StartListening();
            }
            catch (Exception e)
            {
                Log.Warn($"Could not start installation UI pipe connection due to {e.Message}");
            }
        }

        public void Show()
        {
            SendRpcNotification("show");
        }

        public bool ShowErrorAndGetInput()
        {
            return SendRpcCommand("error_with_input");
        }

        private void Exit()
        {
            SendRpcNotification("exit");
        }

        private void SendRpcNotification(string api)
        {
            Log.Debug($"Sending client ui command {api}");
            // Without a connection, both send methods throw IOException, which Dispose catches
            // when it sends exit.
            if (_jsonRpc == null)
            {
                throw new IOException("Could not send command, connection doesn't exist");
            }

            using (var cancellationTokenSource = CommunicationHelper.GetTimeoutTokenSource())
            {
                _jsonRpc.NotifyAsync(api).WithCancellation(cancellationTokenSource.Token);
            }
        }

        private bool SendRpcCommand(string api)
        {
            Log.Debug($"Sending client ui command {api}");
            if (_jsonRpc == null)
            {
                throw new IOException("Could not send command, connection doesn't exist");
            }

            using (var cancellationTokenSource = CommunicationHelper.GetTimeoutTokenSource(-1))
            {
                // Blocks the calling thread until the UI replies with a boolean.
                return _jsonRpc.InvokeWithParameterObjectAsync<bool>(api, null, cancellationTokenSource.Token).Result;
            }
        }
    }
}
