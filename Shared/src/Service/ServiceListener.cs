using System;
using System.Collections.Generic;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service
{
    /// <summary>
    /// Serves a JSON-RPC service object on every connection of a communication server.
    /// </summary>
    public class ServiceListener : IDisposable
    {
        private readonly object _lock = new object();
        private readonly IServiceServerCommunicationFactory _communicationServerFactory;
        private readonly IJsonRpcServiceOnConnectionFactory _serviceFactory;
        private readonly List<JsonRpc> _connections = new List<JsonRpc>();
        private ICommunicationServer _server;
        private bool _disposed;

        public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory,
            IJsonRpcServiceOnConnectionFactory serviceFactory)
        {
            _communicationServerFactory = communicationServerFactory;
            _serviceFactory = serviceFactory;
        }

        public void Start()
        {
            Log.Info("Starting service listener.");
            _server = _communicationServerFactory.Create(false);
            _server.OnConnectionOpen += OnConnectionOpen;
            _server.Start();
        }

        private void OnConnectionOpen(ICommunication communication)
        {
            Log.Debug("New service connection.");
            var stream = new TextLineStreamToMessageCommunication(communication).AsStream("ServiceListenerRpc");
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()),
                _serviceFactory.CreateService());

            lock (_lock)
            {
                if (_disposed)
                {
                    rpc.Dispose();
                    return;
                }

                _connections.Add(rpc);

                // under the lock: Dispose must not dispose it before it listens
                rpc.Disconnected += (sender, args) =>
                {
                    Log.Debug($"Service connection closed: '{args.Description}'");
                    lock (_lock)
                    {
                        _connections.Remove(rpc);
                    }

                    rpc.Dispose();
                };
                rpc.StartListening();
            }
        }

        public void Dispose()
        {
            List<JsonRpc> connections;
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                connections = new List<JsonRpc>(_connections);
                _connections.Clear();
            }

            Log.Info("Stopping service listener.");
            connections.ForEach(rpc => rpc.Dispose());
            _server?.Dispose();
        }
    }
}
