/*
 * Exception for a 404 response that carries the message and the body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpNotFoundException : HttpException
    {
        public HttpNotFoundException(string message, string body) : base(404, message, body)
        {
        }
    }
}
