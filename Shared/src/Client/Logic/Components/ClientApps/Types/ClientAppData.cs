namespace Shared.Client.Logic.Components.ClientApps.Types
{
    public class ClientAppData
    {
        public ClientAppData(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
    }
}
