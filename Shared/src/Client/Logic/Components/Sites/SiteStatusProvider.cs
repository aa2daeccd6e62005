namespace Shared.Client.Logic.Components.Sites
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Shared.Client.Logic.Components.Sites.Types;
    using Shared.Client.Logic.Provider.Interfaces;
    using Shared.Client.Tokens;
    using Shared.Debug;

    /// <summary>
    /// The sites of the signed-in user (from the entitlement tokens) with the status the VPN driver reports for them.
    /// </summary>
    public class SiteStatusProvider : ISiteStatusProvider, IDisposable
    {
        private readonly ITokenProvider _tokenProvider;

        public event SiteConfigUpdatedDelegate OnSiteConfigUpdated;

        public Sites Sites { get; } = new Sites();

        public SiteStatusProvider(ITokenProvider tokenProvider)
        {
            _tokenProvider = tokenProvider;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
        }

        /// <summary>
        /// Takes the sites of the current entitlement tokens and hands them to the VPN driver.
        /// </summary>
        public void UpdateSiteConfig()
        {
            var siteInfos = _tokenProvider.AuthorizationData?.Tokens.Select(token => token.SiteInfo).Where(site => site != null).ToList() ??
                            new List<SiteInfo>();
            var names = siteInfos.Select(site => site.Name).ToList();

            lock (Sites)
            {
                foreach (var removed in Sites.Statuses.Keys.Except(names).ToList())
                {
                    Sites.Statuses.Remove(removed);
                }

                foreach (var name in names.Where(name => !Sites.Statuses.ContainsKey(name)))
                {
                    Sites.Statuses[name] = new SiteStatus();
                }
            }

            Log.Info($"Site configuration has {names.Count} sites: {string.Join(", ", names)}.");
            OnSiteConfigUpdated?.Invoke(siteInfos);
        }

        /// <summary>
        /// Takes the statuses the VPN driver reports for the known sites.
        /// </summary>
        public void UpdateSiteStatuses(Sites sites)
        {
            lock (Sites)
            {
                foreach (var status in sites.Statuses.Where(status => Sites.Statuses.ContainsKey(status.Key)).ToList())
                {
                    Sites.Statuses[status.Key] = status.Value;
                }
            }
        }

        public void Dispose()
        {
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            if (authorizationData != null)
            {
                UpdateSiteConfig();
            }
        }
    }
}
