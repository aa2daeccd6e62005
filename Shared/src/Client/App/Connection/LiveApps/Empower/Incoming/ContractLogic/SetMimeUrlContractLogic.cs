using System;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    /// <summary>
    /// A profile link handed over from outside waits for the user's approval (verifyUserApproval).
    /// </summary>
    public class SetMimeUrlContractLogic : ContractLogicBase {
        private readonly UrlContract _contract;

        public SetMimeUrlContractLogic(UrlContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            if (!Uri.TryCreate(_contract.Url, UriKind.Absolute, out _)) return Failed($"Invalid profile link '{_contract.Url}'");

            foreach (var pending in actionCenter.GetPendingConsumerActions().OfType<ProfileApprovalAction>()) {
                actionCenter.RemoveRequest(pending, true);
            }

            actionCenter.RequestNewInput(new ProfileApprovalAction(_contract.Url));
            return Done();
        }
    }
}
