using System;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http
{
    /// <summary>
    /// The HttpConnection will connect to an existing connection via any ICommunication instance.
    /// </summary>
    public class HttpConnection : IDisposable
    {
        private readonly ICommunication _stream;
        private readonly HttpRequestWriter _writer;
        private readonly HttpResponseReader _responseReader = new HttpResponseReader();

        /// <summary>
        /// Serializes Request so that one request's write and its response read never interleave
        /// with another's on the shared stream and reader.
        /// </summary>
        private readonly object _requestLock = new object();

        /// <summary>
        /// Creates a http connection to the provided communication.
        /// </summary>
        /// <param name="communication">Any kind of communication, e.g. TCP, OpenSSL or USB.</param>
        /// <param name="hostname">The HttpHostname.</param>
        public HttpConnection(ICommunication communication, HttpHostname hostname)
        {
            _stream = communication;
            _writer = new HttpRequestWriter(communication, hostname);
            Hostname = hostname;
        }

        /// <summary>
        /// Disposes the underlying communication.
        /// </summary>
        public void Dispose()
        {
            _stream.Dispose();
        }

        /// <summary>
        /// The Http Hostname.
        /// </summary>
        public HttpHostname Hostname { get; private set; }

        private HttpResponse ReadResponse(int extraTimeout = 0)
        {
            // The reader is shared across requests, so leftovers from the previous response are
            // cleared before new data is fed.
            _responseReader.CleanUp();
            var readData = true;
            HttpResponse response = null;

            // Besides an exception from Read or FeedData, the only way out is FeedData returning a
            // complete response.
            while (readData)
            {
                var receivedBuffer = _stream.Read(extraTimeout);
                response = _responseReader.FeedData(receivedBuffer);

                if (response != null)
                {
                    readData = false;
                }
            }

            // Non-success codes are thrown, so callers only ever receive 101 or 2xx responses.
            if (!response.Code.IsSuccess)
            {
                throw response.Code.ToException(new HttpResponseMessage(response.CodeText), response.Headers,
                    response.Body);
            }

            return response;
        }

        /// <summary>
        /// Makes a request to the provided communication.
        /// </summary>
        /// <param name="method">Any Http method, e.g. POST</param>
        /// <param name="uri">The Uri / endpoint that should be used.</param>
        /// <param name="mimeType">The content type of the payload</param>
        /// <param name="data">The payload data to be sent.</param>
        /// <param name="dictionary">Any set of key-values that should be sent</param>
        public HttpResponse Request(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] data,
            HttpHeaderDictionary dictionary, int extraTimeout = 0)
        {
            lock (_requestLock)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug($"[Request: method {method}, uri {uri}, mimeType {mimeType}]");
                }

                _writer.WriteBinary(method, uri, mimeType, data, dictionary);
                // extraTimeout is passed to every Read of this response and adds to the stream's
                // own timeout for this request only.
                return ReadResponse(extraTimeout);
            }
        }
    }
}
