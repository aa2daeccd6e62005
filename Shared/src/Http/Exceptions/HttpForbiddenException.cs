namespace Shared.Http.Exceptions
{
    public class HttpForbiddenException : HttpException
    {
        public HttpForbiddenException(string message, string body) : base(message, body, 403)
        {
        }
    }
}
