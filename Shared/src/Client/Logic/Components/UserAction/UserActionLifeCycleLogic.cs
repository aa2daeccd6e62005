using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Action = Shared.Client.Logic.Components.Ui.Action;

namespace Shared.Client.Logic.Components.UserAction {
    /// <summary>
    /// Turns consumables from any thread into user actions in <see cref="Process"/> and sends their answers on.
    /// </summary>
    public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider {
        private readonly ActionCenter _actionCenter;
        private readonly IRemedyActionHandler _remedyActionHandler;
        private readonly IdentityProvider _identityProvider;
        private readonly OtpRemedyHandler _otpRemedyHandler;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ConcurrentQueue<System.Action> _pending = new ConcurrentQueue<System.Action>();
        private readonly List<IAction> _actions = new List<IAction>();
        private TokenRenewalAction _tokenRenewalAction;
        private System.Action _renewToken;
        private Action _appInteraction;

        public UserActionLifeCycleLogic(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler, IUntrustedClaimsHandler untrustedClaimsHandler,
                                        IdentityProvider identityProvider) {
            _actionCenter = actionCenter;
            _remedyActionHandler = remedyActionHandler;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _identityProvider = identityProvider;
            _otpRemedyHandler = new OtpRemedyHandler(actionCenter, remedyActionHandler, identityProvider);
        }

        public void Consume(List<IConsumable> consumables) => consumables.ForEach(Consume);

        public void Consume(IConsumable consumable) => _pending.Enqueue(() => Show(consumable));

        public void Process() {
            while (_pending.TryDequeue(out var work)) {
                work();
            }
        }

        /// <summary>Called by the controller logic after each claims token update; null when it succeeded.</summary>
        public void TokenRenewalResult(ErrorMessage errorMessage) {
            var action = _tokenRenewalAction;
            if (action == null) {
                return;
            }

            if (errorMessage == null) {
                _tokenRenewalAction = null;
            }
            Complete(action, errorMessage == null, errorMessage);
        }

        public void CreateUserInteraction(IConsumable consumable, IUserActionEndListener userActionEndListener, ConsumableProperties properties) =>
            _pending.Enqueue(() => {
                RemoveAppInteraction();
                var action = consumable == null ? null : Show(consumable);
                if (action == null) {
                    userActionEndListener.UserActionFinished();
                    return;
                }

                Log.Debug($"User action '{action.PrintClassName()}' for app '{properties.DisplayName}'");
                _appInteraction = action;
                action.OnStateChange += state => {
                    if (state == ActionState.Done && _appInteraction == action) userActionEndListener.UserActionFinished();
                };
            });

        public void TryRemoveExisting() => _pending.Enqueue(RemoveAppInteraction);

        public void Dispose() {
            while (_pending.TryDequeue(out _)) {
            }

            foreach (var action in _actionCenter.GetPendingConsumerActions().Intersect(_actions)) {
                (action as OtpAction)?.StopTask();
                _actionCenter.RemoveRequest(action, true);
            }
            _actions.Clear();
        }

        private void RemoveAppInteraction() {
            var action = _appInteraction;
            _appInteraction = null;
            if (action != null) _actionCenter.RemoveRequest(action);
        }

        private Action Show(IConsumable consumable) {
            switch (consumable) {
                case RemedyOtp remedy:
                    return StartOtp(remedy);
                case RemedyEnterPassword remedy when _identityProvider is CertificateIdentityProvider certificateIdentityProvider:
                    return Request(new EnterPasswordCertificateAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties, certificateIdentityProvider.CreateSignedData),
                        action => Task.Run(() => Complete(action,
                            _remedyActionHandler.ValidateEnterPassword(new EnterPasswordInfo(action.RemedyProperties, null, null, action.CreateSignedDataFunction()), out var error), error)));
                case RemedyEnterPassword remedy:
                    return Request(new EnterPasswordCredentialsAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties),
                        action => Task.Run(() => Complete(action,
                            _remedyActionHandler.ValidateEnterPassword(new EnterPasswordInfo(action.RemedyProperties, action.Password, null, null), out var error), error)));
                case RemedyReason remedy:
                    return Request(new ReasonAction(remedy.ActionIdentifier, remedy.Message), action => {
                        Log.Info($"Reason for '{action.Id}' ({remedy.RemedyProperties.ClaimSuffix}): '{action.Reason}'");
                        _untrustedClaimsHandler.AddReason(action.Reason);
                        _actionCenter.RemoveRequest(action);
                    });
                case RemedyDisplayMessage remedy:
                    return ShowMessage(remedy.ActionIdentifier, remedy.Message);
                case MotdConsumable motd:
                    return ShowMessage(NewId(), motd.MessageOfTheDay);
                case PasswordWarningConsumable warning:
                    return ShowMessage(NewId(), $"{warning.Message} ({warning.Expires})");
                case UnsupportedShortcutConsumable shortcut:
                    return ShowMessage(NewId(), $"'{shortcut.Source}' cannot be opened on this device.");
                case TokenRenewalConsumable renewal:
                    return RequestTokenRenewal(renewal.Renew);
                case UpdateClientConsumable update when update.UpdateResult.State == UpdateClientState.Complete:
                    return Request(new NewClientUpdateAction(NewId(), update.UpdateResult),
                        action => Complete(action, action.UpdateResult.StartUpdateAction(out var error), error));
                case UpdateClientConsumable update:
                    Log.Info($"Client update state '{update.UpdateResult.State}'");
                    return null;
                default:
                    Log.Warn($"Cannot show '{consumable.PrintClassName()}' to the user.");
                    return null;
            }
        }

        private Action StartOtp(RemedyOtp remedy) {
            var shown = FindShown(remedy.ActionIdentifier);
            if (shown != null) {
                return shown;
            }

            if (!_remedyActionHandler.InitializeOtpSeed(_identityProvider, remedy.RemedyProperties.ProviderId, out var seed)) {
                Log.Warn($"No OTP seed for '{remedy.ActionIdentifier}', the remedy stays open.");
                return null;
            }

            var message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(remedy.Message ?? "", seed);
            var otpAction = new OtpAction(remedy.ActionIdentifier, message, remedy.RemedyProperties);
            otpAction.OnUserInput += () => _otpRemedyHandler.StartOtpTask(otpAction);
            _actions.Add(otpAction);
            seed.InitializeAction(otpAction, _otpRemedyHandler);
            return otpAction;
        }

        private Action RequestTokenRenewal(System.Action renew) {
            _renewToken = renew;
            return _tokenRenewalAction ?? (_tokenRenewalAction = Request(new TokenRenewalAction(NewId(), _identityProvider.Name), action => {
                if (action.Password != null && _identityProvider is CredentialProvider credentialProvider) {
                    credentialProvider.Credentials = new Credentials(credentialProvider.Credentials?.Username, action.Password);
                }
                _renewToken();
            }));
        }

        private Action ShowMessage(string id, string message) =>
            Request(new DisplayMessageAction(id, message), action => _actionCenter.RemoveRequest(action));

        /// <summary>Shows the action unless one with its id is shown already (gateways repeat their remedies).</summary>
        private T Request<T>(T action, System.Action<T> onUserInput) where T : Ui.ProviderActions.UserAction {
            if (FindShown(action.Id) is T shown) {
                return shown;
            }

            action.OnUserInput += () => onUserInput(action);
            _actions.Add(action);
            _actionCenter.RequestNewInput(action);
            return action;
        }

        private Action FindShown(string id) =>
            _actionCenter.GetPendingConsumerActions().OfType<Action>().FirstOrDefault(action => (action as IUserAction)?.Id == id);

        private void Complete(Action action, bool done, ErrorMessage errorMessage) {
            if (done) {
                _actionCenter.RemoveRequest(action);
                return;
            }

            action.ErrorMessage = errorMessage;
            _actionCenter.RequestNewInput(action);
        }

        private static string NewId() => Guid.NewGuid().ToString();
    }
}
