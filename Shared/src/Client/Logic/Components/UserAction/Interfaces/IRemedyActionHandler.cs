using System;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces {
    /// <summary>Sends the answers of remedy actions to the controller.</summary>
    public interface IRemedyActionHandler {
        bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);
        void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled);
        bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);
    }
}
