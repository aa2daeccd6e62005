using System;
using System.Collections.Generic;
using Shared.Base.Stream;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.App.Connection {
    /// <summary>
    /// Serves the UI program: one LiveApp per connection. A limited RPC serves only the requests any connection may make;
    /// with quitOnConnectionLost the client quits when its UI goes away.
    /// </summary>
    public class LiveAppHandler {
        private readonly IActionCenterConsumer _actionCenter;
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        private readonly bool _quitOnConnectionLost;
        private readonly bool _useLimitedRpc;
        private readonly List<LiveApp> _liveApps = new List<LiveApp>();
        private readonly object _lock = new object();
        private int _connectionCount;
        private bool _disposed;

        public LiveAppHandler(IActionCenterConsumer actionCenter, bool quitOnConnectionLost, bool useLimitedRpc) {
            _actionCenter = actionCenter;
            _incomingContractLogic = new EmpowerIncomingContractLogic(actionCenter);
            _quitOnConnectionLost = quitOnConnectionLost;
            _useLimitedRpc = useLimitedRpc;
        }

        public LiveApp CreateLiveApp(TextLineStreamToMessageCommunication communication) {
            lock (_lock) {
                if (_disposed) {
                    Log.Warn("Refusing UI connection, the live app handler is disposed.");
                    return null;
                }

                var name = $"liveApp{++_connectionCount}";
                LiveApp liveApp = null;
                try {
                    liveApp = new LiveApp(communication.AsStream(name), _actionCenter, _incomingContractLogic, !_useLimitedRpc);
                    liveApp.OnConnectionLost += HandleConnectionLost;
                    _liveApps.Add(liveApp);
                    liveApp.Start();
                    Log.Info($"UI connected as '{name}'");
                    return liveApp;
                }
                catch (Exception e) {
                    Log.Error($"Could not serve UI connection '{name}': {e.Message}");
                    if (liveApp != null) {
                        _liveApps.Remove(liveApp);
                        liveApp.Dispose();
                    }
                    return null;
                }
            }
        }

        public void Dispose(bool killConnections) {
            List<LiveApp> liveApps;
            lock (_lock) {
                _disposed = true;
                if (!killConnections) return;

                liveApps = new List<LiveApp>(_liveApps);
                _liveApps.Clear();
            }

            Log.Debug($"Closing {liveApps.Count} UI connection(s)");
            liveApps.ForEach(liveApp => liveApp.Dispose());
        }

        private void HandleConnectionLost(LiveApp liveApp) {
            bool quit;
            lock (_lock) {
                if (!_liveApps.Remove(liveApp)) return;
                quit = _quitOnConnectionLost && liveApp.IsMainConnection && !_disposed;
            }

            Log.Info("UI connection lost.");
            liveApp.Dispose();

            if (quit) {
                Log.Info("Quitting because the UI connection was lost.");
                _incomingContractLogic.Logout(true);
            }
        }
    }
}
