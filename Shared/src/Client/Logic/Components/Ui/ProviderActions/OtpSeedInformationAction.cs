namespace Shared.Client.Logic.Components.Ui.ProviderActions {
    /// <summary>Shows the seed of a new OTP authenticator before the user enters the first code.</summary>
    public class OtpSeedInformationAction : UserAction {
        public string Secret { get; }
        public string Barcode { get; }
        public string OtpAuthUrl { get; }

        public OtpSeedInformationAction(string message, string secret, string barcode, string otpAuthUrl)
            : base(System.Guid.NewGuid().ToString(), message, null) {
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
        }

        public override string Type => "otpSeedInformation";
    }
}
