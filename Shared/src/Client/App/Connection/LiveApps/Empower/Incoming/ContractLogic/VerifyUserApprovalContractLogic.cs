using System;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    /// <summary>
    /// The user approved the profile link waiting for approval: it becomes the profile.
    /// </summary>
    public class VerifyUserApprovalContractLogic : ContractLogicBase {
        public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) {
        }

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            var action = actionCenter.GetPendingConsumerActions().OfType<ProfileApprovalAction>().FirstOrDefault();
            if (action == null) return Failed("No profile link waits for approval");

            actionCenter.RemoveRequest(action);
            try {
                actionCenter.AppSettings.Setup.SetProfile(action.Url);
                return Done();
            }
            catch (FormatException e) {
                return Failed($"Invalid profile link '{action.Url}': {e.Message}");
            }
        }
    }
}
