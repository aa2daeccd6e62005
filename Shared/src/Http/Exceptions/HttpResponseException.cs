namespace Shared.Http.Exceptions
{
    /// <summary>
    /// An unsuccessful status code without a dedicated exception.
    /// </summary>
    public class HttpResponseException : HttpException
    {
        public HttpResponseException(string message, string body, HttpResponseCode code,
            HttpResponseMessage httpResponseMessage) : base($"{message} (HTTP {code.Code})", body, code.Code)
        {
        }
    }
}
