using System;

namespace Shared.Http.Exceptions
{
    /// <summary>
    /// An HTTP response with an unsuccessful status code.
    /// </summary>
    public class HttpException : Exception
    {
        public HttpException(string message, string body, int statusCode) : base(message)
        {
            Body = body;
            StatusCode = statusCode;
        }

        public int StatusCode { get; }

        public string Body { get; }
    }
}
