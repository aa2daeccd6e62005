namespace Shared.Client.Logic.Components.UserAction.Types.Otp {
    /// <summary>
    /// This is a struct, so setting Otp on a copy leaves the original unchanged.
    /// </summary>
    public struct OtpRequestInformation {
        public RemedyProperties RemedyProperties { get; }
        public string Otp { get; set; }
        public string State { get; }
        public int Timeout { get; }
        public bool Push { get; }
        public bool FIDO2 { get; }
        public bool SendPassword { get; }

        public OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state, int timeout, bool push, bool fido2, bool sendPassword) {
            RemedyProperties = remedyProperties;
            Otp = otp;
            State = state;
            Timeout = timeout;
            Push = push;
            FIDO2 = fido2;
            SendPassword = sendPassword;
        }

        /// <summary>
        /// Otp, Push, FIDO2 and SendPassword are left out of the text.
        /// </summary>
        override public string ToString() => $"RemedyProperties: '{RemedyProperties}', State: '{State}', Timeout: '{Timeout}'";
    }
}
