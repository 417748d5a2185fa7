/*
 * Turns an HttpResponse into one byte array, an ASCII head followed by the UTF-8 body, and hands
 * it to the connection in a single Write.
 */
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Header;

namespace Shared.Http
{
    public static class HttpResponseWriter
    {
        /// <summary>
        /// Writes the status line, the response's headers, Location when given, Content-Length and
        /// the UTF-8 body.
        /// </summary>
        public static void WriteResponse(ICommunication communication, HttpResponse response)
        {
            // A null body is sent as an empty one, and null headers as an empty dictionary, so
            // Content-Length is 0 rather than a failure.
            var body = Encoding.UTF8.GetBytes(response.Body ?? string.Empty);

            var headers = new HttpHeaderDictionary(response.Headers ?? new HttpHeaderDictionary());
            if (!string.IsNullOrEmpty(response.Location))
            {
                headers.Add("Location", response.Location);
            }
            // Content-Length counts UTF-8 bytes, not characters: a body of "é" is one character
            // but gives Content-Length 2.
            headers.Add("Content-Length", body.Length);

            var head = $"HTTP/1.1 {response.Code.Code} {response.Reason}\r\n"
                       + HttpHeaderDictionarySerializer.Serialize(headers)
                       + "\r\n\r\n";

            var headBytes = Encoding.ASCII.GetBytes(head);
            var message = new byte[headBytes.Length + body.Length];
            headBytes.CopyTo(message, 0);
            body.CopyTo(message, headBytes.Length);
            communication.Write(message);
        }
    }
}
