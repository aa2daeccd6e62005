using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Authentication.Types.Certificate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Authentication {
    public class LoginCertificateContractLogic : ContractLogicBase {
        private readonly LoginCertificateContract _contract;

        public LoginCertificateContractLogic(LoginCertificateContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            var action = actionCenter.GetPendingConsumerActions().OfType<CertificateLoginAction>().FirstOrDefault();
            if (action == null) return Failed("No pending certificate login");

            action.SetCertificateThumbprint(_contract.Thumbprint);
            if (action.SelectedCertificate == null) return Failed($"No certificate with thumbprint '{_contract.Thumbprint}'");

            action.Submit();
            return Done();
        }
    }
}
