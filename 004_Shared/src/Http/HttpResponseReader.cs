using System;
using System.Globalization;
using System.IO;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http
{
    /// <summary>
    /// Assembles an HTTP/1.1 response from the received pieces: status line, header fields and a body sized by
    /// Content-Length, chunked transfer coding or, without both, the end of the connection (an empty piece).
    /// </summary>
    public class HttpResponseReader
    {
        private static readonly byte[] HeaderEnd = { 13, 10, 13, 10 };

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
            var connectionClosed = data == null || data.Length == 0;
            if (!connectionClosed)
            {
                _buffer.Write(data, 0, data.Length);
            }

            while (true)
            {
                var received = _buffer.ToArray();
                var headerLength = IndexOf(received, HeaderEnd, 0);
                if (headerLength < 0)
                {
                    if (connectionClosed)
                    {
                        throw new IOException("Connection closed before the HTTP response header was complete.");
                    }

                    return null;
                }

                var headerLines = Encoding.ASCII.GetString(received, 0, headerLength).Split(new[] { "\r\n" }, StringSplitOptions.None);
                var statusLine = headerLines[0].Split(new[] { ' ' }, 3);
                if (statusLine.Length < 2 || !statusLine[0].StartsWith("HTTP/") ||
                    !int.TryParse(statusLine[1], out var statusCode))
                {
                    throw new FormatException($"Invalid HTTP status line '{headerLines[0]}'.");
                }

                var headers = new HttpHeaderDictionary();
                for (var i = 1; i < headerLines.Length; i++)
                {
                    var separator = headerLines[i].IndexOf(':');
                    if (separator > 0)
                    {
                        headers.Add(headerLines[i].Substring(0, separator).Trim(), headerLines[i].Substring(separator + 1).Trim());
                    }
                }

                var bodyStart = headerLength + HeaderEnd.Length;
                if (statusCode == 100)
                {
                    // An interim response: the final one follows.
                    _buffer.SetLength(0);
                    _buffer.Write(received, bodyStart, received.Length - bodyStart);
                    continue;
                }

                var body = ReadBody(received, bodyStart, statusCode, headers, connectionClosed);
                if (body == null)
                {
                    return null;
                }

                var codeText = statusLine.Length > 2 ? statusLine[2] : "";
                return new HttpResponse(headers, new HttpResponseCode(statusCode), codeText,
                    Encoding.UTF8.GetString(body), statusLine[0]);
            }
        }

        private static byte[] ReadBody(byte[] received, int bodyStart, int statusCode, HttpHeaderDictionary headers,
            bool connectionClosed)
        {
            var available = received.Length - bodyStart;
            if (statusCode < 200 || statusCode == 204 || statusCode == 304)
            {
                return new byte[0];
            }

            var transferEncoding = headers.Get("Transfer-Encoding");
            if (transferEncoding != null && transferEncoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ReadChunkedBody(received, bodyStart, connectionClosed);
            }

            var contentLength = headers.Get("Content-Length");
            if (contentLength != null)
            {
                if (!int.TryParse(contentLength, NumberStyles.None, CultureInfo.InvariantCulture, out var length))
                {
                    throw new FormatException($"Invalid Content-Length '{contentLength}'.");
                }

                if (available < length)
                {
                    return connectionClosed ? throw new IOException("Connection closed before the HTTP body was complete.") : null;
                }

                return Slice(received, bodyStart, length);
            }

            return connectionClosed ? Slice(received, bodyStart, available) : null;
        }

        private static byte[] ReadChunkedBody(byte[] received, int position, bool connectionClosed)
        {
            var body = new MemoryStream();
            while (true)
            {
                var lineEnd = IndexOf(received, HeaderEnd, position, 2);
                if (lineEnd < 0)
                {
                    break;
                }

                var sizeText = Encoding.ASCII.GetString(received, position, lineEnd - position).Split(';')[0].Trim();
                if (!int.TryParse(sizeText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var size))
                {
                    throw new FormatException($"Invalid chunk size '{sizeText}'.");
                }

                var chunkStart = lineEnd + 2;
                if (size == 0)
                {
                    // The last chunk; trailer fields end with an empty line.
                    if (IndexOf(received, HeaderEnd, lineEnd) < 0)
                    {
                        break;
                    }

                    return body.ToArray();
                }

                if (received.Length < chunkStart + size + 2)
                {
                    break;
                }

                body.Write(received, chunkStart, size);
                position = chunkStart + size + 2;
            }

            return connectionClosed ? throw new IOException("Connection closed before the chunked HTTP body was complete.") : null;
        }

        private static byte[] Slice(byte[] data, int start, int length)
        {
            var slice = new byte[length];
            Array.Copy(data, start, slice, 0, length);
            return slice;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start, int patternLength = -1)
        {
            if (patternLength < 0)
            {
                patternLength = pattern.Length;
            }

            for (var i = start; i <= data.Length - patternLength; i++)
            {
                var match = true;
                for (var j = 0; j < patternLength && match; j++)
                {
                    match = data[i + j] == pattern[j];
                }

                if (match)
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
