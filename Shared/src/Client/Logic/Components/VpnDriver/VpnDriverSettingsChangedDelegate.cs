using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public delegate void VpnDriverSettingsChangedDelegate(SessionDetailsContract sessionDetails);
}
