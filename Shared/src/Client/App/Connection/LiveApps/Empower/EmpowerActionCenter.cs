using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower {
    /// <summary>
    /// The action center as one UI connection sees it: once the UI is ready, every state change is pushed to it.
    /// </summary>
    public class EmpowerActionCenter : IDisposable {
        private readonly IActionCenterConsumer _actionCenter;
        private readonly JsonRpc _rpc;
        private readonly bool _isMainConnection;
        private bool _ready;

        public EmpowerActionCenter(IActionCenterConsumer actionCenter, JsonRpc rpc, bool isMainConnection) {
            _actionCenter = actionCenter;
            _rpc = rpc;
            _isMainConnection = isMainConnection;
        }

        public void Ready(ReadyParams readyParams) {
            Log.Info($"UI is ready, auto login '{readyParams.AutoLogin}'");
            if (!_ready) {
                _ready = true;
                _actionCenter.OnPendingConsumerActionsUpdated += SendState;
                _actionCenter.OnConnectionStatus += HandleConnectionStatus;
                _actionCenter.OnSitesUpdated += SendState;
                _actionCenter.OnSessionDetailsChanged += SendState;
                _actionCenter.OnSettingsUpdated += HandleSettingsUpdated;
                _actionCenter.OnSendCurrentState += SendState;
                _actionCenter.OnAppShortcutsUpdated += HandleAppShortcutsUpdated;
            }

            if (_isMainConnection) _actionCenter.Ready(readyParams);
            SendState();
        }

        public void Dispose() {
            _actionCenter.OnPendingConsumerActionsUpdated -= SendState;
            _actionCenter.OnConnectionStatus -= HandleConnectionStatus;
            _actionCenter.OnSitesUpdated -= SendState;
            _actionCenter.OnSessionDetailsChanged -= SendState;
            _actionCenter.OnSettingsUpdated -= HandleSettingsUpdated;
            _actionCenter.OnSendCurrentState -= SendState;
            _actionCenter.OnAppShortcutsUpdated -= HandleAppShortcutsUpdated;
        }

        private void HandleConnectionStatus(ConnectionStatus status) => SendState();

        private void HandleSettingsUpdated(AppSettings settings) => SendState();

        private void HandleAppShortcutsUpdated(AppShortcutStore appShortcutStore) => SendState();

        private void SendState() {
            try {
                var actions = _actionCenter.GetPendingConsumerActions();
                var settings = _actionCenter.AppSettings;
                var state = new StateContract {
                    View = ConnectionStatusToViewParser.Parse(_actionCenter.ConnectionStatus, settings.Setup, actions.OfType<IViewAction>().FirstOrDefault()).ToString(),
                    Status = _actionCenter.ConnectionStatus.ToString(),
                    Actions = actions.Select(ToContract).ToList(),
                    Sites = _actionCenter.Sites,
                    AppShortcuts = _actionCenter.AppShortcutStore,
                    Session = _actionCenter.SessionDetails,
                    AutoStart = settings.AutoStart,
                    AutoSaml = settings.AutoSaml
                };

                _ = _rpc.NotifyWithParameterObjectAsync("state", state).ContinueWith(
                    task => Log.Warn($"Sending state to UI failed: {task.Exception?.GetBaseException().Message}"),
                    CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
            }
            catch (Exception e) {
                Log.Warn($"Could not send state to UI: {e.Message}");
            }
        }

        private static ActionContract ToContract(IAction action) {
            var userAction = action as UserAction;
            var contract = new ActionContract {
                Type = userAction?.Type ?? action.GetType().Name,
                Id = (action as IUserAction)?.Id,
                Message = userAction?.Message ?? (action as OtpAction)?.Message ?? (action as OnBoardingOtpAction)?.Message ?? (action as ProfileApprovalAction)?.Url,
                Error = (action as Logic.Components.Ui.Action)?.ErrorMessage?.Message
            };
            switch (action) {
                case OtpAction otp:
                    (contract.Secret, contract.Barcode, contract.OtpUrl, contract.Push, contract.Fido2) = (otp.Secret, otp.Barcode, otp.OtpUrl, otp.Push, otp.FIDO2);
                    break;
                case OnBoardingOtpAction onBoarding:
                    (contract.Secret, contract.Barcode, contract.OtpUrl, contract.Push) = (onBoarding.Secret, onBoarding.Barcode, onBoarding.OtpAuthUrl, onBoarding.Push);
                    break;
                case OtpSeedInformationAction seed:
                    (contract.Secret, contract.Barcode, contract.OtpUrl) = (seed.Secret, seed.Barcode, seed.OtpAuthUrl);
                    break;
            }
            return contract;
        }
    }
}
