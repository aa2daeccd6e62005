using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types {
    /// <summary>
    /// A profile link handed to the client from outside (MIME URL or provided URL) that waits for the user's approval.
    /// </summary>
    public class ProfileApprovalAction : Action {
        public ProfileApprovalAction(string url) => Url = url;

        public string Url { get; }
    }
}
