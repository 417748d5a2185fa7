using System;
using System.Collections.Generic;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http
{
    /// <summary>
    /// Collects the bytes of a connection and cuts them into requests: a header block ended by an
    /// empty line, then Content-Length bytes of body. Bytes after a request are kept for the next.
    /// </summary>
    public class HttpRequestReader
    {
        private static readonly byte[] _headerEnd = { (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' };
        private readonly List<byte> _buffer = new List<byte>();

        /// <summary>
        /// Returns the first complete request buffered so far, or null while more bytes are needed.
        /// Throws FormatException on a malformed header block.
        /// </summary>
        public HttpRequest? FeedData(byte[] data)
        {
            if (data != null)
            {
                _buffer.AddRange(data);
            }

            var bytes = _buffer.ToArray();
            var headerEnd = bytes.AsSpan().IndexOf(_headerEnd);
            if (headerEnd < 0)
            {
                return null;
            }

            var lines = Encoding.ASCII.GetString(bytes, 0, headerEnd).Split("\r\n");
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/"))
            {
                throw new FormatException($"Invalid HTTP request line '{lines[0]}'");
            }

            var headers = new HttpHeaderDictionary();
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon <= 0)
                {
                    throw new FormatException($"Invalid HTTP header line '{lines[i]}'");
                }

                headers.Add(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
            }

            var bodyStart = headerEnd + _headerEnd.Length;
            if (!headers.GetInt("Content-Length", out var bodyLength))
            {
                bodyLength = 0;
            }

            if (bodyLength < 0)
            {
                throw new FormatException($"Invalid Content-Length {bodyLength}");
            }

            if (bytes.Length - bodyStart < bodyLength)
            {
                return null;
            }

            var body = Encoding.UTF8.GetString(bytes, bodyStart, bodyLength);
            _buffer.RemoveRange(0, bodyStart + bodyLength);

            return new HttpRequest(new HttpMethod(requestLine[0]), new HttpUri(requestLine[1]), headers, body);
        }
    }
}
