namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Data signed with the user's certificate, answering a certificate enter-password remedy.
    /// </summary>
    public class SignedData
    {
    }
}
