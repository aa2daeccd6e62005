namespace Shared.Utility.Url
{
    public class UrlLookupResult
    {
        public UrlLookupResult(string host)
        {
            Host = host;
        }

        /// <summary>
        /// The IP address the URL's host resolved to.
        /// </summary>
        public string Host { get; }
    }
}
