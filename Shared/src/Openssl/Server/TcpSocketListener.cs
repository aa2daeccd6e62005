/*
 * Listens on the loopback address at a given port and wraps each accepted socket as a
 * SocketCommunication for OnConnectionOpen subscribers. Start creates the listener and launches a
 * background accept loop. Dispose cancels the shared token, and the token's callback stops the
 * listener and disposes its socket, which ends the loop. The _running flag tells the loop whether
 * a SocketException came from that shutdown or from a fault that needs a fresh listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Openssl.Server
{
    public class TcpSocketListener : ICommunicationServer
    {
        private readonly int _port;

        private TcpListener _tcpListener;

        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();

        private readonly string _name;
        private readonly bool _quitOnConnectionLost;
        /// <summary>
        /// Becomes false after Dispose, or after the first client when _quitOnConnectionLost is
        /// set; the catch block reads it to tell expected shutdown errors from real faults.
        /// </summary>
        private bool _running;

        public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true)
        {
            _name = name;
            _quitOnConnectionLost = quitOnConnectionLost;
            _port = port;
        }

        /// <summary>
        /// Raised on the background accept task's thread, not on the thread that called Start.
        /// </summary>
        public event ConnectionOpenDelegate OnConnectionOpen;

        public void Dispose()
        {
            Log.Debug(_name.CreateCallerLog("Disposing"));

            _running = false;
            _tokenSource.Cancel();
        }

        public void Start()
        {
            StartNewListener();
            StartAcceptTask(_tokenSource.Token);
        }

        private void StartAcceptTask(CancellationToken cancellationToken)
        {
            _running = true;

            Task.Run(async () =>
                {
                    // Stopping the listener here ends a pending AcceptSocketAsync, so Dispose does
                    // not have to wait for another client to connect.
                    cancellationToken.Register(() =>
                    {
                        Log.Debug(_name.CreateCallerLog($"Stop listening on '{_port}'."));
                        _tcpListener.Stop();
                        _tcpListener.Server.Dispose();
                    });

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            var socket = await _tcpListener.AcceptSocketAsync();

                            if (socket != null)
                            {
                                NotifyOnConnectionOpen(new SocketCommunication(socket, _name));

                                // With quitOnConnectionLost, the loop hands over exactly one
                                // client and exits; the listener itself stays started until
                                // Dispose.
                                if (_quitOnConnectionLost)
                                {
                                    _running = false;
                                    break;
                                }
                            }
                        }
                        catch (SocketException e)
                        {
                            // After Dispose a SocketException is expected; continue goes back to
                            // the loop condition, which sees the cancelled token and exits.
                            if (!_running)
                            {
                                continue;
                            }

                            Log.Warn(_name.CreateCallerLog("Listener stopped working unexpectedly: '" + e.Message + "'."));
                            _tcpListener.Stop();
                            // Any other socket failure replaces the listener with a new one on the
                            // same port, and the loop keeps accepting.
                            StartNewListener();
                        }
                    }
                }
                , cancellationToken);
        }

        private void StartNewListener()
        {
            try
            {
                Log.Debug(_name.CreateCallerLog("Prepare listening."));
                _tcpListener = new TcpListener(new IPEndPoint(IPAddress.Loopback, _port));
                // A TTL of 1 keeps outgoing IP packets from passing a router, on top of binding
                // only to loopback.
                _tcpListener.Server.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, 1);

                _tcpListener.Start();
                Log.Debug(_name.CreateCallerLog("Started listening."));
            }
            catch (SocketException e)
            {
                Log.Fatal(_name.CreateCallerLog($"Couldn't listen to port: '{_port}' due to '{e.Message}'."));
                // Bind failures, such as the port already being in use, are logged as fatal and
                // rethrown as IOException without the original SocketException attached.
                throw new IOException($"Couldn't listen to port: '{_port}'");
            }
            catch (Exception e)
            {
                Log.Fatal(_name.CreateCallerLog("Error during listener start: '" + e.Message + "'."));
                throw;
            }
        }

        private void NotifyOnConnectionOpen(ICommunication socket)
        {
            OnConnectionOpen?.Invoke(socket);
        }
    }
}
