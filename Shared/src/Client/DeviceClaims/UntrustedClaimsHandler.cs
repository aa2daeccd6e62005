using System;
using System.Collections.Generic;
using System.Threading;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Utility.Thread;

namespace Shared.Client.DeviceClaims {
    /// <summary>
    /// Collects the device claims after each authentication and then every update interval while logged in,
    /// and publishes a new untrusted claims token whenever the claims changed.
    /// </summary>
    public abstract class UntrustedClaimsHandler : IUntrustedClaimsHandler, IUntrustedClaimsTokenConsumer {
        private readonly IActionCenterConsumer _actionCenter;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IOnDemandClaimProvider _demandClaimProvider;
        private readonly DeviceScriptHandler _deviceScriptHandler;
        private readonly int _scriptTimeout;
        private readonly int _deviceClaimUpdateInterval;
        private readonly ClientType _clientType;
        private readonly object _lock = new object();
        private CancellationTokenSource _updateCancellation;
        private UntrustedClaimsToken _untrustedClaimsToken = new UntrustedClaimsToken();

        public event Action<UntrustedClaimsToken> OnUntrustedClaimsTokenUpdated;

        public UntrustedClaimsToken UntrustedClaimsToken {
            get {
                lock (_lock) return _untrustedClaimsToken;
            }
        }

        protected UntrustedClaimsHandler(IActionCenterConsumer actionCenter, ISystemInformationProvider systemInformationProvider,
                                         IOnDemandClaimProvider demandClaimProvider, DeviceScriptHandler deviceScriptHandler, int scriptTimeout,
                                         int deviceClaimUpdateInterval, ClientType clientType) {
            _actionCenter = actionCenter;
            _systemInformationProvider = systemInformationProvider;
            _demandClaimProvider = demandClaimProvider;
            _deviceScriptHandler = deviceScriptHandler;
            _scriptTimeout = scriptTimeout;
            _deviceClaimUpdateInterval = deviceClaimUpdateInterval;
            _clientType = clientType;
        }

        public void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
                                          Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction) {
            StopUpdates();
            Log.Info("Collecting device claims.");
            StartDeviceClaimsUpdate(UntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);

            var cancellation = new CancellationTokenSource();
            lock (_lock) _updateCancellation = cancellation;

            LongThread.Run(() => {
                while (!cancellation.Token.WaitHandle.WaitOne(_deviceClaimUpdateInterval)) {
                    if (!_actionCenter.ConnectionStatus.IsLoggedIn()) continue;

                    try {
                        Log.Debug("Updating device claims.");
                        StartDeviceClaimsUpdate(UntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
                    }
                    catch (Exception e) {
                        Log.Warn($"Device claims update failed. Reason: {e.Message}");
                    }
                }

                cancellation.Dispose(); // cancelled by StopUpdates, which no longer holds it
            }, "DeviceClaimsUpdate");
        }

        public void CleanUp() {
            StopUpdates();
            lock (_lock) _untrustedClaimsToken = new UntrustedClaimsToken();
        }

        /// <summary>
        /// The user's answer to a reason remedy: the claims carry it as "reason" (kept at each renewal) in a new published token.
        /// </summary>
        public void AddReason(string reason) {
            var token = new UntrustedClaimsToken();
            foreach (var claim in UntrustedClaimsToken.Plain) {
                token.AddClaim(claim.Key, claim.Value);
            }

            token.AddClaim("reason", reason);
            Publish(token);
        }

        protected virtual void StartDeviceClaimsUpdate(UntrustedClaimsToken oldUntrustedClaimsToken, List<OnDemandClaimContract> onDemandClaims,
                                                       List<DeviceScriptChecksumContract> deviceScriptChecksums,
                                                       Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction) {
            UpdateDeviceClaims(oldUntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        protected abstract bool CanRunDeviceScripts();

        protected void UpdateDeviceClaims(UntrustedClaimsToken oldUntrustedClaimsToken, List<OnDemandClaimContract> onDemandClaims,
                                          List<DeviceScriptChecksumContract> deviceScriptChecksums,
                                          Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction) {
            var token = _systemInformationProvider.RenewAndMigrateClaims(oldUntrustedClaimsToken, _clientType);

            foreach (var onDemandClaim in onDemandClaims ?? new List<OnDemandClaimContract>()) {
                token.AddClaim(onDemandClaim.ClaimName, _demandClaimProvider.GetOnDemandClaimValue(onDemandClaim));
            }

            if (deviceScriptChecksums?.Count > 0) {
                if (CanRunDeviceScripts()) {
                    foreach (var claim in _deviceScriptHandler.RunScripts(deviceScriptChecksums, downloadFunction, _scriptTimeout)) {
                        token.AddClaim(claim.Key, claim.Value);
                    }
                }
                else {
                    Log.Info("Device scripts cannot run in this context, skipping them.");
                }
            }

            Publish(token);
        }

        private void Publish(UntrustedClaimsToken token) {
            lock (_lock) {
                if (Serializer.ToJson(token.Plain) == Serializer.ToJson(_untrustedClaimsToken.Plain)) {
                    Log.Debug("Device claims unchanged.");
                    return;
                }

                _untrustedClaimsToken = token;
            }

            Log.Info("Device claims changed, publishing a new untrusted claims token.");
            OnUntrustedClaimsTokenUpdated?.Invoke(token);
        }

        private void StopUpdates() {
            lock (_lock) {
                _updateCancellation?.Cancel();
                _updateCancellation = null;
            }
        }
    }
}
