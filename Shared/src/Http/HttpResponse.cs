using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpResponse
    {
        /// <summary>
        /// Version defaults to "HTTP/1.1" when the caller omits it; the body is kept as a string.
        /// </summary>
        public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string codeText, string body,
            string version = "HTTP/1.1")
        {
            Code = code;
            Headers = new HttpHeaderDictionary(headers);
            CodeText = codeText;
            Body = body;
            Version = version;
        }

        /// <summary>
        /// The version, e.g. "HTTP/1.1".
        /// </summary>
        public string Version { get; private set; }

        /// <summary>
        /// The Http headers, e.g. "Content-Type: application/json; charset=UTF-8".
        /// </summary>
        public HttpHeaderDictionary Headers { get; private set; }

        /// <summary>
        /// The numeric code, e.g. "200" for 'OK'.
        /// </summary>
        public HttpResponseCode Code { get; private set; }

        /// <summary>
        /// The code, in a human readeable string, e.g. "OK"
        /// </summary>
        public string CodeText { get; private set; }

        /// <summary>
        /// The response body, e.g. "{}" for a empty JSON message.
        /// </summary>
        public string Body { get; private set; }

        /// <summary>
        /// The body is printed under the name Payload, and the version is left out.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[HttpResponse: Headers={0}, Code={1}, CodeText={2}, Payload={3}]", Headers, Code,
                CodeText, Body);
        }
    }
}
