/*
 * Runs the client side of a JSON-RPC control channel: it sends login and token-update requests and
 * tracks whether the channel is up. Each Begin method builds an AuthTokenContract, sends it
 * through RequestWithTaskAsync, and returns a ControlChannelRequestHandler at once. When the RPC
 * task ends, ContinueTaskResult turns the outcome into an AsyncRequestResult for the callback from
 * that handler, and gateway error codes become typed exceptions in the two ConvertFromErrorCode
 * overloads. Both the JsonRpc Disconnected event and Dispose lead to HandleDisconnect, which sets
 * Connection and raises OnControlChannelClosed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;

using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Also implements IControlChannelAppUpdate so it can re-raise, to its own subscribers, the app
    /// updates from the source passed to the constructor.
    /// </summary>
    public class ControlChannelClient : IControlChannelClient, IControlChannelEvents, IControlChannelAppUpdate, IDisposable
    {
        private readonly JsonRpc _rpc;
        private readonly int _clientVersion;
        private readonly string _debugName;

        public ControlChannelClient(JsonRpc rpc, IControlChannelAppUpdate controlChannelAppUpdate, int clientVersion, string debugName)
        {
            // Connection starts as Connected and only HandleDisconnect changes it, to
            // Disconnected; nothing in this class sets it back.
            Connection = Interfaces.Connection.Connected;

            _clientVersion = clientVersion;
            _debugName = debugName;

            _rpc = rpc;
            // With this subscription, a disconnect seen by JsonRpc updates Connection and raises
            // OnControlChannelClosed without any call from the owner.
            _rpc.Disconnected += HandleDisconnect;

            // forward app update notifications to this instance's subscribers
            controlChannelAppUpdate.OnAppUpdate += NotifyOnAppUpdate;
        }

        public Interfaces.Connection Connection { get; private set; }

        public event DisplayMessageDelegate OnDisplayMessage;
        public event OtpAuthenticationDelegate OnOtpAuth;
        public event RenewPasswordDelegate OnEnterPassword;
        public event ReasonDelegate OnReason;

        public event TokenRenewalDelegate OnTokenRenewal;
        public event TokenRevocationDelegate OnTokenRevocation;
        public event SessionRemovedDelegate OnSessionRemoved;

        public event AppUpdateDelegate OnAppUpdate;

        public event ControlChannelClosedDelegate OnControlChannelClosed;

        /// <summary>
        /// Every token argument is dereferenced here, so unlike BeginUpdateTokens all three must be
        /// non-null. The handler is returned before the request finishes, and its result arrives
        /// later through the callback.
        /// </summary>
        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Info(LogExtensions.CreateCallerLog(_debugName, $"Begin login request with '{claimsToken.Info.TokenId}'."));
            var handler = new ControlChannelRequestHandler(_debugName);

            var authRequest = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };

            var task = RequestWithTaskAsync<bool>("login", authRequest);

            // With CancellationToken.None and TaskContinuationOptions.None the continuation runs
            // whatever the task's outcome. It runs on a TaskScheduler.Default thread rather than
            // the caller's. handler.CreateRequest() is evaluated inside the lambda, so only once
            // the task has ended.
            task.ContinueWith(_ => ContinueTaskResult(task, handler.CreateRequest(), "Login"), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

            return handler;
        }

        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Begin update-tokens request."));
            var handler = new ControlChannelRequestHandler(_debugName);

            // Null tokens are accepted here: each missing token becomes a null field in the
            // contract rather than an exception.
            var authRequest = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken = untrustedClaimsToken == null   ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };

            var task = RequestWithTaskAsync<bool>("update-tokens", authRequest);

            task.ContinueWith(_ => ContinueTaskResult(task, handler.CreateRequest(), "UpdateTokens"), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

            return handler;
        }

        /// <summary>
        /// Unsubscribing before disposing _rpc keeps any Disconnected event raised during disposal
        /// away from HandleDisconnect. The direct call below then gives subscribers one
        /// OnControlChannelClosed with reason General; its null arguments are never read.
        /// </summary>
        public void Dispose()
        {
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();
            HandleDisconnect(null, null);
        }

        /// <summary>
        /// Builds an AsyncRequestResult holding either the value or an exception, never both. A
        /// fault is unwrapped to its first inner exception and translated, and a cancelled task
        /// becomes a bare IOException. Result is read only on success, so this method does not
        /// rethrow the task's failure.
        /// </summary>
        private void ContinueTaskResult<T>(Task<T> task, Action<AsyncRequestResult<T>, string> callback, string requesterName)
        {
            if (task.IsFaulted)
            {
                var ex = task.Exception.InnerException ?? task.Exception;
                callback(new AsyncRequestResult<T>(default(T), ConvertFromErrorCode(ex)), requesterName);
            }
            else if (task.IsCanceled)
            {
                callback(new AsyncRequestResult<T>(default(T), new IOException()), requesterName);
            }
            else
            {
                callback(new AsyncRequestResult<T>(task.Result, null), requesterName);
            }
        }

        /// <summary>
        /// Sets Version on the caller's contract object before sending. The catch blocks only see
        /// exceptions thrown synchronously by the invoke call. Failures that complete the returned
        /// task are translated later by ContinueTaskResult.
        /// </summary>
        private Task<T> RequestWithTaskAsync<T>(string method, AuthTokenContract contract)
        {
            contract.Version = _clientVersion;

            try
            {
                // the timeout runs until the request ends
                var timeout = CommunicationHelper.GetTimeoutTokenSource(null);
                var task = _rpc.InvokeWithParameterObjectAsync<T>(
                    method,
                    contract,
                    timeout.Token);
                // This continuation is separate from the one callers attach to the returned task,
                // so the two may run in either order.
                task.ContinueWith(_ => timeout.Dispose(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                return task;
            }
            catch (RpcException rpcException)
            {
                throw ConvertFromErrorCode(rpcException);
            }
            catch (Exception e) when (e is IOException || e is TaskCanceledException || e is AggregateException)
            {
                // IO failures, cancellations and aggregates are all flattened into an IOException
                // that keeps only the message.
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Codes from RpcException and RemoteInvocationException are cast to
        /// ControlChannelErrorCodes. A lost connection becomes a plain IOException, the same type a
        /// cancelled request yields. Anything else becomes OperationFailedException wrapping the
        /// original.
        /// </summary>
        private Exception ConvertFromErrorCode(Exception e)
        {
            if (e is RpcException rpcEx)
            {
                return ConvertFromErrorCode((ControlChannelErrorCodes)rpcEx.RpcError.Code, rpcEx);
            }
            if (e is RemoteInvocationException invEx)
            {
                return ConvertFromErrorCode((ControlChannelErrorCodes)invEx.ErrorCode, invEx);
            }
            if (e is ConnectionLostException)
            {
                return new IOException();
            }

            return new OperationFailedException(LogExtensions.CreateCallerLog(_debugName, $"Something is not right. {e.Message}."), e);
        }

        /// <summary>
        /// Example: code 5 is ClaimsTokenExpired and yields NewClaimsTokenRequiredException, as
        /// does 8, ClaimsTokenRevoked. Code 3, ClaimsTokenInvalid, yields
        /// ClaimsTokenNeedsRefreshException instead. InvalidMessage (2) and any number outside 0 to
        /// 9 fall to the default OperationFailedException.
        /// </summary>
        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
        {
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    // SessionNotFoundException is built without the source exception, so the
                    // gateway's message is not carried on.
                    return new SessionNotFoundException();
                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenNeedsRefreshException(code.ToString(), e);
                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(code.ToString(), e);

                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e);
                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(LogExtensions.CreateCallerLog(_debugName, $"Gateway did not accept the device claims."));
                    return new UntrustedClaimsTokenInvalidException(code.ToString(), e);
                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(LogExtensions.CreateCallerLog(_debugName, $"Internal Server Error on gateway. {e.Message}."), e);
                default:
                    return new OperationFailedException(LogExtensions.CreateCallerLog(_debugName, $"Something is not right. {e.Message}."), e);
            }
        }

        /// <summary>
        /// Members take the values 0 to 9 in declaration order, and gateway codes are cast straight
        /// to them. Reordering or inserting a member changes which exception each code produces.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession,
            ServerError,
            InvalidMessage,
            ClaimsTokenInvalid,
            EntitlementTokenInvalid,
            ClaimsTokenExpired,
            EntitlementTokenExpired,
            EntitlementTokenRevoked,
            ClaimsTokenRevoked,
            UntrustedClaimsTokenInvalid
        }

        /// <summary>
        /// Each call, whether from the event or from Dispose, raises OnControlChannelClosed again,
        /// always with DisconnectReason.General.
        /// </summary>
        private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
        {
            Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Control channel is disconnected."));
            Connection = Interfaces.Connection.Disconnected;
            NotifyOnControlChannelClosed(Interfaces.DisconnectReason.General);
        }

        /// <summary>
        /// Each Notify method raises one event through a null-conditional invoke, so with no
        /// subscribers it does nothing.
        /// </summary>
        private void NotifyOnDisplayMessage(RemedyDisplayMessage remedyDisplayMessage)
        {
            OnDisplayMessage?.Invoke(remedyDisplayMessage);
        }

        private void NotifyOnReason(RemedyReason remedyReason)
        {
            OnReason?.Invoke(remedyReason);
        }

        private void NotifyOnEnterPassword(RemedyEnterPassword enterPassword)
        {
            OnEnterPassword?.Invoke(enterPassword);
        }

        private void NotifyOnOtpAuth(RemedyOtp remedyOtp)
        {
            OnOtpAuth?.Invoke(remedyOtp);
        }

        private void NotifyOnTokenRenewal(TokenRenewal token)
        {
            OnTokenRenewal?.Invoke(token);
        }

        private void NotifyOnRevocation(TokenRevocation token)
        {
            OnTokenRevocation?.Invoke(token);
        }

        private void NotifyOnSessionRemoved(SessionRemoved session)
        {
            OnSessionRemoved?.Invoke(session);
        }

        private void NotifyOnControlChannelClosed(Interfaces.DisconnectReason reason)
        {
            OnControlChannelClosed?.Invoke(reason);
        }

        /// <summary>
        /// Attached to the constructor's app-update source; passes the same AppsContract on
        /// unchanged.
        /// </summary>
        private void NotifyOnAppUpdate(Contracts.AppsContract apps)
        {
            OnAppUpdate?.Invoke(apps);
        }

    }
}
