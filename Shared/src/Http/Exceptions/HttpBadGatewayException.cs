namespace Shared.Http.Exceptions
{
    public class HttpBadGatewayException : HttpException
    {
        public HttpBadGatewayException(string message, string body) : base(message, body, 502)
        {
        }
    }
}
