namespace Shared.Cryptography.Interface.Certificate
{
    /// <summary>
    /// The product's certificate store, handed to the secure storage.
    /// </summary>
    public interface ICertificateManager
    {
    }
}
