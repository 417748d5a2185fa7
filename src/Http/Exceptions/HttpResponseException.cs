/*
 * Exception built from a response code object and a response message; the status comes from the
 * code's Code and the exception message from ReasonPhrase, and both source objects are kept.
 */
namespace Shared.Http.Exceptions
{
    public class HttpResponseException : HttpException
    {
        public HttpResponseException(HttpResponseCode responseCode, HttpResponseMessage responseMessage, string body)
            : base(responseCode.Code, responseMessage.ReasonPhrase, body)
        {
            ResponseCode = responseCode;
            ResponseMessage = responseMessage;
        }

        public HttpResponseCode ResponseCode { get; }
        public HttpResponseMessage ResponseMessage { get; }
    }
}
