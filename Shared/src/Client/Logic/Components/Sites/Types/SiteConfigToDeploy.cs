using System.Collections.Generic;
using Shared.Openssl;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types
{
    public static class SiteConfigToDeploy
    {
        public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost,
            string gatewayIp, VpnSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            return new Dictionary<string, SiteStatus>
            {
                [site] = new SiteStatus
                {
                    Status = status.ToString().ToLowerInvariant(),
                    GatewayId = gatewayId,
                    Host = gatewayHost,
                    Ip = gatewayIp,
                    ErrorCode = (int)error,
                    ProtocolVersion = protocolVersion
                }
            };
        }
    }
}
