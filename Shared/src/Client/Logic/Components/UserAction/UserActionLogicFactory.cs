using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction {
    public class UserActionLogicFactory {
        private readonly ActionCenter _actionCenter;
        private readonly IRemedyActionHandler _remedyActionHandler;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;

        // Needs the ActionCenter, LogicFactory's one ControllerApi (as IRemedyActionHandler, the instance the login uses) and its
        // untrusted claims handler (reason answers).
        public UserActionLogicFactory(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler, IUntrustedClaimsHandler untrustedClaimsHandler) {
            _actionCenter = actionCenter;
            _remedyActionHandler = remedyActionHandler;
            _untrustedClaimsHandler = untrustedClaimsHandler;
        }

        public UserActionLifeCycleLogic Create(IdentityProvider identityProvider) =>
            new UserActionLifeCycleLogic(_actionCenter, _remedyActionHandler, _untrustedClaimsHandler, identityProvider);
    }
}
