/*
 * Exposes the Installer over a named pipe as JSON-RPC. Each opened connection gets
 * newline-delimited JSON messages, handled by a ClientJsonRpcService that wraps the shared
 * installer.
 */
using System;
using Windows.Shared.Pipe;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using StreamJsonRpc;

namespace Windows.Updater.Service
{
    public class UpdaterPipeServer : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Installer _installer;
        private readonly ICommunicationServer _pipeServer;

        /// <summary>
        /// Replaced on each new connection, so Dispose reaches only the most recent one.
        /// </summary>
        private JsonRpc _jsonRpc;

        public UpdaterPipeServer(Installer installer, string pipeName, string debugName)
        {
            _installer = installer;

            // The pipe uses the factory's user access rule, and connections are accepted once
            // Start is called.
            _pipeServer = new PipeServerFactory(pipeName, PipeServerFactory.UserAccessRule, debugName).Create(false);
            _pipeServer.OnConnectionOpen += PipeServerOnConnectionOpen;
        }

        public void Start() => _pipeServer.Start();

        private void PipeServerOnConnectionOpen(ICommunication communication)
        {
            var stream = new TextLineStreamToMessageCommunication(communication)
                .AsStream("UpdaterServerRpc");

            var handler = new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter());
            _jsonRpc = new JsonRpc(handler, new ClientJsonRpcService(_installer));

            _jsonRpc.StartListening();
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _pipeServer.Dispose();

                // Null when no client has connected yet.
                _jsonRpc?.Dispose();
                _jsonRpc = null;
            }
        }
    }
}
