/*
 * Start opens the listener and launches a background accept loop, which wraps each accepted socket
 * in an HttpServerConnection and processes it on its own task. Connections are kept in a list
 * shared by the loop, the per-connection tasks and Dispose, and every access to it takes a lock on
 * the list itself. Dispose cancels the loop, stops the listener and disposes whatever connections
 * are still in the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Http.Server.Interfaces;
using Shared.Ssl.Server;

namespace Shared.Http.Server
{
    /// <summary>
    /// Accepts connections on the listener and serves each with its own HttpServerConnection
    /// until disposed.
    /// </summary>
    public class HttpServer : IDisposable
    {
        private readonly TcpSocketListener _listener;
        private readonly IHttpExecutor _executor;
        private readonly List<HttpServerConnection> _connections = new List<HttpServerConnection>();
        private CancellationTokenSource? _cancellationTokenSource;

        public HttpServer(TcpSocketListener listener, IHttpExecutor executor)
        {
            _listener = listener;
            _executor = executor;
        }

        /// <summary>
        /// The port listened on; known after Start when the server was created for port 0.
        /// </summary>
        public int Port => _listener.Port;

        public void Start()
        {
            _listener.Start();
            // Each Start creates a fresh token source, and Dispose cancels it to end the accept
            // loop.
            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;
            _ = Task.Run(() => AcceptLoopAsync(token));
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                HttpServerConnection connection;
                try
                {
                    connection = new HttpServerConnection(await _listener.AcceptAsync(token), _executor);
                }
                catch (Exception ex)
                {
                    // After cancellation, an exception from AcceptAsync is the expected result of
                    // Dispose stopping the listener, so only an unexpected failure is logged; in
                    // both cases the loop ends and no more connections are accepted.
                    if (!token.IsCancellationRequested)
                    {
                        Log.Warn($"HTTP server stopped accepting connections: {ex.Message}");
                    }
                    return;
                }

                lock (_connections)
                {
                    _connections.Add(connection);
                }

                // The task removes its connection from the list once Process returns normally, so
                // Dispose does not dispose connections that have already finished.
                _ = Task.Run(async () =>
                {
                    await connection.Process();
                    lock (_connections)
                    {
                        _connections.Remove(connection);
                    }
                });
            }
        }

        public void Dispose()
        {
            // Cancelling before Stop makes the accept loop treat the failure caused by Stop as
            // expected, so it logs nothing.
            _cancellationTokenSource?.Cancel();
            _listener.Stop();
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Dispose();
                }
                _connections.Clear();
            }
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }
}
