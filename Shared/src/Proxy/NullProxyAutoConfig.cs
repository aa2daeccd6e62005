namespace Shared.Proxy
{
    /// <summary>
    ///     Proxy settings that stay with this process: used where the OS proxy settings must not be touched.
    /// </summary>
    public class NullProxyAutoConfig : IProxyAutoConfig
    {
        private OsProxyConfig _config = new OsProxyConfig();

        public OsProxyConfig GetOsProxyConfig()
        {
            return _config;
        }

        public void SetOsProxyConfig(OsProxyConfig config)
        {
            _config = config ?? new OsProxyConfig();
        }
    }
}
