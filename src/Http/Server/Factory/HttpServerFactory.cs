/*
 * Creates an HttpServer that listens on the given TCP port through a TcpSocketListener built with
 * the given name and a false flag, and uses the given executor.
 */
using Shared.Http.Server.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Http.Server.Factory
{
    public static class HttpServerFactory
    {
        public static HttpServer CreateServer(int port, IHttpExecutor executor, string name = "HttpServer")
        {
            var ipListener = new TcpSocketListener(port, name, false);
            return new HttpServer(ipListener, executor);
        }
    }
}
