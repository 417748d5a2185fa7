/*
 * Exception for a 402 response that carries the message and the body.
 */
namespace Shared.Http.Exceptions
{
    public class HttpLicenseException : HttpException
    {
        public HttpLicenseException(string message, string body) : base(402, message, body)
        {
        }
    }
}
