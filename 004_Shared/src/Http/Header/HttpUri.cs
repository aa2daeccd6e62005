namespace Shared.Http.Header
{
    public class HttpUri
    {
        public HttpUri(string path)
        {
            Path = path;
        }

        /// <summary>
        /// The request target, e.g. "/api/v5/identityProviders".
        /// </summary>
        public string Path { get; private set; }

        public override string ToString()
        {
            return Path;
        }
    }
}
