using System;
using System.IO;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection {
    /// <summary>
    /// One connected UI program: the Empower JSON-RPC API over the connection's stream.
    /// </summary>
    public class LiveApp : IDisposable {
        private readonly JsonRpc _rpc;
        private readonly EmpowerActionCenter _empowerActionCenter;

        public event Action<LiveApp> OnConnectionLost;

        public bool IsMainConnection { get; }

        public LiveApp(Stream stream, IActionCenterConsumer actionCenter, EmpowerIncomingContractLogic incomingContractLogic, bool isMainConnection) {
            IsMainConnection = isMainConnection;
            _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
            _empowerActionCenter = new EmpowerActionCenter(actionCenter, _rpc, isMainConnection);
            _rpc.AddLocalRpcTarget(new EmpowerRpcService(_empowerActionCenter, incomingContractLogic, isMainConnection));
            _rpc.Disconnected += (sender, args) => {
                Log.Debug($"UI connection closed: {args.Description}");
                OnConnectionLost?.Invoke(this);
            };
        }

        public void Start() => _rpc.StartListening();

        public void Dispose() {
            _empowerActionCenter.Dispose();
            _rpc.Dispose();
        }
    }
}
