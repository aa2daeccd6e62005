using System;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Communication;
using Shared.Debug;
using Shared.Proxy;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    ///     The VPN driver as the device of the Sites: JSON-RPC over the `evsatixdriver` pipe.
    /// </summary>
    public class DriverVpnDevice : IVpnDevice, IDisposable
    {
        private const int ApiVersion = 1;
        private const string DebugName = "VPN Driver";

        private readonly JsonRpc _rpc;

        public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;

        public DriverVpnDevice(ITextMessageCommunicationFactory communicationFactory)
        {
            var stream = communicationFactory.Create().AsStream(DebugName);
            _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new JsonMessageFormatter()));
            _rpc.AddLocalRpcMethod("site-status", new Action<Sites.Types.Sites, string, string>(SiteStatus));
            _rpc.StartListening();

            try
            {
                var apiVersion = Request<int>("get-api-version", null);
                if (apiVersion != ApiVersion)
                {
                    throw new ApiVersionIncompatibleException($"The VPN driver has API version {apiVersion}, the client {ApiVersion}.", null);
                }
            }
            catch
            {
                _rpc.Dispose();
                throw;
            }
        }

        public bool IsConnected => !_rpc.IsDisposed && !_rpc.Completion.IsCompleted;

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            Request<object>("deploy", new { deployment = JToken.Parse(deploymentJson), p12, ca });
        }

        public void Logout(bool undeploy = true)
        {
            Log.Info("Logging out from the VPN driver.");
            Request<object>("logout", new { undeploy });
        }

        public void Dispose()
        {
            _rpc.Dispose();
        }

        private T Request<T>(string method, object argument)
        {
            using (var timeout = CommunicationHelper.GetTimeoutTokenSource())
            {
                return _rpc.InvokeWithParameterObjectAsync<T>(method, argument, timeout.Token).GetAwaiter().GetResult();
            }
        }

        private void SiteStatus(Sites.Types.Sites sites, string ip4, string ip6)
        {
            Log.Debug($"{DebugName}: site status of {sites.Statuses.Count} sites, IPv4 '{ip4}', IPv6 '{ip6}'");
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }
    }
}
