namespace Shared.Http.Header
{
    public class HttpMethod
    {
        public HttpMethod(string method)
        {
            Method = method;
        }

        /// <summary>
        /// The method token, e.g. "POST".
        /// </summary>
        public string Method { get; private set; }

        public override string ToString()
        {
            return Method;
        }
    }
}
