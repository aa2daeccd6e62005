namespace Shared.Client.Logic.Components.Controller
{
    public delegate void FipsEnabledConfigUpdated(bool fipsEnabled);
}
