namespace Shared.Client.Logic.Components.Sites
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Shared.Base.Types;
    using Shared.Client.Logic.Components.ClientApps;
    using Shared.Client.Logic.Components.Gateway.Interfaces;
    using Shared.Client.Logic.Components.Sites.Types;
    using Shared.Client.Logic.Provider.Interfaces;
    using Shared.Client.Vpn;
    using Shared.Debug;

    /// <summary>
    /// Keeps one gateway logic (control channel) per gateway of every site and processes them.
    /// </summary>
    public class SitesLogic : IDisposable
    {
        private readonly IGatewayLogicFactory _gatewayLogicFactory;
        private readonly ITokenProvider _tokenProvider;
        private readonly Dictionary<(string Site, string Gateway), IGatewayLogic> _gatewayLogics = new Dictionary<(string Site, string Gateway), IGatewayLogic>();
        private readonly Dictionary<(string Site, string Gateway), ClientAppSource> _clientAppSources = new Dictionary<(string Site, string Gateway), ClientAppSource>();
        private List<string> _siteNames = new List<string>();

        public LogicStatus Status { get; private set; } = LogicStatus.Working;

        public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, ITokenProvider tokenProvider)
        {
            _gatewayLogicFactory = gatewayLogicFactory;
            _tokenProvider = tokenProvider;
        }

        public void SynchronizeSites(Sites sites, Time currentTime)
        {
            lock (sites)
            {
                _siteNames = sites.Statuses.Keys.ToList();
            }

            var gateways = _siteNames.SelectMany(site =>
                _tokenProvider.GetEntitlementToken(site)?.SiteInfo.Gateways.Select(gateway => (Site: site, Gateway: gateway.Name))
                ?? Enumerable.Empty<(string Site, string Gateway)>()).ToList();

            foreach (var removed in _gatewayLogics.Keys.Except(gateways).ToList())
            {
                Log.Info($"Removing gateway '{removed.Gateway}' of site '{removed.Site}'.");
                RemoveGatewayLogic(removed);
            }

            foreach (var added in gateways.Where(key => !_gatewayLogics.ContainsKey(key)))
            {
                var clientAppSource = new ClientAppSource();
                var gatewayLogic = _gatewayLogicFactory.CreateGatewayLogic(added.Site, added.Gateway, $"{added.Site}/{added.Gateway}", clientAppSource);
                if (gatewayLogic != null)
                {
                    _gatewayLogics[added] = gatewayLogic;
                    _clientAppSources[added] = clientAppSource;
                }
            }

            foreach (var gatewayLogic in _gatewayLogics.Values)
            {
                gatewayLogic.Process(currentTime);
            }

            Status = _gatewayLogics.Values.All(gatewayLogic => gatewayLogic.IsConnected) ? LogicStatus.Idle : LogicStatus.Working;
        }

        /// <summary>
        /// The sites, connected when one of their gateways is.
        /// </summary>
        public List<Site> GetSites()
        {
            return _siteNames.Select(site => new Site(site,
                _gatewayLogics.Any(gatewayLogic => gatewayLogic.Key.Site == site && gatewayLogic.Value.IsConnected))).ToList();
        }

        public List<ClientAppSource> GetClientAppSources()
        {
            return _clientAppSources.Values.ToList();
        }

        public void Dispose()
        {
            foreach (var key in _gatewayLogics.Keys.ToList())
            {
                RemoveGatewayLogic(key);
            }

            _siteNames = new List<string>();
        }

        private void RemoveGatewayLogic((string Site, string Gateway) key)
        {
            _gatewayLogics[key].Dispose();
            _gatewayLogics.Remove(key);
            _clientAppSources.Remove(key);
        }
    }
}
