using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Utility.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class ValidateUrlContractLogic : ContractLogicBase {
        private readonly UrlContract _contract;

        public ValidateUrlContractLogic(UrlContract contract) => _contract = contract;

        public override ResultContract Response(IActionCenterConsumer actionCenter) {
            if (!Uri.TryCreate(_contract.Url, UriKind.Absolute, out var url)) return Failed($"Invalid URL '{_contract.Url}'");

            return UrlLookup.Lookup(url) == null ? Failed($"Host '{url.Host}' cannot be resolved") : Done();
        }
    }
}
