namespace Shared.Http.Exceptions
{
    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string message, string body) : base(message, body, 406)
        {
        }
    }
}
