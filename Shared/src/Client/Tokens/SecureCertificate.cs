namespace Shared.Client.Tokens
{
    /// <summary>
    /// A certificate of the certificate store that can authenticate the user: its thumbprint and name.
    /// </summary>
    public class SecureCertificate
    {
        public SecureCertificate(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }
    }
}
