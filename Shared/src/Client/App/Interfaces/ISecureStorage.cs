using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        void Wipe();

        Credentials FetchCredentials();

        void StoreCredentials(Credentials credentials);

        void RemoveCredentials();

        string FetchOnBoardingCookie(string onBoardingKey);

        void StoreOnBoardingCookie(string onBoardingKey, string onBoardingCookie);

        string FetchCaCertificate(string host);

        void StoreCaCertificate(string host, string certificate);

        string FetchNextCaCertificate(string host);

        void StoreNextCaCertificate(string host, string certificate);

        void MigrateNextCaCertificate(string host, string oldDistinguishedNamePrefix, string newDistinguishedNamePrefix);

        string FetchVpnCertificate(string name);

        void StoreVpnCertificate(string name, string certificate);

        void RemoveVpnCertificate(string name);
    }
}
