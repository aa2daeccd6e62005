namespace Shared.Client.Resources
{
    /// <summary>
    /// Messages shown to the user.
    /// </summary>
    public static class DisplayMessages
    {
        public static string ApiIncompatibleError => "This version of EvsaTix SDP is not compatible with the controller. Please update EvsaTix SDP.";
        public static string CertificateFailed => "Certificate authentication failed.";
        public static string ControllerConnectionError => "Could not connect to the controller. Please check your network connection.";
        public static string DefaultOnBoardingOtpPushMessage => "Please confirm the sign-in on your registered device.";
        public static string InternalError => "An internal error occurred. Please try again.";
        public static string InvalidCertificateError => "The certificate of the controller is not valid.";
        public static string InvalidIdentityProvider => "The selected identity provider is not available.";
        public static string InvalidPassword => "Invalid username or password.";
        public static string LicenseError => "No valid license is available. Please contact your administrator.";
        public static string LoginFailed => "Sign-in failed.";
        public static string NoEntitlementToken => "You are not entitled to any site.";
        public static string NotAController => "The given address is not an EvsaTix SDP controller.";
        public static string OnBoardingFailedError => "On-boarding of this device failed.";
        public static string OnBoardingRequired => "This device must be on-boarded again. Please sign in.";
        public static string PleaseContactYourAdministrator => "Please contact your administrator.";
        public static string SamlFailed => "SAML authentication failed.";
    }
}
