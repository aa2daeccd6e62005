using System;

using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelClient : IControlChannelAppUpdate, IDisposable
    {
        Connection Connection { get; }

        IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken);

        IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken);
    }
}
