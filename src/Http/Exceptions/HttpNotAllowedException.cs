/*
 * Exception for a 405 response that carries the message and the body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpNotAllowedException : HttpException
    {
        public HttpNotAllowedException(string message, string body) : base(405, message, body)
        {
        }
    }
}
