/*
 * Exception for a 401 response that carries the message and the body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpUnauthorizedException : HttpException
    {
        public HttpUnauthorizedException(string message, string body) : base(401, message, body)
        {
        }
    }
}
