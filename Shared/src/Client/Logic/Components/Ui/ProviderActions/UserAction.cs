using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public abstract class UserAction : Action, IUserAction {
        public string Id { get; }
        public string Message { get; }
        public string DisplayName { get; }
        public abstract string Type { get; }

        protected UserAction(string id, string message, string displayName) {
            Id = id;
            Message = message;
            DisplayName = displayName;
        }
    }
}
