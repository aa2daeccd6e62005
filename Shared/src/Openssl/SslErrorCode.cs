namespace Shared.Openssl
{
    public enum SslErrorCode
    {
        NO_ERROR = 0,
        ERR_CONNECT_OK = 0,
        ERR_CONNECT_FAILED,
        ERR_CONNECT_TIMEOUT,
        ERR_CONNECT_CERT_ERR,
        ERR_CONNECT_CERT_INVALID,
        ERR_CONNECT_NAME_ERROR,
        ERR_CONNECT_CLIENT_CERT_ERROR,
        ERR_CONNECT_CA_CERT_ERROR,
        ERR_CONNECTION_LOST
    }
}
