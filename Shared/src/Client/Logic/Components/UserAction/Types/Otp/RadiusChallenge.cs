using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp {
    public class RadiusChallenge : OtpSeedWithTimeout {
        private string ResponseMessage { get; }
        public string State { get; }

        public const string RadiusMessagePlaceholder = "%RADIUS_MESSAGE%";

        public RadiusChallenge(string responseMessage, string state, int timeout) {
            ResponseMessage = responseMessage;
            State = state;
            Timeout = timeout;
        }

        public override void InitializeAction(OtpAction action, OtpRemedyHandler handler) {
            action.RadiusState = State;
            action.Timeout = Timeout;
            handler.RequestNewInput(action);
        }

        public override void DefaultActionData(OnBoardingOtpAction action) {}

        /// <summary>
        /// Every placeholder occurrence is replaced. "\r\n" is handled first so it becomes one
        /// "&lt;br/&gt;", not two: "a\r\nb" gives "a&lt;br/&gt;b". Any other seed, or a null
        /// response, yields an empty string. A null message throws.
        /// </summary>
        public static string ReplaceRadiusMessagePlaceholder(string message, IOtpSeed seed) => 
            message.Replace(RadiusMessagePlaceholder, 
                (seed as RadiusChallenge)?.ResponseMessage?.Replace("\r\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>") ?? string.Empty);
    }
}
