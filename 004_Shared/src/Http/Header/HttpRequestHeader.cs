using System.Text;

namespace Shared.Http.Header
{
    public static class HttpRequestHeader
    {
        /// <summary>
        /// Writes the request line and the header fields, ending with the empty line before the body.
        /// </summary>
        public static string Write(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers)
        {
            var builder = new StringBuilder();
            builder.Append(method.Method).Append(' ').Append(uri.Path).Append(" HTTP/1.1\r\n");
            foreach (var header in headers)
            {
                builder.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }

            return builder.Append("\r\n").ToString();
        }
    }
}
