using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http
{
    /// <summary>
    /// Assembles an HTTP/1.1 response from the received pieces: status line, header fields and a body sized by
    /// Content-Length or chunked transfer coding.
    /// </summary>
    public class HttpResponseReader
    {
        private readonly MemoryStream _buffer = new MemoryStream();

        public void CleanUp()
        {
            _buffer.SetLength(0);
        }

        /// <summary>
        /// Adds received data; returns the response once it is complete, null while more data is needed.
        /// </summary>
        public HttpResponse FeedData(byte[] data)
        {
            _buffer.Write(data, 0, data.Length);
            var received = _buffer.ToArray();
            // ISO-8859-1 keeps one char per octet, so text positions are octet positions
            var text = Encoding.GetEncoding(28591).GetString(received);
            var headerLength = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerLength < 0)
            {
                return null;
            }

            var headerLines = text.Substring(0, headerLength).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var statusLine = headerLines[0].Split(new[] { ' ' }, 3);
            if (statusLine.Length < 2 || !statusLine[0].StartsWith("HTTP/") || !int.TryParse(statusLine[1], out var statusCode))
            {
                throw new FormatException($"Invalid HTTP status line '{headerLines[0]}'.");
            }

            var headers = new HttpHeaderDictionary();
            foreach (var line in headerLines.Skip(1).Where(line => line.IndexOf(':') > 0))
            {
                headers.Add(line.Substring(0, line.IndexOf(':')).Trim(), line.Substring(line.IndexOf(':') + 1).Trim());
            }

            var body = ReadBody(received, text, headerLength + 4, statusCode, headers);
            return body == null
                ? null
                : new HttpResponse(headers, new HttpResponseCode(statusCode), statusLine.Length > 2 ? statusLine[2] : "",
                    Encoding.UTF8.GetString(body), statusLine[0]);
        }

        // Null while the body is incomplete; a body that only the end of the connection would end stays incomplete.
        private static byte[] ReadBody(byte[] received, string text, int position, int statusCode, HttpHeaderDictionary headers)
        {
            if (statusCode < 200 || statusCode == 204 || statusCode == 304)
            {
                return new byte[0];
            }

            if (headers.Get("Transfer-Encoding")?.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var body = new MemoryStream();
                for (var lineEnd = text.IndexOf("\r\n", position, StringComparison.Ordinal); lineEnd >= 0;
                     lineEnd = text.IndexOf("\r\n", position, StringComparison.Ordinal))
                {
                    var sizeText = text.Substring(position, lineEnd - position).Split(';')[0].Trim();
                    if (!int.TryParse(sizeText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var size))
                    {
                        throw new FormatException($"Invalid chunk size '{sizeText}'.");
                    }

                    if (size == 0)
                    {
                        // The last chunk; trailer fields end with an empty line
                        return text.IndexOf("\r\n\r\n", lineEnd, StringComparison.Ordinal) < 0 ? null : body.ToArray();
                    }

                    position = lineEnd + 2 + size + 2;
                    if (received.Length < position)
                    {
                        return null;
                    }

                    body.Write(received, lineEnd + 2, size);
                }

                return null;
            }

            var contentLength = headers.Get("Content-Length");
            if (contentLength == null)
            {
                return null;
            }

            if (!int.TryParse(contentLength, NumberStyles.None, CultureInfo.InvariantCulture, out var length))
            {
                throw new FormatException($"Invalid Content-Length '{contentLength}'.");
            }

            return received.Length - position < length ? null : received.Skip(position).Take(length).ToArray();
        }
    }
}
