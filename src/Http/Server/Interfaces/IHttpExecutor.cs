using System.Threading.Tasks;

namespace Shared.Http.Server.Interfaces
{
    /// <summary>
    /// Answers one request of the local HTTP server. A thrown exception becomes a 500 response.
    /// </summary>
    public interface IHttpExecutor
    {
        Task<HttpResponse> Execute(HttpRequest request);
    }
}
