namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class TokenRenewalAction : UserAction {
        /// <summary>The new password for credentials providers; certificate and SAML renewals only submit.</summary>
        public string Password { get; set; }

        public TokenRenewalAction(string id, string identityProviderName) : base(id, null, identityProviderName) {
        }

        public override string Type => "tokenRenewal";
    }
}
