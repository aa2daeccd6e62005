/*
 * Builds an HTTP request as one byte array and sends it over an ICommunication with a single Send
 * call. WriteText encodes text as UTF-8 and passes it to WriteBinary. WriteBinary adds
 * Content-Length, Content-Type and Connection headers to a new HttpHeaderDictionary built from the
 * caller's one. HeaderToOctets then adds Host to a further new dictionary before
 * HttpRequestHeader.Write renders the header text.
 */
using System;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpRequestWriter
    {
        private readonly HttpHostname _hostname;
        private readonly ICommunication _stream;

        public HttpRequestWriter(ICommunication communication, HttpHostname hostname)
        {
            _stream = communication;
            _hostname = hostname;
        }

        public void WriteText(HttpMethod method, HttpUri uri, HttpMimeType mimeType, string text,
            HttpHeaderDictionary dictionary)
        {
            var payloadData = System.Text.Encoding.UTF8.GetBytes(text);
            WriteBinary(method, uri, mimeType, payloadData, dictionary);
        }

        public void WriteBinary(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] payloadData,
            HttpHeaderDictionary dictionary)
        {
            var dictionaryCopy = new HttpHeaderDictionary(dictionary);
            // Content-Length is the payload's byte count, not its character count; for example,
            // text "é" passed through WriteText becomes 2 UTF-8 bytes, so the header says 2.
            dictionaryCopy.Add("Content-Length", payloadData.Length);
            dictionaryCopy.Add("Content-Type", mimeType.Mime);
            //A Content-Length header field (section 10.14) with a value greater than zero is a strong indication that the sender is transmitting a message body.
            dictionaryCopy.Add("Connection", "keep-alive");

            var headerData = HeaderToOctets(method, uri, dictionaryCopy);
            // Header bytes come first and payload bytes follow directly after them, so one Send
            // carries the whole request; for example, a 120-byte header and a 30-byte body give a
            // 150-byte array.
            var combined = new byte[headerData.Length + payloadData.Length];
            Array.Copy(headerData, combined, headerData.Length);
            Array.Copy(payloadData, 0, combined, headerData.Length, payloadData.Length);

            _stream.Send(combined);
        }

        private byte[] HeaderToOctets(HttpMethod method, HttpUri uri, HttpHeaderDictionary dictionary)
        {
            var dictionaryCopy = new HttpHeaderDictionary(dictionary);
            // Host comes from the hostname given at construction, so every request sent by this
            // writer names the same host.
            dictionaryCopy.Add("Host", _hostname.HostName);
            var header = HttpRequestHeader.Write(method, uri, dictionaryCopy);

            return System.Text.Encoding.UTF8.GetBytes(header);
        }
    }
}
