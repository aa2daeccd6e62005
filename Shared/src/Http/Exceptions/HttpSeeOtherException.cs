namespace Shared.Http.Exceptions
{
    public class HttpSeeOtherException : HttpException
    {
        public HttpSeeOtherException(string message, string body, string uri) : base(message, body, 303)
        {
            Location = uri;
        }

        /// <summary>
        /// The redirection target from the Location header.
        /// </summary>
        public string Location { get; }
    }
}
