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

        /// <summary>
        /// The parsed body, when the receiver knows its contract.
        /// </summary>
        public object Contract { get; init; }

        /// <summary>
        /// The body says a second factor is required.
        /// </summary>
        public bool Is2FaRequiredInMetadata { get; init; }
    }
}
