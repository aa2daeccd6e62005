namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class ReasonAction : UserAction {
        public string Reason { get; set; }

        public ReasonAction(string id, string message) : base(id, message, null) {
        }

        public override string Type => "reason";
    }
}
