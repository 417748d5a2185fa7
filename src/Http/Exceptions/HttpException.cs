/*
 * Base for HTTP error exceptions; its constructor is protected, so each subclass fixes the status
 * code while the message and response body pass through.
 */
using System;

namespace Shared.Http.Exceptions
{
    public class HttpException : Exception
    {
        public int StatusCode { get; }
        public string Body { get; }

        protected HttpException(int statusCode, string message, string body) : base(message)
        {
            StatusCode = statusCode;
            Body = body;
        }
    }
}
