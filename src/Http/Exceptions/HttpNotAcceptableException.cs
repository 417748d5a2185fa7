/*
 * Exception for a 406 response that carries the message and the body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpNotAcceptableException : HttpException
    {
        public HttpNotAcceptableException(string message, string body) : base(406, message, body)
        {
        }
    }
}
