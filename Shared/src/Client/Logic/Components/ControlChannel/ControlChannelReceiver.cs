/*
 * Receives control-channel events from the RPC service and routes them. The four remedy kinds go
 * to the IRemedyConsumer, and token and session events become UpdateTokenId calls on the
 * ITokenProvider. App updates are re-raised through OnAppUpdate. Apart from its event subscribers,
 * it keeps no state beyond the three constructor arguments.
 */
using System;

using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /**
     * Receiver that implements control-channel callbacks and forwards them to consumer implementation.
     **/
    public class ControlChannelReceiver : IControlChannelRemedyEvents, IControlChannelAppUpdate, IDisposable
    {
        private readonly string _debugString;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ITokenProvider _tokenProvider;
        public event AppUpdateDelegate OnAppUpdate;

        public ControlChannelReceiver(string debugString, IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider)
        {
            _debugString = debugString;
            _remedyConsumer = remedyConsumer;
            _tokenProvider = tokenProvider;
        }

        /// <summary>
        /// Nothing here is owned by this class, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public void HandleDisplayMessage(RemedyDisplayMessage displayMessage)
        {
            Log.Info($"Display Message remedy action is received by '{_debugString}'. {displayMessage}");
            _remedyConsumer.Consume(displayMessage);
        }

        public void HandleOtp(RemedyOtp otp)
        {
            Log.Info($"OTP remedy action is received by '{_debugString}'. {otp}");
            _remedyConsumer.Consume(otp);
        }

        public void HandleReason(RemedyReason reason)
        {
            Log.Info($"Reason remedy action is received by '{_debugString}'. {reason}");
            _remedyConsumer.Consume(reason);
        }

        public void HandleEnterPassword(RemedyEnterPassword enterPassword)
        {
            Log.Info($"Password remedy action is received by '{_debugString}'. {enterPassword}");
            _remedyConsumer.Consume(enterPassword);
        }

        public void HandleTokenRevocation(TokenRevocation tokenRevocation)
        {
            Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{_debugString}'. Will update the token.");
            // Revocation is handled exactly like renewal: only the token id and time left are
            // passed on, and the revocation Reason is not forwarded.
            _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
        }

        public void HandleTokenRenewal(TokenRenewal tokenRenewal)
        {
            Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{_debugString}'. Will update the token.");
            _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
        }

        public void HandleSessionRemoved(SessionRemoved reason)
        {
            // The notification carries no token id, so the current claims token id is used with 0
            // time left. This requires the provider's ClaimsToken to be non-null.
            var tokenId = _tokenProvider.ClaimsToken.Info.TokenId;

            Log.Info($"Session removed for [{tokenId}] is received by '{_debugString}'. Will update the token if not logging out.");
            _tokenProvider.UpdateTokenId(tokenId, 0);
        }

        public void HandleAppUpdate(AppsContract appsContract)
        {
            // Raised synchronously on the calling thread; with no subscribers the update is
            // dropped.
            OnAppUpdate?.Invoke(appsContract);
        }
    }
}
