namespace Shared.FIDO2
{
    /// <summary>
    /// The channel to a FIDO2 authenticator, handed to the login handlers.
    /// </summary>
    public interface IFIDO2Communication
    {
    }
}
