namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The sites and their status as the VPN driver reports them (implemented by SiteStatusProvider).
    /// </summary>
    public interface ISiteStatusProvider
    {
    }
}
