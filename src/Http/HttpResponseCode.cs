namespace Shared.Http
{
    public class HttpResponseCode
    {
        public HttpResponseCode(int code) => Code = code;

        public int Code { get; }

        /// <summary>
        /// True for statuses that reject what the user entered (bad request, wrong credentials,
        /// unprocessable input), as opposed to a failure of the server.
        /// </summary>
        public static bool IsHttpErrorInvalidInput(int statusCode)
        {
            return statusCode is 400 or 401 or 422;
        }

        public override string ToString()
        {
            return Code.ToString();
        }
    }
}
