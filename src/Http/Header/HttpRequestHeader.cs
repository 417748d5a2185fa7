/*
 * Builds an HTTP/1.1 request head from the request line and the CRLF-joined headers; the two
 * closing CRLFs end the last header line and then the head.
 */
using System;

namespace Shared.Http.Header
{
    public static class HttpRequestHeader
    {
        public static string Write(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers)
        {
            var builder = string.Empty;
            builder += $"{MethodConverter.MethodToString(method)} {uri.Uri} HTTP/1.1\r\n";
            builder += HttpHeaderDictionarySerializer.Serialize(headers);
            builder += $"\r\n\r\n";


            return builder;
        }
    }
}
