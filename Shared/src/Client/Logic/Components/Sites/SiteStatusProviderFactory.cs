using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites
{
    public class SiteStatusProviderFactory
    {
        private readonly ITokenProvider _tokenProvider;

        // needs the token provider: the sites come from the entitlement tokens
        public SiteStatusProviderFactory(ITokenProvider tokenProvider)
        {
            _tokenProvider = tokenProvider;
        }

        public SiteStatusProvider Create(LoginData loginData)
        {
            Log.Debug($"Creating site status provider for controller '{loginData.ControllerUrl?.Url}'.");
            return new SiteStatusProvider(_tokenProvider);
        }
    }
}
