namespace Shared.Proxy
{
    public class HttpProxySettings
    {
        public bool IsEnabled { get; set; }

        public string Server { get; set; } = "";

        public string Port { get; set; } = "";
    }
}
