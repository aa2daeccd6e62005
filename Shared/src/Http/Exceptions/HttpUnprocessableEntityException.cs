namespace Shared.Http.Exceptions
{
    public class HttpUnprocessableEntityException : HttpException
    {
        public HttpUnprocessableEntityException(string message, string body) : base(message, body, 422)
        {
        }
    }
}
