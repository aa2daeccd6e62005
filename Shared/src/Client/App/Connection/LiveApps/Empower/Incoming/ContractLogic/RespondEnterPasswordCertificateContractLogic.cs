using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class RespondEnterPasswordCertificateContractLogic : ContractLogicBase {
        private readonly RespondGenericContract _contract;

        public RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            return RespondUserAction<EnterPasswordCertificateAction>(actionCenter, _contract.Id, action => action.Submit());
        }
    }
}
