namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A ringfence rule of the authorization.
    /// </summary>
    public class RingfenceRuleContract
    {
    }
}
