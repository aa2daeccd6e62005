using System;
using System.IO;

using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication;
using Shared.Debug;
using Shared.Extensions;

using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    /**
     * Opens the control channel of one gateway: JSON-RPC over the VPN driver pipe, bound to it with an 'open' request.
     **/
    public class ControlChannelFactory : IControlChannelFactory
    {
        private readonly int _apiVersion;
        private readonly string _siteId;
        private readonly string _gatewayName;
        private readonly string _debugName;
        private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ITokenProvider _tokenProvider;
        private readonly string _controlChannelUrl;

        private ControlChannelReceiver _receiver;
        private JsonRpc _rpc;

        public ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName,
            ITextMessageCommunicationFactory vpnCommunicationFactory, IRemedyConsumer remedyConsumer,
            ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, string controlChannelUrl)
        {
            _apiVersion = apiVersion;
            _siteId = siteId;
            _gatewayName = gatewayName;
            _debugName = debugName;
            _vpnCommunicationFactory = vpnCommunicationFactory;
            _remedyConsumer = remedyConsumer;
            _tokenProvider = tokenProvider;
            _controlChannelUrl = controlChannelUrl;
        }

        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
        {
            CleanUp();

            Log.Debug(_debugName.CreateCallerLog($"Opening control channel '{_controlChannelUrl}' with API version {_apiVersion}."));
            try
            {
                var stream = _vpnCommunicationFactory.Create().AsStream(_debugName);
                _receiver = new ControlChannelReceiver(_debugName, _remedyConsumer, _tokenProvider);
                _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
                _rpc.AddLocalRpcTarget(new ControlChannelClientRpcService(_receiver));
                _rpc.StartListening();

                var open = new OpenControlChannelContract
                {
                    SiteId = _siteId,
                    GatewayName = _gatewayName,
                    ControlChannelUrl = _controlChannelUrl,
                    Version = _apiVersion
                };
                using (var timeout = CommunicationHelper.GetTimeoutTokenSource())
                {
                    _rpc.InvokeWithParameterObjectAsync("open", open, timeout.Token).GetAwaiter().GetResult();
                }

                Log.Info(_debugName.CreateCallerLog("Control channel is open."));
                return new ControlChannelClient(_rpc, _receiver, _apiVersion, _debugName);
            }
            catch (Exception e)
            {
                // the gateway logic retries connection failures only, so every failure to open is one
                CleanUp();
                throw e as IOException ?? new IOException($"Could not open control channel: {e.Message}", e);
            }
        }

        public void CleanUp()
        {
            _rpc?.Dispose();
            _rpc = null;
            _receiver?.Dispose();
            _receiver = null;
        }
    }
}
