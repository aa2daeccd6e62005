using System;
using System.IO;
using System.Net;
using Shared.Debug;

namespace Shared.Proxy
{
    public class OsProxyConfig
    {
        private string _autoConfigUrl = "";

        public HttpProxySettings HttpProxy { get; } = new HttpProxySettings();

        public string AutoConfigUrl
        {
            get => _autoConfigUrl;
            set => _autoConfigUrl = value ?? "";
        }

        public bool IsAutoConfigUrlEnabled { get; set; }

        /// <summary>
        ///     The number of proxies configured: one, or one per protocol ("http=host:port;https=host:port").
        /// </summary>
        public int TotalProxies =>
            string.IsNullOrEmpty(HttpProxy.Server) ? 0 : (HttpProxy.Server + ":" + HttpProxy.Port).Split(';').Length;

        /// <summary>
        ///     Fetches the PAC script the OS uses, or null when none is in use or it cannot be read.
        /// </summary>
        public string GetProxyAutoConfigScript()
        {
            if (!IsAutoConfigUrlEnabled || AutoConfigUrl == "")
            {
                return null;
            }

            try
            {
                var request = WebRequest.Create(AutoConfigUrl);
                request.Timeout = 5000;
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception e) when (e is WebException || e is IOException || e is UriFormatException || e is NotSupportedException)
            {
                Log.Warn($"Could not read the proxy auto config script '{AutoConfigUrl}': {e.Message}");
                return null;
            }
        }
    }
}
