using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class RespondRenewCredentialsContractLogic : ContractLogicBase {
        private readonly RespondCredentialsContract _contract;

        public RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            return RespondUserAction<TokenRenewalAction>(actionCenter, _contract.Id, action => {
                action.Password = _contract.Password;
                action.Submit();
            });
        }
    }
}
