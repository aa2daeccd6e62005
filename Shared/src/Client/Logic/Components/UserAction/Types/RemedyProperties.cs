namespace Shared.Client.Logic.Components.UserAction.Types {
    public class RemedyProperties {
        public string ClaimSuffix { get; }
        public System.Guid ProviderId { get; }
        public string DisplayName { get; }

        public RemedyProperties(string claimSuffix, System.Guid providerId, string displayName = null) {
            ClaimSuffix = claimSuffix;
            ProviderId = providerId;
            DisplayName = displayName;
        }

        public RemedyProperties(string claimSuffix, string providerId, string displayName = null) {
            ClaimSuffix = claimSuffix;
            ProviderId = providerId == null ? System.Guid.Empty : new System.Guid(providerId);
            DisplayName = displayName;
        }

        override public string ToString() =>
            $"ClaimSuffix {ClaimSuffix}, ProviderId {ProviderId}, EntitlementName {DisplayName}";
    }
}
