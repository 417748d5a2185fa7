namespace Shared.Http.Exceptions
{
    /// <summary>
    /// Carries the response code and message object in addition to the base status and body.
    /// </summary>
    public class HttpResponseException : HttpException
    {
        public HttpResponseCode ResponseCode { get; }
        public HttpResponseMessage ResponseMessage { get; }
    }
}
