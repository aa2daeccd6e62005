using Shared.Client.Logic.Components.AutoUpdate.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class NewClientUpdateAction : UserAction {
        public UpdateClientResult UpdateResult { get; }

        public NewClientUpdateAction(string id, UpdateClientResult updateResult) : base(id, null, null) {
            UpdateResult = updateResult;
        }

        public override string Type => "clientUpdate";
    }
}
