using System.Linq;

namespace Shared.Http.Header
{
    public static class HttpRequestHeader
    {
        /// <summary>
        /// Writes the request line and the header fields, ending with the empty line before the body.
        /// </summary>
        public static string Write(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers)
        {
            return $"{method} {uri} HTTP/1.1\r\n" + string.Concat(headers.Select(header => $"{header.Key}: {header.Value}\r\n")) + "\r\n";
        }
    }
}
