using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction {
    public class UserActionLogicFactory {
        private readonly ActionCenter _actionCenter;
        private readonly IRemedyActionHandler _remedyActionHandler;

        // Needs the ActionCenter and LogicFactory's one ControllerApi (as IRemedyActionHandler, the instance the login uses).
        public UserActionLogicFactory(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler) {
            _actionCenter = actionCenter;
            _remedyActionHandler = remedyActionHandler;
        }

        public UserActionLifeCycleLogic Create(IdentityProvider identityProvider) =>
            new UserActionLifeCycleLogic(_actionCenter, _remedyActionHandler, identityProvider);
    }
}
