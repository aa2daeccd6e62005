namespace Shared.Openssl
{
    public struct OpenSslError
    {
        public SslErrorCode error_code;
        public string error_text;

        public OpenSslError(SslErrorCode code, string text)
        {
            error_code = code;
            error_text = text;
        }
    }
}
