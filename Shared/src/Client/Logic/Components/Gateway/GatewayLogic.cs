/*
 * Keeps one control-channel connection to a gateway alive and sends login and token-update
 * requests over it, all driven by repeated calls to Process. Token events from the token provider
 * and the untrusted-claims consumer only set flags (_tokenAction, _hasIncomingTokenDuringRequest,
 * _waitingClaimsTokenUpdate) that the next Process pass reads. Process runs only once the
 * reconnect timeout has elapsed; ProcessInternal then creates a client if there is none or the old
 * one has disconnected, and ProcessApis moves through login and update, polling request handlers
 * that finish over several passes. Exceptions from that path become token-validity changes,
 * timeout changes and state resets, and app lists pushed over the channel are parsed into
 * _clientAppSource.
 */
using System;
using System.IO;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic, IDisposable
    {
        /// <summary>
        /// Next request ProcessApis should send: Login carries every current token, Update resends
        /// tokens on an existing session, and Nothing sends no request.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }

        private readonly ClientAppSource _clientAppSource;

        /// <summary>
        /// Added to the reconnect timeout's buffer when the gateway reports an incompatible API, so
        /// the retry waits longer than usual.
        /// </summary>
        private const int TimeoutOnApiIncompatible = 30;

        private IControlChannelClient _controlChannelClient;
        private IControlChannelRequestHandler _loginRequestHandler;
        private IControlChannelRequestHandler _updateTokensRequestHandler;
        /// <summary>
        /// Starts at Login because a fresh channel has no session yet.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;
        private readonly object _controlChannelDisposeLock = new object();
        /// <summary>
        /// While true, ProcessApis holds back the login until the provider delivers a new claims
        /// token; HandleClaimsTokenUpdated clears it.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// Cleared when a login or update request begins and set by any token event, so after a
        /// request completes it shows whether newer tokens still need sending.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;
        private readonly ITokenProvider _tokenProvider;
        private readonly IUntrustedClaimsTokenConsumer _untrustedTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        private readonly Timeout _controlChannelReconnectTimeout;
        private readonly string _siteId;
        private readonly string _debugName;

        public bool IsConnected { get; private set; }
        public string GatewayName { get; }

        public GatewayLogic(string siteId, string gatewayName, string debugName,
            IControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider,
            IUntrustedClaimsTokenConsumer untrustedTokenConsumer, ClientAppSource clientAppSource,
            Timeout increasingTimeout)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _clientAppSource = clientAppSource;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _controlChannelReconnectTimeout = increasingTimeout;
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
            _untrustedTokenConsumer = untrustedTokenConsumer;
            _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated += HandleUntrustedClaimsTokenUpdated;
        }

        public void AddTimeoutBuffer(int timeout)
        {
            _controlChannelReconnectTimeout.AddTimeoutBuffer(timeout);
        }

        public void ChangeTimeoutBehavior(Timeout.Behavior behavior)
        {
            _controlChannelReconnectTimeout.TimeoutBehavior = behavior;
        }

        public void ForceReconnect()
        {
            // Does not touch the channel itself; the next pass on a connected channel sends a
            // fresh login.
            _tokenAction = TokenActions.Login;
        }

        /// <summary>
        /// Dropping the pending update handler makes the next update pass begin a new request with
        /// the newest tokens instead of waiting on the old one. A pending Login is left as is,
        /// because the login sends all current tokens anyway; Nothing and Update both become
        /// Update.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null;
            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        private void HandleClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            if (claimsToken == null)
            {
                return;
            }

            Log.Debug(this.CreateCallerLog(_debugName,
                $"New claims token [{claimsToken.Info.TokenId}] supplied. Will send it."));
            NewTokenArrived();
            _waitingClaimsTokenUpdate = false;
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            // Entitlement updates are ignored while the provider marks entitlements expired, since
            // ProcessInternal will not send anything in that state.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired || authorizationData == null)
            {
                return;
            }

            Log.Debug(this.CreateCallerLog(_debugName, "New entitlement token supplied. Will send it."));
            NewTokenArrived();
        }

        private void HandleUntrustedClaimsTokenUpdated(UntrustedClaimsToken untrustedClaimsToken)
        {
            if (untrustedClaimsToken == null)
            {
                return;
            }

            Log.Debug(this.CreateCallerLog(_debugName,
                $"New device claims supplied. Will send it."));
            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Setting Nothing last means any later ProcessApis pass sends no request.
        /// </summary>
        private void CleanUp()
        {
            DisposeControlChannel();
            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _untrustedTokenConsumer.OnUntrustedClaimsTokenUpdated -= HandleUntrustedClaimsTokenUpdated;
            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        private void DisposeControlChannel()
        {
            // Serialises disposal so two concurrent calls cannot both dispose and null the same
            // client. The handlers are cleared even when no client exists.
            lock (_controlChannelDisposeLock)
            {
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                if (_controlChannelClient == null)
                {
                    return;
                }

                Log.Debug(this.CreateCallerLog(_debugName, "Disposing control channel client"));
                // Unsubscribed before Dispose so this object stops reacting to app updates from
                // the old client.
                _controlChannelClient.OnAppUpdate -= HandleAppUpdate;
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        public void Process(Time currentTime)
        {
            // Nothing happens until the reconnect timeout has elapsed, which spaces out retries.
            if (!_controlChannelReconnectTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Armed before the work, so a failed or throwing pass leaves it armed and the next
                // attempt waits; only a non-failed result resets it below.
                _controlChannelReconnectTimeout.ActivateTimeout(currentTime);
                var result = ProcessInternal();
                if (result != ProcessResult.Failed)
                {
                    _controlChannelReconnectTimeout.Reset();
                    // A Continue result resets the timeout but leaves IsConnected unchanged, since
                    // a request is still in flight.
                    if (result == ProcessResult.Success && _controlChannelClient?.Connection ==
                        Connection.Connected)
                    {
                        IsConnected = true;
                    }

                    return;
                }
            }
            catch (ClaimsTokenNeedsRefreshException e)
            {
                Log.Warn(this.CreateCallerLog(_debugName,
                    $"Could not process the claims token. Will refresh the token. Reason: {e.Message}."));
                // Leaves _waitingClaimsTokenUpdate set so the login waits until
                // HandleClaimsTokenUpdated supplies a refreshed claims token.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.NeedsRefresh;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn(this.CreateCallerLog(_debugName,
                    $"Rejected the claims token. Will get a new claims token from controller. Reason: {e.Message}."));
                // With both validities Expired, ProcessInternal returns Failed on every pass until
                // the provider marks the tokens valid again.
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Warn(this.CreateCallerLog(_debugName,
                    $"Rejected the entitlement token. Will get new entitlement tokens from controller. Reason: '{e.Message}."));
                _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error(this.CreateCallerLog(_debugName, $"Incompatible API version '{e.Message}'."));
                _controlChannelReconnectTimeout.AddTimeoutBuffer(TimeoutOnApiIncompatible);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(this.CreateCallerLog(_debugName, "Session not found."));
                // Resets the timeout as a non-failed pass does, and forces a new login without
                // waiting for a new claims token.
                _controlChannelReconnectTimeout.Reset();
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException e)
            {
                Log.Warn(this.CreateCallerLog(_debugName, $"Connection/request failed. Reason: '{e.Message}'."));
            }
            catch (Exception e) when (e is UntrustedClaimsTokenInvalidException || e is OperationFailedException)
            {
                Log.Error(this.CreateCallerLog(_debugName, $"Connection to failed due to '{e.Message}'."));
            }

            // Reached on a Failed result or any caught exception; exceptions of other types
            // propagate to the caller.
            IsConnected = false;
        }

        private ProcessResult ProcessInternal()
        {
            // Expired tokens cannot be sent, so the pass fails before any connection is created or
            // reused.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
                _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            if (_controlChannelClient != null && _controlChannelClient.Connection == Connection.Disconnected)
            {
                Log.Warn(this.CreateCallerLog(_debugName, "Gateway connection is lost. Will reconnect."));
                // Disposing here lets the block below build a new client in the same pass.
                DisposeControlChannel();
            }

            if (_controlChannelClient == null)
            {
                Log.Info(this.CreateCallerLog(_debugName, "Creating a new connection."));
                try
                {
                    _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
                }
                catch (IOException e)
                {
                    Log.Error(this.CreateCallerLog(_debugName, $"Connection problem with reason: {e.Message}."));
                    return ProcessResult.Failed;
                }

                _controlChannelClient.OnAppUpdate += HandleAppUpdate;
                // A new client has no session, so any old handlers are discarded and a login is
                // forced.
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                _tokenAction = TokenActions.Login;
            }

            return ProcessApis(_controlChannelClient);
        }

        private void HandleAppUpdate(AppsContract apps)
        {
            // Apps are parsed only when an entitlement for this site exists, because the site name
            // and short name come from it.
            var entitlement = _tokenProvider.GetEntitlementToken(_siteId);
            if (entitlement == null)
            {
                Log.Warn(this.CreateCallerLog(_debugName, $"Could not find entitlement for site with id '{_siteId}'"));
                return;
            }

            var siteInfo = entitlement.SiteInfo;

            _clientAppSource.ClientApps = ClientAppParser.ParseSiteApps(siteInfo.Name, siteInfo.ShortName, apps);
        }

        private bool ControlChannelConnected()
        {
            return _controlChannelClient != null && _controlChannelClient.Connection == Connection.Connected;
        }

        private ProcessResult ProcessApis(IControlChannelClient controlChannelClient)
        {
            // HandleLoginRequest returns Continue while there is no claims token or the result is
            // still pending, Failed on rejection and Success otherwise. Continue and Failed return
            // at once; after Success, a token that arrived during the login switches to Update and
            // the update branch below runs in the same pass.
            if (ControlChannelConnected() && _tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                var processResult = HandleLoginRequest(controlChannelClient);
                if (processResult != ProcessResult.Aborted)
                {
                    if (processResult == ProcessResult.Failed)
                    {
                        Log.Info(this.CreateCallerLog(_debugName, "Rejected the login request."));
                    }

                    if (processResult != ProcessResult.Success)
                    {
                        return processResult;
                    }

                    Log.Info(this.CreateCallerLog(_debugName, "Successfully logged in."));
                }

                if (_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Update;
                }
                else
                {
                    _tokenAction = TokenActions.Nothing;
                    return processResult;
                }
            }

            // HandleUpdateTokensRequest returns Aborted when there are no tokens at all, which
            // skips straight to Nothing. On Success, a token that arrived meanwhile keeps Update
            // and returns Continue, so the next pass sends again. Example: a login succeeds while
            // a claims token arrives, so an update begins in this pass and returns Continue until
            // its result is collected.
            if (ControlChannelConnected() && _tokenAction == TokenActions.Update)
            {
                var processResult = HandleUpdateTokensRequest(controlChannelClient);
                if (processResult != ProcessResult.Aborted)
                {
                    if (processResult == ProcessResult.Failed)
                    {
                        Log.Info(this.CreateCallerLog(_debugName, "Rejected the update-tokens request."));
                    }

                    if (processResult != ProcessResult.Success)
                    {
                        return processResult;
                    }

                    Log.Info(this.CreateCallerLog(_debugName, "Successfully updated tokens."));
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return ProcessResult.Continue;
                    }
                }

                _tokenAction = TokenActions.Nothing;
            }

            // Also returned when neither branch ran, such as while waiting for a claims token or
            // with nothing to send.
            return ProcessResult.Success;
        }

        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            // CreateLoginRequest writes straight into the field, so a pending handler survives
            // across passes until its result is collected.
            if (_loginRequestHandler == null && !CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
            {
                return ProcessResult.Continue; // no claims token yet: the login waits for it
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            // The field is cleared before the result is read, so the next login always begins a
            // new request.
            var loginRequestHandler = _loginRequestHandler;
            _loginRequestHandler = null;
            if (!loginRequestHandler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        private bool CreateLoginRequest(IControlChannelClient controlChannelClient,
            out IControlChannelRequestHandler requestHandler)
        {
            requestHandler = null;
            var claimsToken = _tokenProvider.ClaimsToken;
            var untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
            var entitlement = _tokenProvider.GetEntitlementToken(_siteId);

            // Only the claims token is required; an absent untrusted token or entitlement is
            // passed to BeginLogin as null.
            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return false;
            }

            Log.Info(this.CreateCallerLog(_debugName, "Logging in."));
            // Cleared before the request begins, so any token event from here on marks the request
            // as outdated.
            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginLogin(claimsToken, untrustedClaimsToken, entitlement);
            return true;
        }

        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            // A null handler here can also mean NewTokenArrived dropped a pending request, in
            // which case a new one is begun.
            if (_updateTokensRequestHandler == null &&
                !CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            var updateTokensRequestHandler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;
            if (!updateTokensRequestHandler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient,
            out IControlChannelRequestHandler requestHandler)
        {
            requestHandler = null;
            var claimsToken = _tokenProvider.ClaimsToken;
            var untrustedClaimsToken = _untrustedTokenConsumer.UntrustedClaimsToken;
            var entitlement = _tokenProvider.GetEntitlementToken(_siteId);

            // The update is skipped only when all three tokens are absent; otherwise any missing
            // ones are passed as null.
            if (claimsToken == null && untrustedClaimsToken == null && entitlement == null)
            {
                _updateTokensRequestHandler = null;
                return false;
            }

            Log.Info(this.CreateCallerLog(_debugName, "Updating tokens."));
            _hasIncomingTokenDuringRequest = false;
            requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, untrustedClaimsToken, entitlement);
            return true;
        }
    }
}
