/*
 * Carries a status reason text, set once, into the exceptions built by
 * HttpResponseCode.ToException.
 */
namespace Shared.Http
{
    public class HttpResponseMessage
    {
        public HttpResponseMessage(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
