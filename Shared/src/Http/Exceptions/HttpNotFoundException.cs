namespace Shared.Http.Exceptions
{
    public class HttpNotFoundException : HttpException
    {
        public HttpNotFoundException(string message, string body) : base(message, body, 404)
        {
        }
    }
}
