namespace Shared.Client.Logic.Provider.Interfaces
{
    public enum TokenValidity
    {
        Valid,
        /// <summary>The gateway could not process the claims token: refresh it at the controller.</summary>
        NeedsRefresh,
        /// <summary>Still usable, but a new one should be fetched.</summary>
        OutOfDate,
        /// <summary>Not usable any more: a new one is required.</summary>
        Expired
    }
}
