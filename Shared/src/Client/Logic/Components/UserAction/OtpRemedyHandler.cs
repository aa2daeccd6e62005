using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction {
    /// <summary>
    /// Asks the user for one-time passwords of OTP remedies and sends them to the controller.
    /// </summary>
    public class OtpRemedyHandler {
        private readonly ActionCenter _actionCenter;
        private readonly IRemedyActionHandler _remedyActionHandler;
        private readonly IdentityProvider _identityProvider;

        public OtpRemedyHandler(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler, IdentityProvider identityProvider) {
            _actionCenter = actionCenter;
            _remedyActionHandler = remedyActionHandler;
            _identityProvider = identityProvider;
        }

        public void RequestNewInput(OtpAction action) => _actionCenter.RequestNewInput(action);

        /// <summary>Shows the seed of a new authenticator first; the code is asked for once the user has seen it.</summary>
        public void RequestOtpSeedInformationAction(SecretOtp seed, OtpAction action) {
            var infoAction = seed.ToInfoAction(action.Message);
            infoAction.OnUserInput += () => {
                _actionCenter.RemoveRequest(infoAction);
                RequestNewInput(action);
            };
            _actionCenter.RequestNewInput(infoAction);
        }

        public void StartOtpTask(OtpAction action) => Task.Run(() => Validate(action));

        public void StartFIDO2OtpTask(OtpAction action, FIDO2Otp seed) {
            Log.Info($"Starting FIDO2 {(seed.IsRegistrationFlow ? "registration" : "authentication")} for '{action.Id}'.");
            StartOtpTask(action);
        }

        private void Validate(OtpAction action) {
            action.Processing = true;
            try {
                if (action.Validate(_remedyActionHandler, _identityProvider)) {
                    _actionCenter.RemoveRequest(action);
                }
            }
            catch (Exception e) {
                Log.Warn($"OTP for '{action.Id}' was not accepted. {e.Message}");
                action.ErrorMessage = new ErrorMessage(e.Message);
                action.Processing = false;
                RequestNewInput(action);
            }
        }
    }
}
