using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using Shared.Utility.Json;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Processes login related operations to the controller.
    /// </summary>
    public class ControllerLoginApi : IControllerLoginApi
    {
        /// <summary>
        /// These are null until InitializeController and Login set them, and CleanUp resets both.
        /// IsOperationValid and IsControllerInitialized rely on them.
        /// </summary>
        private ControllerUrl _controllerUrl;
        private IdentityProvider _identityProvider;

        private readonly ControllerApi _controllerApi;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly DeviceInfo _deviceInfo;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="controllerApi">Api to access and update data of the controller.</param>
        /// <param name="certificateProvider">Key store to fetch and store the certificate of the controller.</param>
        /// <param name="secureStorage">Secure storage.</param>
        /// <param name="tokenProvider">Json Web Token provider.</param>
        /// <param name="deviceInfo">Singleton containing device information.</param>
        public ControllerLoginApi(
            ControllerApi controllerApi,
            ICertificateProvider certificateProvider,
            ISecureStorage secureStorage,
            ITokenProvider tokenProvider,
            DeviceInfo deviceInfo
        )
        {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _deviceInfo = deviceInfo;
        }

        /// <summary>
        /// Clean up tokens.
        /// </summary>
        private void CleanLoginTokens()
        {
            // This clears the claims token and authorization data on the token provider and the
            // certificate provider's login tokens. Every handled failure in Login calls it.
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }
        
        /// <summary>
        /// URL and Identity provider should not be null only after calling the InitializeControllerLoginApi.
        /// </summary>
        private void IsOperationValid(bool checkAll = false)
        {
            // Without a URL every guarded operation throws InvalidOperationException. When
            // checkAll is true, the identity provider must also be set.
            if (_controllerUrl == null)
            {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll)
            {
                return;
            }

            if (_identityProvider == null)
            {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Returns if controller login api is initialized.
        /// </summary>
        /// <returns>True if controller login api is initialized.</returns>
        public bool IsControllerInitialized()
        {
            // The controller API must also report itself initialized, not just the two fields
            // here.
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }

        /// <summary>
        /// Gets the controller information for the controller login api.
        /// </summary>
        /// <param name="controllerUrl">URL of the controller.</param>
        /// <param name="caFingerprint">Controller CA Fingerprint.</param>
        /// <param name="identityProviderName">Requested identity provider.</param>
        /// <param name="identityProvider">Chosen identity provider.</param>
        /// <param name="newCertificate">
        /// New CA certificate to be displayed. It will be null if we already have the CA certificate.
        /// </param>
        /// <exception cref="ErrorMessageException">
        /// URL is not a controller.
        /// URL is incompatible with the client.
        /// SSL certificate is not proper even with the next CA.
        /// CA fingerprint does not match.
        /// Identity provider is not found.
        /// </exception>
        public void InitializeController(
            ControllerUrl controllerUrl,
            string caFingerprint,
            string identityProviderName,
            out IdentityProvider identityProvider,
            out string newCertificate)
        {
            // SetNewController must run first. It stores the URL and initializes the core API that
            // FetchIdentityProvider uses.
            SetNewController(controllerUrl, out newCertificate);

            // The fingerprint is only checked when a new CA certificate was retrieved. A CA that
            // is already stored, or one reached through migration, is not compared against
            // caFingerprint.
            if (newCertificate != null)
            {
                var fingerprint = OpenSslProvider.GetCertificateFingerprintSha256(newCertificate);
                // This is an exact, case-sensitive string comparison, so caFingerprint must be in
                // the same format that GetCertificateFingerprintSha256 produces.
                if (fingerprint != caFingerprint)
                {
                    Log.Info("CA fingerprint does not match the one from the URL.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
                Log.Info("CA fingerprint verified.");
            }

            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info("Identity Provider " + identityProviderName + " found.");
        }

        /// <summary>
        /// Sets the new controller and qualifies if it can be used.
        /// </summary>
        /// <param name="controllerUrl">URL of the controller.</param>
        /// <param name="newCertificate">New CA certificate to be displayed. Null if we already have the CA certificate.</param>
        /// <exception cref="ErrorMessageException">
        /// URL is not a controller.
        /// SSL certificate is not proper even with the next CA.
        /// URL is incompatible with the client.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Safety")]
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
        {
            // This is assigned before any network call, so it stays set to this URL even when the
            // method throws.
            _controllerUrl = controllerUrl;

            Log.Debug($"HostInfo '{controllerUrl}'");

            try
            {
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi.CoreApi, _secureStorage);
                try
                {
                    // A null newCertificate means a CA is already stored, so the stored
                    // CaCertificate is used to initialize the core API.
                    _controllerApi.CoreApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException)
                {
                    // If we have already stored a CA, try migrating to the new CA.
                    newCertificate = null;
                    // The new certificate is cleared so the caller skips the fingerprint check,
                    // since migration replaces the CA instead. A failed migration becomes an
                    // invalid-certificate message that the outer handlers do not catch again.
                    if (!_controllerApi.MigrateNextCaCertificate(controllerUrl))
                    {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e)
            {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                // This is reached when RetrieveCaCertificate or the CA migration itself throws
                // CertificateInvalidException. A failure from Initialize is handled by the inner
                // catch.
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e)
            {
                // A status below 500 means the host answered but rejected the request, which is
                // reported as not being a controller. Statuses of 500 and above are reported as an
                // internal error.
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error(
                    $"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                // The I/O message is shown to the user as it is.
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Fetches the corresponding identity provider. At first, fetch The identity providers container JSON and look for the identity provider name.
        /// If it does not exists, using that name, look for its display name in the array of the identity providers.
        /// </summary>
        /// <param name="identityProviderName">Identity Provider or Realm name.</param>
        /// <returns>Identity Provider for authentication.</returns>
        /// <exception cref="ErrorMessageException">
        /// URL is not a controller.
        /// Identity provider is not found.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Safety")]
        private IdentityProvider FetchIdentityProvider(string identityProviderName)
        {
            try
            {
                // Find identity provider by its 'name'.
                var identityProvider = _controllerApi.FindIdentityProviderByName(identityProviderName);
                // The lookup by name runs first and the lookup by display name is the fallback.
                // Only when both return null is the provider reported as invalid. That
                // ErrorMessageException is not caught by the HttpException handler below.
                if (identityProvider == null)
                {
                    // Find identity provider by its 'display name'.
                    identityProvider = _controllerApi.FetchIdentityProviderByDisplayName(identityProviderName);
                    if (identityProvider == null)
                    {
                        Log.Info("Identity Provider " + identityProviderName + " could not be found.");
                        throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                    }
                }
                return identityProvider;
            }
            catch (HttpException e)
            {
                if (e.StatusCode < 500)
                {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }
                Log.Error(
                    $"Request to controller '{_controllerUrl}' during provider name retrieval." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Login to the controller. Claims token should successfully be fetched and the vpn certificate updated.
        /// </summary>
        /// <param name="loginData">Defines the options for the user selected identity provider.</param>
        /// <param name="displayMessages">Display messages for alert if the token was invalid.</param>
        /// <exception cref="ErrorMessageException">
        /// Client failed to authenticate with the controller.
        /// Controller returned an error for authentication or token request.
        /// Controller returned invalid content.
        /// Controller had an internal error.
        /// Request to controller was rejected.
        /// URL is incompatible with the client.
        /// License is out of date.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Safety")]
        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
        {
            // Login only needs the URL. The identity provider comes from loginData here, and the
            // later steps that check all fields depend on it.
            IsOperationValid();
            _identityProvider = loginData.IdentityProvider;
            Log.Info($"Logging in using '{_identityProvider.Name}'.");
            try
            {
                // Claims token, entitlement tokens and VPN certificate are fetched in this order,
                // and each step runs only if the previous one returned. Every handled failure
                // below clears the login tokens before leaving.
                LoginController(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (ErrorMessageException)
            {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (HttpSeeOtherException e)
            {
                // Identity provider which is other than LDAP has redirection
                Log.Info("Redirection to an external identity provider is received. URL: " + e.Location);
                // The redirect location is handed to the identity provider before tokens are
                // cleared and the exception is rethrown. This lets the caller continue with the
                // external provider.
                _identityProvider.SeeOther(e.Location);
                CleanLoginTokens();
                throw;
            }
            catch (OnBoardingOtpException)
            {
                // The rethrown exception carries the OTP message and username that
                // LoginControllerOnBoarding read from the controller's 412 response.
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                // The certificate exception message becomes the user-facing text.
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Login to the controller with OTP. Claims token should successfully be fetched and the vpn certificate updated.
        /// </summary>
        /// <param name="loginData">Defines the options for the user selected identity provider.</param>
        /// <param name="otp">Entered OTP by the user.</param>
        /// <param name="canceled">Flag to pass if the user canceled but device recognition was successful during On-boarding.</param>
        /// <exception cref="ErrorMessageException">
        /// Client failed to authenticate with the controller.
        /// Controller returned an error for authentication or token request.
        /// Controller returned invalid content.
        /// Controller had an internal error.
        /// Request to controller was rejected.
        /// URL is incompatible with the client.
        /// License is out of date.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Safety")]
        public void LoginWithOnBoardingOtp(LoginData loginData, string otp, ref bool canceled)
        {
            // Both the URL and the identity provider are required, so _identityProvider must
            // already be set by a prior Login.
            IsOperationValid(true);

            try
            {
                LoginControllerOnBoarding(loginData.OnBoardingOtpSeed, otp, ref canceled);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                // Unlike Login, this path does not clear the login tokens before rethrowing.
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Authenticates the user credentials to the VPN controller in an async manner.
        /// </summary>
        /// <param name="loginData">User's UI input data used for authentication.</param>
        /// <param name="authenticationDisplayMessage">Display message object for error or any notifications with placeholders.</param>
        /// <exception cref="ErrorMessageException">
        /// Client failed to authenticate with the controller.
        /// Controller returned an error for authentication or token request.
        /// Controller returned invalid content.
        /// Controller had an internal error.
        /// Request to controller was rejected.
        /// On-boarding failed on the controller.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Safety")]
        private void LoginController(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
        {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);
            // Authentication starts with the certificate provider's login tokens cleared.
            _certificateProvider.CleanLoginTokens();

            try
            {
                var postAuthenticationResponse = _controllerApi.UpdateClaimsToken(loginData.IdentityProvider);

                // The warning will be shown later if the user had canceled 2FA.
                if (postAuthenticationResponse.PasswordWarning != null)
                {
                    // The password warning is queued in Consumables instead of being shown here.
                    loginData.Consumables.Add(
                        new PasswordWarningConsumable(
                            postAuthenticationResponse.PasswordWarning.Message,
                            postAuthenticationResponse.PasswordWarning.Expires));
                }
            }
            catch (CertificateInvalidException)
            {
                // If we have already stored a CA, try migrating to the new CA.
                if (!_controllerApi.MigrateNextCaCertificate(_controllerUrl))
                {
                    // A bare throw rethrows the original CertificateInvalidException, which Login
                    // maps to a user message.
                    throw;
                }
                // The claims token request is retried once after migrating. Its response is not
                // checked for a password warning, and a second certificate failure is not caught
                // in this method.
                _controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
            }
            catch (HttpSeeOtherException)
            {
                // This is caught ahead of the generic handlers so the redirect reaches Login
                // unchanged.
                throw;
            }
            catch (HttpNotAcceptableException e)
            {
                // HTTP 406 means the API version is incompatible. Login maps this to
                // ApiIncompatibleError.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException)
            {
                Log.Warn($"Authentication to '{_controllerUrl}' failed on first login.");
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e)
            {
                // HTTP 412 is used when we have a special case.
                // Fow now, it works only for the On-boarding.
                var content = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
                // If an OTP is required, Login is interrupted with the OTP prompt data. Otherwise
                // the 412 response means on-boarding failed.
                if (content.OtpRequired)
                {
                    throw new OnBoardingOtpException
                    {
                        OtpMessage = content.OtpMessage,
                        Username = content.Username
                    };
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + content.Message);
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e)
            {
                Log.Error(
                    $"Request to controller '{_controllerUrl}' during login has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e)
            {
                // The argument error text is appended in parentheses after the administrator
                // message.
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + $" ({e.Message})");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Sends the OTP seed along with the authentication data.
        /// </summary>
        /// <param name="seed">Identifier of the user.</param>
        /// <param name="otp">On-boarding OTP.</param>
        /// <param name="canceled">Flag to pass if the user canceled but device recognition was successful.</param>
        /// <exception cref="ErrorMessageException">
        /// Connection to controller timed out.
        /// Request to controller was rejected.
        /// Input token is invalid.
        /// On boarding has failed.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Safety")]
        private void LoginControllerOnBoarding(IOtpSeed seed, string otp, ref bool canceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");
            try
            {
                // For a push OTP that asks for the password, the stored credential password
                // replaces the value the user entered. If the identity provider is not a
                // CredentialProvider, the entered value is sent as it is.
                if (seed is PushOtp pushOtp && pushOtp.SendPassword)
                {
                    var credentialProvider = _identityProvider as CredentialProvider;
                    if (credentialProvider != null)
                    {
                        otp = credentialProvider.Credentials.Password;
                    }
                }

                // The RADIUS state is only set for a RadiusChallenge seed, and the timeout is 0
                // for any seed that is not an OtpSeedWithTimeout. Both are passed to the
                // controller unchanged.
                var oldState = (seed as RadiusChallenge)?.State;
                var timeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0;

                var authResponse = _controllerApi.CoreApi.OnBoardWithOtp(
                    _identityProvider, _deviceInfo, otp, oldState, timeout);

                // If the user had canceled but device recognition was successful, just store the on-boarding cookie and do not proceed.
                var onBoardingCookieKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(
                    _certificateProvider.CaCertificate, _identityProvider, _deviceInfo);

                // The cookie-only path needs both the cancel flag and a non-null cookie key. With
                // a null key, a canceled attempt still goes through full post-authentication
                // below.
                if (canceled && onBoardingCookieKey != null)
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled" +
                        " the OTP. Discarding the authentication response but storing the on-boarding cookie.");
                    // This return skips HandlePostAuthentication and DiscardToken, so the identity
                    // provider keeps its token on this path.
                    _secureStorage.StoreOnBoardingCookie(onBoardingCookieKey, authResponse.OnBoardingCookie);
                    return;
                }

                // Otherwise, we proceed to login if the user had canceled but device recognition was not done.
                Log.Info("Successfully on-boarded with OTP.");
                _controllerApi.HandlePostAuthentication(authResponse, onBoardingCookieKey);
                // The token is discarded only after HandlePostAuthentication returns. If that call
                // throws, the token stays on the identity provider.
                _identityProvider.DiscardToken(); // Otp is used once. The token cannot be reused.
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP authentication" +
                    " has failed. Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e) when (((e is HttpPreconditionFailedException) == false))
            {
                // 401 is invalid token for all cases except OTP.
                string message = null;
                // The exception filter above lets HTTP 412 bypass this handler and reach the
                // caller unchanged. Only a 401 body is parsed for a controller message; for any
                // other status the message stays null.
                if (e.StatusCode == 401)
                {
                    message = Serializer.ToObject<ControllerErrorContract>(e.Body).Message;
                }

                // NOTE: User has not been authenticated at this stage. OTP is used only to verify him/her.
                if (!string.IsNullOrEmpty((seed as RadiusChallenge)?.State))
                {
                    // During a RADIUS challenge that carries a state, 401 and 500 become a
                    // RadiusReinitializeException so the challenge can be restarted. Other codes
                    // fall through to the generic OTP error.
                    if (e.StatusCode == 401 || e.StatusCode == 500)
                    {
                        throw new Controller.Exceptions.RadiusReinitializeException(e, message);
                    }
                }
                
                Log.Error("Request to controller during on-boarding OTP authentication" +
                    " has been rejected." + $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                // The status code marks whether the input was invalid. Together with the seed kind
                // (push or FIDO2), it selects the OTP error text shown to the user.
                var invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(
                    (seed is PushOtp), (seed is FIDO2Otp), invalidInput), message);
            }
            catch (ArgumentException e)
            {
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + $" ({e.Message})");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Performs auth call chain to revalidate the entitlement on controller login API.
        /// At first, this retrieves the claim entitlement token, then the list of VPN Config tokens.
        /// </summary>
        /// <param name="loginData">Defines the options for the user selected identity provider.</param>
        /// <exception cref="ErrorMessageException">
        /// Controller had an internal error.
        /// Request to controller was rejected.
        /// Entitlement token is invalid.
        /// No entitlement token or VPN configuration is available for this user.
        /// Connection to controller timed out.
        /// Controller returned invalid content.
        /// License is out of date.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Safety")]
        private void RetrieveEntitlementToken(LoginData loginData)
        {
            IsOperationValid(true);
            try
            {
                Log.Info("Getting entitlement tokens for the first time.");
                // The returned authorization is used for the token count and the message of the
                // day.
                var authorization = _controllerApi.UpdateEntitlementTokens();
                // An empty token list counts as a failed login. The message of the day is only
                // read when at least one token came back.
                if (authorization.Tokens.Count > 0)
                {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    ParseMotd(loginData, authorization);
                }
                else
                {
                    // Entitlement is required to finish login, so no tokens ends the login with
                    // NoEntitlementToken.
                    Log.Info("No entitlement token could be retrieved during login.");
                    throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
                }
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpLicenseException)
            {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                // The license error is caught before the general HttpException handler so that it
                // gets its own message.
                throw new ErrorMessageException(DisplayMessages.LicenseError);
            }
            catch (HttpException e)
            {
                Log.Error(
                    $"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                // The HTTP exception message becomes the user-facing text.
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Parse 'message of the day' out of the token and add it to another collection of non-error consumables.
        /// </summary>
        /// <param name="loginData">Login data receiving the consumable.</param>
        /// <param name="authorizationData">Authorization data holding the message of the day.</param>
        private void ParseMotd(LoginData loginData, AuthorizationData authorizationData)
        {
            // A null or empty message of the day adds nothing to the consumables.
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(authorizationData.MessageOfTheDay));
            }
        }

        /// <summary>
        /// Updates VPN token after login, since Cloak obscures the host after authentication.
        /// </summary>
        /// <exception cref="ErrorMessageException">
        /// Controller had an internal error.
        /// Request to controller was rejected.
        /// Vpn token is invalid.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Safety")]
        private void UpdateVpnToken()
        {
            IsOperationValid(true);

            try
            {
                Log.Info("Updating vpn certificate.");
                // A false return is treated as a failed login, the same as an exception.
                if (_controllerApi.UpdateVpnCertificate(_controllerUrl))
                {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                }
                else
                {
                    Log.Info("Vpn certificate could not be retrieved during login.");
                    // Failing to get a VPN certificate fails the whole login, and Login then
                    // clears the login tokens.
                    throw new ErrorMessageException(DisplayMessages.LoginFailed);
                }
            }
            catch (IOException e)
            {
                Log.Error(
                    $"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                    " Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error(
                    $"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                // The HTTP exception message becomes the user-facing text.
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Gets a new instance of an on-boarding OTP object.
        /// </summary>
        /// <returns>New instance of OTP object.</returns>
        public IOtpSeed InitializeOnBoardingOtpSeed()
        {
            // The current URL and identity provider are passed as they are, without the
            // IsOperationValid check.
            return _controllerApi.InitializeOnBoardingOtpSeed(
                _controllerUrl, _deviceInfo, _identityProvider);
        }

        /// <summary>
        /// Cleans up the login data and the controller state.
        /// </summary>
        public void CleanUp()
        {
            // After the fields are reset, IsControllerInitialized returns false and guarded
            // operations throw until InitializeController and Login run again.
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }
    }
}
