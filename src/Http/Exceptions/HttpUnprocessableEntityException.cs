/*
 * Exception for a 422 response that carries the message and the body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpUnprocessableEntityException : HttpException
    {
        public HttpUnprocessableEntityException(string message, string body) : base(422, message, body)
        {
        }
    }
}
