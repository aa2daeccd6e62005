namespace Shared.Client.Logic.Components.Controller
{
    public delegate void DnsSettingsChanged();
}
