/*
 * Runs a named-pipe server on a long-lived worker thread that waits for one client at a time. It
 * can check the client's Windows identity against an allowed user name, and it raises
 * OnConnectionOpen with a PipeCommunication for each accepted client. The single server stream is
 * reused: while a client is connected the loop polls once per second, and once that client is
 * disconnected the loop waits for the next one. Dispose cancels the loop, disposes the stream so a
 * blocked WaitForConnection ends, and then waits for the worker thread.
 */
using System;
using System.IO.Pipes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Thread;

namespace Windows.Shared.Pipe
{
    internal class PipeServer : ICommunicationServer
    {
        /// <summary>
        /// Milliseconds to wait for the client's identity to be captured during the user check.
        /// </summary>
        private const int CheckUserTimeout = 5000;

        public event ConnectionOpenDelegate OnConnectionOpen;

        public bool IsDisposed { get; private set; }

        private readonly string _debugName;
        private readonly string _allowedUser;
        private readonly NamedPipeServerStream _pipeServer;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private LongThreadHandle _workerTask;

        public PipeServer(NamedPipeServerStream serverStream, string debugName, string allowedUser = null)
        {
            Log.Debug($"Creating pipe server '{debugName}'.");
            _debugName = debugName;
            _allowedUser = allowedUser;
            _pipeServer = serverStream;
        }

        #region ICommunicationServer
        public void Dispose()
        {
            // Repeated calls return at once, so the stream is disposed and the thread awaited only
            // once.
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            Log.Debug(_debugName.CreateCallerLog("Stopping."));
            _cancellationTokenSource.Cancel();
            _pipeServer.Dispose();
            Log.Trace(_debugName.CreateCallerLog("Waiting for worker thread to end."));
            _workerTask?.Wait();
            Log.Debug(_debugName.CreateCallerLog("Stopped."));
        }

        public void Start()
        {
            Log.Info(_debugName.CreateCallerLog("Starting."));
            _workerTask = LongThread.Run(() =>
            {
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    if (_pipeServer.IsConnected)
                    {
                        Log.Trace(_debugName.CreateCallerLog("Connected, will try again in 1sec."));
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        try
                        {
                            Log.Trace(_debugName.CreateCallerLog("Wait for new connection."));
                            _pipeServer.WaitForConnection();
                            Log.Debug(_debugName.CreateCallerLog("Got connection."));
                            byte? firstReadByte;
                            if (!CheckIfValidUser(_allowedUser, out firstReadByte))
                            {
                                if (_pipeServer.IsConnected)
                                {
                                    _pipeServer?.Disconnect();
                                }

                                throw new SecurityException("User not allowed to connect to pipe");
                            }
                            // The byte used up by the user check is passed on, so the first Read
                            // still returns it and the client's data stays complete.
                            var communicationStream = new PipeCommunication(new PipeServerCommunication(_pipeServer), _debugName, firstReadByte);
                            OnConnectionOpen?.Invoke(communicationStream);
                        }
                        catch (Exception e)
                        {
                            // Errors after Dispose come from the stream being torn down, so they
                            // are not logged.
                            if (!IsDisposed)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Pipe error occurred. Error: {e.GetType().Name} - '{e.Message}'"));
                            }

                            // A refused user was disconnected: wait for the next connection
                            if (IsDisposed || !(e is SecurityException))
                            {
                                break;
                            }
                        }
                    }
                }
                Log.Debug(_debugName.CreateCallerLog("Connection thread ending."));
            }, $"{_debugName} PipeServerWorker");
        }
        #endregion

        /// <summary>
        /// Checks the named pipe client process
        /// </summary>
        private bool CheckIfValidUser(string allowedUser, out byte? firstReadByte)
        {
            // Without an allowed user, every client is accepted and nothing is read from the pipe.
            if (allowedUser == null)
            {
                firstReadByte = null;
                return true;
            }

            // On connection, the server waits laziness for first byte from client IPC
            firstReadByte = (byte)_pipeServer.ReadByte();

            WindowsIdentity remoteIdentity = null;
            using var resetEvent = new AutoResetEvent(false);
            // RunAsClient runs the delegate while impersonating the pipe client, so GetCurrent
            // yields the client's identity rather than the server's.
            _pipeServer.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                remoteIdentity = WindowsIdentity.GetCurrent();
                resetEvent.Set();
            }));

            // If the identity is not captured within the timeout, remoteIdentity stays null and
            // the comparison below fails, refusing the client.
            resetEvent.WaitOne(CheckUserTimeout);

            return string.Equals(allowedUser, remoteIdentity?.Name, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
