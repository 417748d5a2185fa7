/*
 * Exception for a 502 response that carries the message and the body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpBadGatewayException : HttpException
    {
        public HttpBadGatewayException(string message, string body) : base(502, message, body)
        {
        }
    }
}
