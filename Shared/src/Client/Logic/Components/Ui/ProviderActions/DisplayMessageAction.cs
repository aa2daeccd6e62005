namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class DisplayMessageAction : UserAction {
        /// <summary>
        /// Passes null where other actions pass the remedy display name.
        /// </summary>
        public DisplayMessageAction(string id, string message) : base(id, message, null) {
        }

        public override string Type => "displayMessage";

        public override string ToString() {
            return $"Message: {Message}";
        }
    }
}
