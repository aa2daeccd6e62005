/*
 * Runs the controller client's token and certificate upkeep as a state machine that advances on
 * each call to Process. Process does work only after its backoff timeout has expired, and each run
 * goes through InternalProcess in a fixed order. That order is: optional CA migration, picking a
 * token update step from the token provider's validity flags, API initialization, claims token
 * refresh or re-fetch, entitlement fetch, next CA check and VPN certificate update. The private
 * _tokenUpdateStatus carries progress between calls. Controller failures are caught in Process and
 * logged, switch the CA choice, or raise OnLogout; an HTTP 406 is rethrown as
 * ApiVersionIncompatibleException.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Openssl.Exceptions;
using System;
using System.IO;
using System.Security.Cryptography;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Controller.Const;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Controller
{
    public class ControllerLogic
    {
        /// <summary>
        /// Set to Working at the start of every Process call and to Idle only after a pass of
        /// InternalProcess completes without throwing; a call that returns early because the
        /// timeout has not expired leaves it at Working.
        /// </summary>
        public LogicStatus Status { get; private set; }

        /// <summary>
        /// Upper bound for consecutive IO or HTTP failures tolerated while an expired token is
        /// being renewed in non-service mode; the counter is reset to this value after any
        /// successful token call or a 401.
        /// </summary>
        private const int MaxTokenUpdateRetries = 5;
        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        /// <summary>
        /// Starts at NoUpdate, the first enum member, and keeps its value across Process calls so a
        /// multi-step renewal can continue on later passes.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus;
        private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        /// <summary>
        /// Shared by the claims and entitlement failure paths, so failures in both count against
        /// the same budget.
        /// </summary>
        private int _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
        /// <summary>
        /// True at construction and after every successful claims token update; cleared once the
        /// next CA certificate has been requested, so that request happens once per claims token.
        /// </summary>
        private bool _checkNextCaCertificate = true;
        private readonly Timeout _controllerTimeout;
        private readonly ControllerApi _controllerApi;
        /// <summary>
        /// When true, the retry-counting catch filters never match, so IO and HTTP failures during
        /// token updates propagate to Process and are only logged, without counting toward logout.
        /// </summary>
        private readonly bool _isService;

        public ControllerLogic(
            bool isService,
            ControllerUrl controllerUrl,
            IdentityProvider identityProvider,
            ControllerApi controllerApi,
            UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider
            )
        {
            _isService = isService;
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            Status = LogicStatus.Working;

            // Both validities start as Valid, so InternalProcess schedules no token update until a
            // validity is changed, for example by the CA migration step.
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;

            _controllerTimeout = TimeoutSettings.CreateBackoffTimeout();
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// Releases resources held by the controller API; the class does not otherwise call it.
        /// </summary>
        public void Dispose()
        {
            _controllerApi.CleanUp();
        }

        public void Process(Time currentTime)
        {
            Status = LogicStatus.Working;
            
            // The backoff timeout gates all work, so calling Process more often than the timeout
            // allows has no effect.
            if (!_controllerTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // The timeout is armed before the work, so a pass that throws leaves it in Normal
                // behavior, while a completed pass switches it to Inactive.
                _controllerTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
                InternalProcess(_controllerUrl, _identityProvider);
                _controllerTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                Status = LogicStatus.Idle;
            }
            catch (CertificateInvalidException exception)
            {
                // Alternates the CA choice across passes: the first rejection sets NextCaCert so
                // the next InternalProcess tries migrating to the next CA, and a rejection while
                // already on NextCaCert falls back to NoUpdate.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {exception.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else {
                    Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {exception.Message}");
                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }
            }
            catch (HttpNotAcceptableException exception)
            {
                // A 406 from the controller is the only case here that escapes to the caller,
                // wrapped as an API version incompatibility.
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
            catch (HttpPreconditionFailedException)
            {
                // A 412 means on-boarding is required, so the user is logged out instead of
                // retrying.
                Log.Info($"On-boarding failure during claims token renewal at '{_controllerUrl}'. Will logout.");
                OnLogout?.Invoke(false, new ErrorMessage(Client.Resources.DisplayMessages.OnBoardingRequired));
            }
            catch (HttpInternalServerError exception)
            {
                Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {exception.Message}");
            }
            catch (HttpException exception)
            {
                Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {exception.Message}");
            }
            catch (IOException exception)
            {
                Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {exception.Message}");
            }
            catch (FormatException exception)
            {
                Log.Error($"JSON parsing error. {exception}");
            }
        }

        /// <summary>
        /// Raised with false and an error message whenever the session cannot continue; the
        /// null-conditional calls make it safe to have no subscribers.
        /// </summary>
        public event LogoutDelegate OnLogout;

        private void InternalProcess(ControllerUrl controllerUrl, IdentityProvider selectedProvider)
        {
            // A successful migration to the next CA marks the claims token Expired, so the
            // validity step below schedules a new claims token in this same pass.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                if (_controllerApi.MigrateNextCaCertificate(controllerUrl))
                {
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                }
            }
            
            // A StartTokenRenewal set on an earlier pass is handed to the user action logic here;
            // until the callback sets UpdateClaimsToken, the status stays TokenRenewalOngoing,
            // which no Should check matches, so no token request is made.
            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;

                _userActionLifeCycleLogic.Consume(new TokenRenewalConsumable(() =>
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }));
            }

            // A new claims step is chosen only when no update is pending. NeedsRefresh leads to a
            // refresh; any other non-Valid value leads to a UI-driven renewal if the provider
            // requires it, or to a direct update. The UI renewal begins on the next pass because
            // the check above runs first.
            if (_tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
            {
                if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
                {
                    if (_tokenProvider.ClaimsTokenValidity == TokenValidity.NeedsRefresh)
                    {
                        _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                    }
                    else if (selectedProvider.RequireUiAction)
                    {
                        _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    }
                    else
                    {
                        _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                    }
                }
            }

            // Because the claims check runs first, entitlement renewal is scheduled only when no
            // claims work is pending.
            if (_tokenProvider.EntitlementTokensValidity != TokenValidity.Valid)
            {
                if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                }
            }

            // After (re)initializing the fetcher the pass ends, so the token steps run on a later
            // Process call once IsInitialized is true.
            if (ShouldInitialize())
            {
                Log.Info("Initializing controller client.");

                _controllerApi.ReinitializeFetcher(controllerUrl, ControllerCoreApi.ClientApiVersion);
                return;
            }
            else if (ShouldRefreshClaimsToken(_identityProvider))
            {
                Log.Info("Refreshing claims token.");
                try
                {
                    var claimsToken = _controllerApi.CoreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);

                    Log.Info($"Refresh succeeded. Claims Token: [{claimsToken.Info}]");

                    _tokenProvider.ClaimsToken = claimsToken;
                    _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                }
                catch (HttpNotFoundException)
                {
                    Log.Info("Controller doesn't support claims token refresh. Will get a new one.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (HttpUnauthorizedException)
                {
                    Log.Info("Controller didn't accept the claims token either. Will get a new one.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (HttpException httpException)
                {
                    Log.Warn("Unexpected HTTP response from the controller while refreshing the claims token. Reason: "
                        + httpException.Message);
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
            }

            if (ShouldUpdateClaimsToken(_identityProvider))
            {                
                try
                {
                    // On success the status moves to UpdateEntitlement, so the entitlement step
                    // below runs in this same pass, and the next CA check is re-enabled.
                    var postAuthenticationResponse = _controllerApi.UpdateClaimsToken(selectedProvider);
                    if (postAuthenticationResponse.PasswordWarning != null)
                    {
                        _userActionLifeCycleLogic.Consume(new PasswordWarningConsumable(
                            postAuthenticationResponse.PasswordWarning.Message,
                            postAuthenticationResponse.PasswordWarning.Expires));
                    }
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
                    _checkNextCaCertificate = true;
                    _userActionLifeCycleLogic.TokenRenewalResult(null);
                }
                catch (HttpUnauthorizedException)
                {
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    Log.Warn($"Authentication to '{controllerUrl}' failed while renewing claims token. Prompting user to re-authenticate.");
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(_identityProvider.AuthenticationFailureMessage));
                }
                catch (ArgumentException exception)
                {
                    Log.Warn("Claims token update failed. " + exception.Message);
                    OnLogout?.Invoke(false, new ErrorMessage($"{Shared.Client.Resources.DisplayMessages.PleaseContactYourAdministrator} ({exception.Message})"));
                    return;                    
                }
                catch (Exception exception) when (exception is CryptographicException || exception is HttpSeeOtherException)
                {
                    Log.Info($"Authentication to '{controllerUrl}' has been redirected to an external SAML provider while renewing claims token. Prompting user to re-authenticate.");
                    _tokenUpdateStatus = TokenUpdateStatus.StartTokenRenewal;
                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(exception.Message));
                }
                catch (Exception exception) when (!_isService &&
                                                  _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired &&
                                                  (exception is IOException || exception is HttpException))
                {
                    _tokenUpdateRetriesLeft--;

                    if (_tokenUpdateRetriesLeft <= 0)
                    {
                        Log.Info($"Claims token could not be updated after {MaxTokenUpdateRetries} retries. Logging out.");
                        OnLogout?.Invoke(false, new ErrorMessage(Client.Resources.DisplayMessages.ControllerConnectionError));
                    }
                    
                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(exception.Message));
                    throw;
                }
            }

            if (ShouldUpdateEntitlementToken())
            {
                try
                {
                    var entitlementTokensResponse =  _controllerApi.UpdateEntitlementTokens();
                    // An empty token list is treated as having no entitlement, which logs the user
                    // out.
                    if (entitlementTokensResponse.Tokens.Count == 0)
                    {
                        OnLogout?.Invoke(false, new ErrorMessage(Client.Resources.DisplayMessages.NoEntitlementToken));
                        return;
                    }

                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;

                    // The status is cleared only if it is still UpdateEntitlement, leaving any
                    // other pending step untouched.
                    if (_tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement)
                    {
                        _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                    }
                }
                catch (HttpUnauthorizedException)
                {
                    _tokenUpdateRetriesLeft = MaxTokenUpdateRetries;
                    Log.Info($"Entitlement token request to controller '{controllerUrl}' has been rejected. Claims token will be updated.");
                    _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                    _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
                }
                catch (Exception exception) when (!_isService &&
                                                  _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired &&
                                                  (exception is IOException || exception is HttpException))
                {
                    _tokenUpdateRetriesLeft--;

                    if (_tokenUpdateRetriesLeft <= 0)
                    {
                        Log.Info($"Entitlement token could not be renewed after {MaxTokenUpdateRetries} retries. Logging out.");
                        OnLogout?.Invoke(false, new ErrorMessage(Client.Resources.DisplayMessages.ControllerConnectionError));
                    }
                    throw;
                }
            }

            // Runs only after a claims token exists, because the request passes that token to the
            // certificate provider.
            if (ShouldCheckNextCaCertificate())
            {
                _certificateProvider.RetrieveNextCaCertificate(
                    controllerUrl, _controllerApi.CoreApi, _tokenProvider.ClaimsToken
                );
                _checkNextCaCertificate = false;
            }

            // The VPN certificate is requested when it is missing or forced, and only with a
            // claims token that is not Expired.
            if (ShouldUpdateVpnCertificate())
            {
                _controllerApi.UpdateVpnCertificate(_controllerUrl);
            }
        }

        /// <summary>
        /// Initialization needs both a URL and a CA certificate; without a CA certificate every
        /// later step also stays disabled, since they all require IsInitialized.
        /// </summary>
        private bool ShouldInitialize()
        {
            return !_controllerApi.IsInitialized
                                   && _controllerUrl != null
                                   && _certificateProvider.CaCertificate != null;
        }

        /// <summary>
        /// The provider argument only guards against null; the decision comes from the status
        /// chosen in InternalProcess.
        /// </summary>
        private bool ShouldRefreshClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
        }

        private bool ShouldUpdateClaimsToken(IdentityProvider selectedProvider)
        {
            if (!_controllerApi.IsInitialized || selectedProvider == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
        }

        /// <summary>
        /// Requires a claims token, so entitlement fetching waits until a claims token has been
        /// obtained.
        /// </summary>
        private bool ShouldUpdateEntitlementToken()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
        }

        private bool ShouldUpdateVpnCertificate()
        {
            return _controllerApi.IsInitialized
                   && (_certificateProvider.VpnCertificate == null
                       || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert)
                   && _tokenProvider.ClaimsToken != null
                   && _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired;
        }

        private bool ShouldCheckNextCaCertificate()
        {
            if (!_controllerApi.IsInitialized || _tokenProvider.ClaimsToken == null)
            {
                return false;
            }

            return _checkNextCaCertificate;
        }

        /// <summary>
        /// Typical progressions: NoUpdate to RefreshClaimsToken or UpdateClaimsToken; or NoUpdate
        /// to StartTokenRenewal, then TokenRenewalOngoing, then UpdateClaimsToken. Both continue to
        /// UpdateEntitlement and back to NoUpdate.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken
        }
    }
}
