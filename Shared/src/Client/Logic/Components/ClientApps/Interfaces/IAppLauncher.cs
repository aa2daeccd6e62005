namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    public interface IAppLauncher
    {
        void Launch(string uri, string source);
    }
}
