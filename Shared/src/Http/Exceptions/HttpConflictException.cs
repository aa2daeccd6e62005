namespace Shared.Http.Exceptions
{
    public class HttpConflictException : HttpException
    {
        public HttpConflictException(string message, string body) : base(message, body, 409)
        {
        }
    }
}
