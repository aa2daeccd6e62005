namespace Shared.Http.Header
{
    /// <summary>
    /// The method token of a request, e.g. "POST".
    /// </summary>
    public class HttpMethod
    {
        private readonly string _method;

        public HttpMethod(string method)
        {
            _method = method;
        }

        public override string ToString()
        {
            return _method;
        }
    }
}
