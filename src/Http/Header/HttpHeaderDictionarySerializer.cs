/*
 * Joins headers into "Name: value" lines separated by CRLF with nothing after the last one, e.g.
 * "Host: a\r\nAccept: b"; an empty dictionary gives an empty string.
 */
namespace Shared.Http.Header
{
    public static class HttpHeaderDictionarySerializer
    {
        public static string Serialize(HttpHeaderDictionary dictionary)
        {
            var headers = string.Empty;

            var first = true;
            foreach (var header in dictionary.Headers)
            {
                if (!first)
                {
                    headers += "\r\n";
                }
                headers += (header.Key + ": " + header.Value);
                first = false;
            }

            return headers;
        }
    }
}
