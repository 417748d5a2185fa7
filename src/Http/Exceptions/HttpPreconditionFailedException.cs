namespace Shared.Http.Exceptions
{
    /// <summary>
    /// Maps status 412 to a typed exception carrying the response body.
    /// </summary>
    public class HttpPreconditionFailedException : HttpException
    {
        public HttpPreconditionFailedException(string message, string body) : base(412, message, body)
        {
        }
    }
}
