namespace Shared.Http.Header
{
    /// <summary>
    /// The request target, e.g. "/api/v5/identityProviders".
    /// </summary>
    public class HttpUri
    {
        private readonly string _path;

        public HttpUri(string path)
        {
            _path = path;
        }

        public override string ToString()
        {
            return _path;
        }
    }
}
