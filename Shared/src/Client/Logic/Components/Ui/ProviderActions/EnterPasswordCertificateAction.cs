using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    public class EnterPasswordCertificateAction : UserAction {
        public RemedyProperties RemedyProperties { get; }
        /// <summary>
        /// The function is stored here, not invoked.
        /// </summary>
        public System.Func<SignedData> CreateSignedDataFunction { get; }

        /// <summary>
        /// remedyProperties must be non-null because DisplayName is read in the base call.
        /// </summary>
        public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, System.Func<SignedData> createSignedDataFunction) : base(id, message, remedyProperties.DisplayName) {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public override string Type => "enterPasswordCertificate";
    }
}
