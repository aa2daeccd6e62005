namespace Shared.Service.Configurator
{
    public class ConfigureResponse
    {
        public bool Configured { get; }
        public string Response { get; }

        public ConfigureResponse(bool configured, string response)
        {
            Configured = configured;
            Response = response;
        }
    }
}
