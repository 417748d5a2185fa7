/*
 * Holds the local HTTP server's answer for HttpResponseWriter to turn into bytes: status code,
 * reason phrase, headers, body and an optional redirect target, all set once in the constructor.
 */
using Shared.Http.Header;

namespace Shared.Http
{
    public class HttpResponse
    {
        /// <summary>
        /// An empty location sends no Location header.
        /// </summary>
        public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code, string reason, string body, string location)
        {
            Headers = headers;
            Code = code;
            Reason = reason;
            Body = body;
            Location = location;
        }

        public HttpHeaderDictionary Headers { get; }
        public HttpResponseCode Code { get; }
        public string Reason { get; }
        public string Body { get; }
        public string Location { get; }
    }
}
