using System;
using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url
{
    public static class DNSLookup
    {
        /// <summary>
        /// Resolves a host name within the timeout; a failed lookup throws an <see cref="AggregateException"/>,
        /// a timed out one a <see cref="SocketException"/>.
        /// </summary>
        public static void Resolve(string host, int timeoutSeconds, out IPHostEntry hostEntry)
        {
            var lookup = Dns.GetHostEntryAsync(host);
            if (!lookup.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                throw new SocketException((int) SocketError.TimedOut);
            }

            hostEntry = lookup.Result;
        }
    }
}
