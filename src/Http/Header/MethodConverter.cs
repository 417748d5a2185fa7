/*
 * Gives the request-line token for a method by upper-casing its enum member name.
 */
namespace Shared.Http.Header
{
    public static class MethodConverter
    {
        public static string MethodToString(HttpMethod method)
        {
            return method.ToString().ToUpper();
        }
    }
}
