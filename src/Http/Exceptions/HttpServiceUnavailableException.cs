/*
 * Two separately named exception types that both report status 503 with the given message and
 * body; catching one does not catch the other.
 */
namespace Shared.Http.Exceptions
{
    public class HttpServiceUnavailableError : HttpException
    {
        public HttpServiceUnavailableError(string message, string body) : base(503, message, body)
        {
        }
    }
    public class HttpServiceUnavailableException : HttpException
    {
        public HttpServiceUnavailableException(string message, string body) : base(503, message, body)
        {
        }
    }
}
