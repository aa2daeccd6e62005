using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public abstract class LoginAction : Action, ILoginAction {
        /// <summary>The user chose to go back to the setup instead of signing in.</summary>
        public bool GotoSetup { get; private set; }

        /// <summary>The service configuration was renewed: answer this action from the configurator (ServiceResponse).</summary>
        public bool ConfigRenewed { get; private set; }

        /// <summary>The answer is submitted and the login handler has not yet asked again or finished.</summary>
        public bool Authenticating => State == ActionState.UserInputReceived;

        public void SubmitWithLinks(bool gotoSetup, bool configRenewed = false) {
            GotoSetup = gotoSetup;
            ConfigRenewed = configRenewed;
            Submit();
        }

        /// <summary>Answers the action from the service configuration instead of a user.</summary>
        public virtual void ServiceResponse(IConfiguratorManager configurationManager) =>
            throw new ProviderNotSupportedException($"'{GetType().Name}' cannot be answered by a service.");
    }
}
