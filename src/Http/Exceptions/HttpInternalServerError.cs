/*
 * Exception for a 500 response that carries the message and the body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpInternalServerError : HttpException
    {
        public HttpInternalServerError(string message, string body) : base(500, message, body)
        {
        }
    }
}
