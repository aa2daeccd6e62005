using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// What one sign-in works with and collects for the session that follows.
    /// </summary>
    public class LoginData
    {
        public ControllerUrl ControllerUrl { get; set; }

        public IdentityProvider IdentityProvider { get; set; }

        /// <summary>Messages for the user gathered during the sign-in, shown once signed in.</summary>
        public List<IConsumable> Consumables { get; } = new List<IConsumable>();

        /// <summary>The seed when the controller asks to on-board the device with a one-time password.</summary>
        public IOtpSeed OnBoardingOtpSeed { get; set; }

        public string OnBoardingOtpMessage { get; set; }
    }
}
