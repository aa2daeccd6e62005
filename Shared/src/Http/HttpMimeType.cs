/*
 * Wraps a content type string set once at construction, and prints it bracketed for logs.
 */
namespace Shared.Http
{
    public class HttpMimeType
    {
        public HttpMimeType(string mimeType)
        {
            Mime = mimeType;
        }

        public string Mime { get; private set; }

        public override string ToString()
        {
            return "[Mime: " + Mime + "]";
        }
    }
}
