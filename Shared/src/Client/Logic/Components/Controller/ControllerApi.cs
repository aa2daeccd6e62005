/*
 * Wraps a ControllerCoreApi together with the client's secure storage, certificate provider, token
 * provider and untrusted-claims handler, so that each controller round trip also updates local
 * state. Authentication results go through HandlePostAuthentication, which stores any new
 * on-boarding cookie, replaces the claims token, updates the DNS and FIPS settings and starts the
 * device-claims update. Later calls send the claims token stored there: entitlement retrieval, VPN
 * certificate retrieval, and the OTP and password validations. CleanUp resets the core API, the
 * claims handler and the DNS and FIPS settings. ReinitializeFetcher and MigrateNextCaCertificate
 * give the core API a controller URL and CA certificate.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;
using Shared.Http;
using Shared.Utility.Json;
using System;
using System.IO;
using System.Linq;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerApi : IRemedyActionHandler
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        /// <summary>
        /// Device information used to derive on-boarding cookie keys and sent with claims-token
        /// requests.
        /// </summary>
        private readonly DeviceInfo _deviceInfo;

        public ControllerCoreApi CoreApi { get; }

        /// <summary>
        /// ValidateOtp and ValidateEnterPassword check this before they contact the controller.
        /// </summary>
        public bool IsInitialized => CoreApi.IsInitialized;
        /// <summary>
        /// FipsEnabled, DnsSettings and InactivityTimeoutMinutes are set from the latest
        /// authentication response. CleanUp resets the first two but leaves
        /// InactivityTimeoutMinutes unchanged.
        /// </summary>
        public bool FipsEnabled { get; private set; }
        public DnsSettings DnsSettings { get; private set; }
        public int InactivityTimeoutMinutes { get; private set; }
        public event FipsEnabledConfigUpdated OnFipsEnabledChanged;
        public event DnsSettingsChanged OnDnsSettingsChanged;

        public ControllerApi(ISecureStorage secureStorage, ICertificateProvider certificateProvider, ITokenProvider tokenProvider, IUntrustedClaimsHandler untrustedClaimsHandler, DeviceInfo deviceInfo, int connectionTimeout)
        {
            // The core API is created with only the connection timeout. The controller URL and CA
            // certificate are supplied later through ReinitializeFetcher or
            // MigrateNextCaCertificate.
            CoreApi = new ControllerCoreApi(connectionTimeout);
            _secureStorage = secureStorage;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _deviceInfo = deviceInfo;
        }

        public void CleanUp()
        {
            CoreApi.CleanUp();
            _untrustedClaimsHandler.CleanUp();
            // CleanUp raises neither change event. Because the settings are reset here, the next
            // authentication compares against the default DnsSettings and against FIPS off. For
            // example, a later response with FIPS on raises OnFipsEnabledChanged again.
            DnsSettings = default(DnsSettings);
            FipsEnabled = false;
        }

        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion)
        {
            // Passes whichever CA certificate the provider holds at call time, so after
            // MigrateNextCaCertificate it uses the migrated certificate.
            CoreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public IdentityProvider FindIdentityProviderByName(string name)
        {
            // Filters the provider list obtained from CoreApi locally, using an exact,
            // case-sensitive comparison of Name.
            return CoreApi.GetProviderNames().Find(idp => idp.Name == name);
        }


        /// <summary>
        /// Unlike FindIdentityProviderByName, this method and FetchIdentityProviderById leave the
        /// lookup to CoreApi.
        /// </summary>
        public IdentityProvider FetchIdentityProviderByDisplayName(string name)
        {
            return CoreApi.GetIdentityProviderByDisplayName(name);
        }

        public IdentityProvider FetchIdentityProviderById(Guid id)
        {
            return CoreApi.GetIdentityProviderById(id);
        }

        public PostAuthenticationResponse UpdateClaimsToken(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // The key is built from the CA certificate, the provider and the device. When it is
            // null, no cookie is looked up, and HandlePostAuthentication derives a key from the
            // username in the returned claims token instead.
            var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, provider, _deviceInfo);
            string cookie = null;
            if (onBoardingKey != null)
            {
                Log.Info("Fetching on-boarding cookie for '" + onBoardingKey + "' from secure storage.");
                cookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                if (string.IsNullOrEmpty(cookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    // An empty stored value is turned into null, so the core API receives either a
                    // real cookie or null.
                    cookie = null;
                }
                else
                {
                    Log.Info("On-boarding cookie available for '" + onBoardingKey + "'.");
                }
            }

            var authResponse = CoreApi.GetClaimsToken(provider, _deviceInfo, _tokenProvider.ClaimsToken, cookie);
            // The key is passed on so that a cookie returned by the controller is stored under the
            // same key it was looked up with.
            var response = HandlePostAuthentication(authResponse, onBoardingKey);
            // The provider's token is discarded only after HandlePostAuthentication returns. If
            // either call throws, this line is not reached.
            provider.DiscardToken();

            return response;
        }

        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");
            // Sends the current claims token together with the untrusted claims token held by the
            // claims handler.
            var data = CoreApi.Authorize(_tokenProvider.ClaimsToken, _untrustedClaimsHandler.UntrustedClaimsToken);

            // The authorization data is stored only when at least one token came back. With zero
            // tokens, the previously stored data is kept, yet the empty result is still returned
            // to the caller.
            if (data.Tokens.Count > 0)
            {
                Log.Info($"{data.Tokens.Count} new entitlement token(s) retrieved.");
                foreach (var siteEntitlements in data.SiteEntitlements)
                {
                    Log.Info("Entitlements for '" +
                             siteEntitlements.Name +
                             "': " +
                             string.Join(", ", siteEntitlements.Entitlements.Select(e => e.Name)));
                }

                _tokenProvider.AuthorizationData = data;
            }

            return data;
        }

        public bool UpdateVpnCertificate(ControllerUrl controllerUrl)
        {
            Log.Info("Retrieving VPN certificate.");

            // Uses the null-conditional operator so that a missing claims token is treated like an
            // empty distinguished name.
            var distinguishedName = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(distinguishedName))
            {
                // Without a distinguished name, the claims token is marked expired and the
                // controller is not contacted.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate(controllerUrl))
            {
                Log.Warn($"RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        private bool RetrieveVpnCertificate(ControllerUrl controllerUrl)
        {
            // Dereferences the claims token directly. This is safe to reach only through
            // UpdateVpnCertificate, whose check above guarantees the token and its name are
            // present.
            var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            var certificateStorageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, distinguishedName);
            return _certificateProvider.RetrieveVpnCertificate(CoreApi, _tokenProvider.ClaimsToken, _secureStorage, certificateStorageName);
        }

        public PostAuthenticationResponse HandlePostAuthentication(AuthenticationResponse authenticationResponse, string onBoardingKey)
        {
            // When the caller passes no key, one is derived from the username in the returned
            // claims token, not from the provider. If that also gives null, a returned cookie is
            // not stored.
            onBoardingKey = onBoardingKey ?? ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, authenticationResponse.ClaimsToken.Info.Username, _deviceInfo);

            var response = new PostAuthenticationResponse();
            // A response without a cookie leaves any previously stored cookie untouched.
            if (authenticationResponse.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationResponse.OnBoardingCookie);
            }

            if (authenticationResponse.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                response.PasswordWarning = authenticationResponse.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationResponse.ClaimsToken.Info}], On-demand Claims: [{authenticationResponse.OnDemandClaims.ToArrayString()}], " +
                     $"Device Scripts: [{authenticationResponse.DeviceScriptChecksums.ToArrayString()}]");
            // Order of steps: the claims token is stored first, then the DNS and FIPS settings and
            // the inactivity timeout are updated, then the device-claims update starts.
            _tokenProvider.ClaimsToken = authenticationResponse.ClaimsToken;
            UpdateDnsSettings(authenticationResponse);
            UpdateFipsSettings(authenticationResponse.FipsEnabled);
            // Overwritten on every authentication, with no change event.
            InactivityTimeoutMinutes = authenticationResponse.InactivityTimeoutMinutes;

            _untrustedClaimsHandler.RunDeviceClaimsUpdate(authenticationResponse.OnDemandClaims,
                                                          authenticationResponse.DeviceScriptChecksums,
                                                          scriptsToDownload => CoreApi.DownloadScripts(authenticationResponse.ClaimsToken,
                                                                                                       scriptsToDownload));
            // The response carries only the password warning, which stays null when the controller
            // sent none.
            return response;
        }

        public bool MigrateNextCaCertificate(ControllerUrl controllerUrl)
        {
            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");
            // Tries the next CA certificate stored for this host. Returns false when there is
            // none, or true after switching the core API, the storage and the provider to that
            // certificate.
            var caCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);

            if (caCertificate == null)
            {
                // With no certificate left, the forced update is set to NoUpdate before returning
                // false.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            CoreApi.Initialize(controllerUrl, caCertificate);

            Log.Info("Next CA certificate is in use. Migrating storage.");
            // The old prefix must be computed before the provider's CA certificate is replaced
            // below. Otherwise both prefixes would come from the new certificate and the migration
            // would not move anything.
            var oldDistinguishedNamePrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            var newDistinguishedNamePrefix = ControllerOnBoarding.GetOnBoardingPrefix(caCertificate);
            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, oldDistinguishedNamePrefix, newDistinguishedNamePrefix);

            _certificateProvider.CaCertificate = caCertificate;
            // After a successful switch, the forced update is set to VpnCert. This contrasts with
            // NoUpdate on the failure path.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return true;
        }

        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;

            try
            {
                // A password is sent only when the provider is a CredentialProvider; any other
                // provider sends null.
                otpSeed = CoreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId, (identityProvider as CredentialProvider)?.Credentials.Password);
                // Returns true only when the controller returned a seed. On an IO or HTTP failure,
                // otpSeed stays null and false is returned. Other exceptions propagate.
                return otpSeed != null;
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller during OTP initialization has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(ControllerUrl controllerUrl, DeviceInfo deviceInfo, IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");

            try
            {
                // Unlike InitializeOtpSeed, failures here throw ErrorMessageException.
                // controllerUrl is used only in log messages, and the deviceInfo argument is used
                // instead of the stored device info.
                return CoreApi.InitializeOnBoardingOtpSeed(provider, deviceInfo);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{controllerUrl}' during on-boarding OTP seed initialization has failed. Reason: {e.Message}");

                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error($"Request to controller '{controllerUrl}' during on-boarding OTP initialization has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");

                // The IO path shows the raw exception message, while an HTTP rejection is replaced
                // by the generic internal-error text.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!CoreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // When SendPassword is set, the OTP field carries the credential provider's password.
            // For any other provider it carries the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                var claimsToken = CoreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                // canceled is read only after the controller call returns. A token obtained after
                // the user canceled is dropped, and the stored token is kept.
                if (canceled)
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + " but the OTP was canceled by user, so discarding it.");
                    return;
                }

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = claimsToken;
                }
                else
                {
                    throw new ErrorMessageException(DisplayMessages.InternalError);
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string message = null;
                if (e.StatusCode == 401)
                {
                    // Only a 401 body is parsed as a controller error. Its message is attached to
                    // whichever exception is thrown below; other statuses leave it null.
                    var error = Serializer.ToObject<ControllerErrorContract>(e.Body);
                    message = error.Message;
                }

                // With a non-null State, a 401 or 500 throws RadiusReinitializeException without
                // logging. For example, State set with HTTP 500 throws it with a null message,
                // while State null with HTTP 401 falls through to ErrorMessageException.
                if (info.State != null && (e.StatusCode == 401 || e.StatusCode == 500))
                {
                    throw new RadiusReinitializeException(e, message);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");

                var isHttpErrorInvalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);

                // The display text depends on the push and FIDO2 flags and on whether the status
                // counts as invalid input.
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, isHttpErrorInvalidInput), message);
            }
        }

        /// <summary>
        /// Reports failures through errorMessage and a false return instead of throwing for IO or
        /// HTTP errors. Returns true only after a non-null claims token has been stored.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");
            errorMessage = null;

            if (!CoreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var claimsToken = CoreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with Password for " + info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }

                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");

                var displayMessage = DisplayMessages.InternalError;
                // For invalid-input statuses, the message depends on the credential that was sent,
                // checked in order: SAML token, then signed data, then password. For example, a
                // request carrying both a SAML token and signed data yields SamlFailed. Any other
                // status gives InternalError.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        displayMessage = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null) //certificate
                    {
                        displayMessage = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        displayMessage = DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(displayMessage);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during Password authentication has failed. Reason: " + e.Message);
                // The raw IO exception message is used as the display message.
                errorMessage = new ErrorMessage(e.Message);
            }

            return false;
        }

        private void UpdateDnsSettings(AuthenticationResponse authenticationResponse)
        {
            var dnsSettings = new DnsSettings(authenticationResponse.DnsServers, authenticationResponse.DnsSearchDomains, authenticationResponse.BlockLocalDnsRequests);
            // Settings are replaced and the event is raised only when Equals reports a difference,
            // so repeated identical responses raise no event.
            if (!DnsSettings.Equals(dnsSettings))
            {
                DnsSettings = dnsSettings;
                OnDnsSettingsChanged?.Invoke();
            }
        }

        private void UpdateFipsSettings(bool fipsEnabled)
        {
            Log.Debug(fipsEnabled.ToString());
            // The event receives the new value and fires only on a change. For example, false then
            // true fires once with true, and a second true fires nothing.
            if (FipsEnabled != fipsEnabled)
            {
                FipsEnabled = fipsEnabled;
                OnFipsEnabledChanged?.Invoke(fipsEnabled);
            }
        }
    }

    public static class ControllerCertificate
    {
        public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
        {
            // Joins the name and host with "@": distinguished name D and host H give "D@H". VPN
            // certificates are therefore stored separately per user and controller host.
            return distinguishedName + "@" + controllerUrl.Url.Host;
        }
    }
}
