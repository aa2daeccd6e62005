using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class SetProfileContractLogic : ContractLogicBase {
        private readonly SetProfileContract _contract;

        public SetProfileContractLogic(SetProfileContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            if (string.IsNullOrEmpty(_contract.Profile)) return Failed("No profile given");

            try {
                actionCenter.AppSettings.Setup.SetProfile(_contract.Profile);
                return Done();
            }
            catch (FormatException e) {
                return Failed($"Invalid profile link '{_contract.Profile}': {e.Message}");
            }
        }
    }
}
