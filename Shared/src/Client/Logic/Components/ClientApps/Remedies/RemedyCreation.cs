namespace Shared.Client.Logic.Components.ClientApps.Remedies {
    using Shared.Client.Logic.Components.ClientApps.Types;
    using Shared.Client.Logic.Components.ControlChannel.Types;
    using Shared.Client.Logic.Components.UserAction.Interfaces;
    using Shared.Client.Logic.Components.UserAction.Types;
    using Shared.Debug;

    /// <summary>
    /// Turns an app remedy into the same remedy a gateway sends over the control channel.
    /// </summary>
    public static class RemedyCreation {
        public static IConsumable CreateConsumable(ClientAppRemedy clientAppRemedy) {
            var type = RemedyType.GetRemedyType(clientAppRemedy);
            var parameters = clientAppRemedy.Params;

            if (type.IsDisplayMessage()) {
                return new RemedyDisplayMessage(parameters.Message, parameters.ActionIdentifier);
            }

            var properties = new RemedyProperties(parameters.ClaimSuffix, parameters.ProviderId);
            if (type.Equals(RemedyType.Otp)) {
                return new RemedyOtp(parameters.Message, properties, parameters.ActionIdentifier);
            }
            if (type.Equals(RemedyType.Password)) {
                return new RemedyEnterPassword(parameters.Message, properties, parameters.ActionIdentifier);
            }
            if (type.Equals(RemedyType.Reason)) {
                return new RemedyReason(parameters.Message, properties, parameters.ActionIdentifier);
            }

            Log.Warn($"Unknown app remedy type '{clientAppRemedy.Type}'.");
            return null;
        }
    }
}
