/*
 * Exception for a 409 response that carries the message and the body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpConflictException : HttpException
    {
        public HttpConflictException(string message, string body) : base(409, message, body)
        {
        }
    }
}
