using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Names the on-boarding cookies in the secure storage: "CA fingerprint/username@device".
    /// </summary>
    public static class ControllerOnBoarding
    {
        public static string GetOnBoardingPrefix(string caCertificate)
        {
            return caCertificate == null ? null : OpenSslProvider.GetCertificateFingerprintSha256(caCertificate) + "/";
        }

        public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
        {
            return DistinguishedOnBoardingCookieKey(caCertificate, (provider as CredentialProvider)?.Credentials?.Username, deviceInfo);
        }

        public static string DistinguishedOnBoardingCookieKey(string caCertificate, string username, DeviceInfo deviceInfo)
        {
            if (caCertificate == null || string.IsNullOrEmpty(username))
            {
                return null;
            }

            return GetOnBoardingPrefix(caCertificate) + username.ToLowerInvariant() + "@" + deviceInfo.DeviceId;
        }
    }
}
