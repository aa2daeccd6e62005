namespace Shared.Client.Logic.Components.Controller.Const
{
    /// <summary>
    /// REST paths of the controller, relative to its URL.
    /// </summary>
    public static class ControllerPaths
    {
        public const string CaCertificate = "api/v1/certificates/ca";
        public const string NextCaCertificate = "api/v1/certificates/ca/next";
        public const string VpnCertificate = "api/v1/certificates/vpn";
        public const string IdentityProviders = "api/v1/identity-providers";
        public const string Authentication = "api/v1/authentication";
        public const string RefreshAuthentication = "api/v1/authentication/refresh";
        public const string OtpAuthentication = "api/v1/authentication/otp";
        public const string PasswordAuthentication = "api/v1/authentication/password";
        public const string OnBoardingOtpSeed = "api/v1/authentication/otp-seed";
        public const string OtpSeed = "api/v1/otp-seed";
        public const string Authorization = "api/v1/authorization";
        public const string DeviceScripts = "api/v1/device-scripts";
    }
}
