using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Http.Header
{
    /// <summary>
    /// HTTP header fields; names are case-insensitive, adding a name again replaces its value.
    /// </summary>
    public class HttpHeaderDictionary : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly Dictionary<string, string> _headers =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public HttpHeaderDictionary()
        {
        }

        public HttpHeaderDictionary(HttpHeaderDictionary dictionary)
        {
            if (dictionary != null)
            {
                foreach (var header in dictionary)
                {
                    _headers[header.Key] = header.Value;
                }
            }
        }

        public void Add(string key, object value)
        {
            _headers[key] = value?.ToString() ?? "";
        }

        /// <summary>
        /// The value of the header, null if it is missing.
        /// </summary>
        public string Get(string key)
        {
            return _headers.TryGetValue(key, out var value) ? value : null;
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return _headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return "[" + string.Join(", ", _headers.Select(header => header.Key + ": " + header.Value)) + "]";
        }
    }
}
