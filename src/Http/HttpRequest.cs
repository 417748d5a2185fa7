using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpRequest
    {
        public HttpRequest(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers, string body)
        {
            Method = method;
            Uri = uri;
            Headers = headers;
            Body = body;
        }

        public HttpMethod Method { get; }

        /// <summary>
        /// The request target as sent, including the query string.
        /// </summary>
        public HttpUri Uri { get; }

        public HttpHeaderDictionary Headers { get; }

        public string Body { get; }
    }
}
