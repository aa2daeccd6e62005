namespace Shared.Http.Exceptions
{
    public class HttpInternalServerError : HttpException
    {
        public HttpInternalServerError(string message, string body) : base(message, body, 500)
        {
        }
    }
}
