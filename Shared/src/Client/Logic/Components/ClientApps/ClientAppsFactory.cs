namespace Shared.Client.Logic.Components.ClientApps {
    using Shared.Client.Logic.Components.Sites;
    using Shared.Client.Logic.Components.Ui;
    using Shared.Client.Logic.Components.UserAction;

    public class ClientAppsFactory {
        private readonly ActionCenter _actionCenter;

        // needs the ActionCenter: it launches the apps, shows the shortcuts and reports the user's app clicks
        public ClientAppsFactory(ActionCenter actionCenter) {
            _actionCenter = actionCenter;
        }

        public ClientAppLogic Create(SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic) {
            return new ClientAppLogic(sitesLogic, _actionCenter, userActionLifeCycleLogic);
        }
    }
}
