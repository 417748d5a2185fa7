/*
 * Exception for a 303 response that also keeps the redirect Location given by the caller.
 */
namespace Shared.Http.Exceptions
{
    public class HttpSeeOtherException : HttpException
    {
        public HttpSeeOtherException(string message, string body, string location) : base(303, message, body) => Location = location;

        public string Location { get; }
    }
}
