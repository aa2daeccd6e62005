namespace Shared.Http.Exceptions
{
    public class HttpLicenseException : HttpException
    {
        public HttpLicenseException(string message, string body) : base(message, body, 402)
        {
        }
    }
}
