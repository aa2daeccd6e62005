namespace Shared.Http.Exceptions
{
    public class HttpNotAllowedException : HttpException
    {
        public HttpNotAllowedException(string message, string body) : base(message, body, 405)
        {
        }
    }
}
