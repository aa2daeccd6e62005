using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Shared.Debug;

namespace Shared.Utility.Url
{
    public static class UrlLookup
    {
        private const int LookupTimeoutSeconds = 10;

        /// <summary>
        /// Resolves the host of the URL to an IP address (IPv4 preferred); null if it cannot be resolved.
        /// </summary>
        public static UrlLookupResult Lookup(Uri url)
        {
            if (IPAddress.TryParse(url.Host, out _))
            {
                return new UrlLookupResult(url.Host);
            }

            try
            {
                DNSLookup.Resolve(url.DnsSafeHost, LookupTimeoutSeconds, out var hostEntry);
                var address = hostEntry.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                              ?? hostEntry.AddressList.FirstOrDefault();
                return address == null ? null : new UrlLookupResult(address.ToString());
            }
            catch (Exception e) when (e is SocketException || e is AggregateException)
            {
                Log.Warn($"Lookup of '{url.Host}' failed: {e.GetBaseException().Message}");
                return null;
            }
        }
    }
}
