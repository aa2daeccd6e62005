/*
 * Holds an Accept header value as a plain, freely settable string.
 */
namespace Shared.Http
{
    public class HttpAcceptHeader
    {
        public string Accept { get; set; }
    }
}
