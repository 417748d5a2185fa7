/*
 * Exception for a 403 response that carries the message and the body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpForbiddenException : HttpException
    {
        public HttpForbiddenException(string message, string body) : base(403, message, body)
        {
        }
    }
}
