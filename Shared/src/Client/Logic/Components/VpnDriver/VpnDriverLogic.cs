using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    ///     Deploys the Sites to the VPN driver and hands the Site statuses it reports back to the SiteStatusProvider.
    /// </summary>
    public class VpnDriverLogic : IDisposable
    {
        private readonly ITextMessageCommunicationFactory _driverCommunicationFactory;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly SiteStatusProvider _siteStatusProvider;
        private readonly object _reportLock = new object();

        private readonly IVpnDevice _vpnDevice;

        private IVpnDevice _device;
        private VpnDeployment _deployment;
        private string _deployed;
        private bool _incompatible;
        private Sites.Types.Sites _reportedSites;
        private string _reportedIp4;
        private string _reportedIp6;

        public VpnDriverLogic(ITextMessageCommunicationFactory driverCommunicationFactory,
            ICertificateProvider certificateProvider, ControllerApi controllerApi, SiteStatusProvider siteStatusProvider, IVpnDevice vpnDevice)
        {
            _vpnDevice = vpnDevice;
            _driverCommunicationFactory = driverCommunicationFactory;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _siteStatusProvider.OnSiteConfigUpdated += HandleSiteConfigUpdated;
        }

        public event VpnDriverSettingsChangedDelegate OnVpnDriverSettingsChanged;

        public LogicStatus Status { get; private set; } = LogicStatus.Idle;

        public void Process(Time currentTime)
        {
            if (_incompatible)
            {
                return;
            }

            try
            {
                if (_device == null)
                {
                    Log.Info("Connecting to the VPN driver.");
                    _device = _vpnDevice ?? new DriverVpnDevice(_driverCommunicationFactory);
                    _device.OnSiteStatusChanged += HandleSiteStatusChanged;
                }
                else if (_device is DriverVpnDevice driver && !driver.IsConnected)
                {
                    throw new IOException("The connection to the VPN driver was lost.");
                }

                Deploy();
            }
            catch (ApiVersionIncompatibleException)
            {
                _incompatible = true;
                throw;
            }
            catch (Exception e) when (e is IOException || e is TimeoutException || e is OperationCanceledException
                                      || e is RemoteRpcException || e is ObjectDisposedException)
            {
                CloseDevice();
                throw new VpnDriverMalfunctionException(e.Message);
            }

            PublishStatus();
        }

        public void Dispose()
        {
            _siteStatusProvider.OnSiteConfigUpdated -= HandleSiteConfigUpdated;
            if (_device == null)
            {
                return;
            }

            try
            {
                _device.Logout();
            }
            catch (Exception e) when (e is IOException || e is OperationCanceledException || e is RemoteRpcException || e is ObjectDisposedException)
            {
                Log.Warn($"Could not log out from the VPN driver: {e.Message}");
            }

            CloseDevice();
        }

        private void Deploy()
        {
            VpnDeployment deployment;
            lock (_reportLock)
            {
                deployment = _deployment;
            }

            var p12 = _certificateProvider.VpnCertificate;
            var ca = _certificateProvider.CaCertificate;
            if (deployment == null || p12 == null || ca == null)
            {
                Status = deployment == null ? LogicStatus.Idle : LogicStatus.Working;
                return;
            }

            var json = deployment.ToJson();
            if (json + p12 + ca == _deployed)
            {
                return;
            }

            Log.Info($"Deploying {deployment.Sites.Count} sites to the VPN driver.");
            Status = LogicStatus.Working;
            _device.Deploy(json, p12, ca);
            _deployed = json + p12 + ca;
        }

        // The entitlement tokens name each Site's gateways and their control channel URLs; the driver gets those and the Controller's DNS.
        private void HandleSiteConfigUpdated(List<SiteInfo> sites)
        {
            var dns = _controllerApi.DnsSettings;
            var deployment = new VpnDeployment
            {
                DnsServers = dns.DnsServers ?? new List<string>(), SearchDomains = dns.DnsSearchDomains ?? new List<string>()
            };
            foreach (var site in sites)
            {
                var vpnSite = new VpnSite { Name = site.Name, Ip4 = site.Ip4, Routes = site.Routes ?? new List<string>() };
                foreach (var gateway in site.Gateways)
                {
                    if (Uri.TryCreate(gateway.ControlChannelUrl, UriKind.Absolute, out var url))
                    {
                        vpnSite.Gateways.Add(new VpnGateway { Id = gateway.Name, Hostname = url.Host, Port = url.Port, Protocol = url.Scheme == "dtls" ? "dtls" : "tls", Weight = 1 });
                    }
                    else
                    {
                        Log.Warn($"Site '{site.Name}': gateway '{gateway.Name}' has no valid URL '{gateway.ControlChannelUrl}'.");
                    }
                }

                deployment.Sites.Add(vpnSite);
            }

            lock (_reportLock)
            {
                _deployment = deployment;
            }
        }

        private void HandleSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            lock (_reportLock)
            {
                _reportedSites = sites;
                _reportedIp4 = ip4;
                _reportedIp6 = ip6;
            }
        }

        private void PublishStatus()
        {
            Sites.Types.Sites reported;
            string ip4, ip6;
            lock (_reportLock)
            {
                reported = _reportedSites;
                ip4 = _reportedIp4;
                ip6 = _reportedIp6;
                _reportedSites = null;
            }

            if (reported == null)
            {
                return;
            }

            _siteStatusProvider.UpdateSiteStatuses(reported);
            Status = LogicStatus.Idle;
            var connected = reported.Statuses.Values.Any(status => status.IsConnected);
            Log.Info($"VPN driver: {reported.Statuses.Count(status => status.Value.IsConnected)} of {reported.Statuses.Count} sites connected.");
            OnVpnDriverSettingsChanged?.Invoke(new SessionDetailsContract { Connected = connected, Ip4 = ip4, Ip6 = ip6 });
        }

        private void CloseDevice()
        {
            if (_device == null)
            {
                return;
            }

            _device.OnSiteStatusChanged -= HandleSiteStatusChanged;
            (_device as IDisposable)?.Dispose();
            _device = null;
            _deployed = null;
        }
    }
}
