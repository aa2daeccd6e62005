using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class EnterPasswordCredentialsAction : UserAction {
        public RemedyProperties RemedyProperties { get; }
        public string Password { get; set; }

        /// <summary>
        /// remedyProperties must be non-null because DisplayName is read in the base call.
        /// </summary>
        public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties) : base(id, message, remedyProperties.DisplayName) {
            RemedyProperties = remedyProperties;
        }

        public override string ToString() {
            // The password text never appears: it shows "***" when set and empty when null or
            // empty.
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
        }

        public override string Type => "enterPasswordCredentials";
    }
}
