namespace Shared.Http.Exceptions
{
    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string message, string body) : base(message, body, 412)
        {
        }
    }
}
