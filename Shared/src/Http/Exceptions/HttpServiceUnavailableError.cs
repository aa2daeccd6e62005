namespace Shared.Http.Exceptions
{
    public class HttpServiceUnavailableError : HttpException
    {
        public HttpServiceUnavailableError(string message, string body) : base(message, body, 503)
        {
        }
    }
}
