using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    /// <summary>One-time password a gateway remedy asks for; the seed decides between code, push and FIDO2.</summary>
    public class OtpAction : ProcessingAction, IUserAction {
        private bool _stopped;

        public string Id { get; }
        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }

        public string Otp { get; set; }
        public bool FIDO2 { get; set; }
        public bool Push { get; set; }
        public bool SendPassword { get; set; }
        public int Timeout { get; set; }
        public string RadiusState { get; set; }
        public string Secret { get; set; }
        public string Barcode { get; set; }
        public string OtpUrl { get; set; }

        public OtpAction(string id, string message, RemedyProperties remedyProperties) {
            Id = id;
            Message = message;
            RemedyProperties = remedyProperties;
        }

        /// <summary>A running validation discards its result.</summary>
        public void StopTask() => _stopped = true;

        /// <returns>false when the task was stopped meanwhile</returns>
        internal bool Validate(IRemedyActionHandler remedyActionHandler, IdentityProvider identityProvider) {
            remedyActionHandler.ValidateOtp(identityProvider,
                new OtpRequestInformation(RemedyProperties, Otp, RadiusState, Timeout, Push, FIDO2, SendPassword), ref _stopped);
            return !_stopped;
        }
    }
}
