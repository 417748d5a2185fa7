using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Ssl.Server;

/// <summary>
/// Listens on a local TCP port (loopback only) and hands out each accepted connection as an
/// ICommunication. Port 0 picks a free port; Port tells which after Start.
/// </summary>
public class TcpSocketListener : IDisposable
{
    private readonly string _name;
    private readonly bool _useTls;
    private TcpListener? _listener;

    public TcpSocketListener(int port, string name, bool useTls)
    {
        Port = port;
        _name = name;
        _useTls = useTls;
    }

    public int Port { get; private set; }

    public void Start()
    {
        if (_useTls)
            throw new NotSupportedException($"'{_name}': TLS listening is not supported.");

        _listener = new TcpListener(IPAddress.Loopback, Port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Log.Info($"'{_name}' listening on 127.0.0.1:{Port}.");
    }

    /// <summary>
    /// Waits for the next connection; throws once the listener is stopped.
    /// </summary>
    public async Task<ICommunication> AcceptAsync(CancellationToken cancellationToken = default)
    {
        var listener = _listener ?? throw new InvalidOperationException($"'{_name}' is not started.");
        var client = await listener.AcceptTcpClientAsync(cancellationToken);
        return new TcpCommunication(client);
    }

    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
    }

    public void Dispose()
    {
        Stop();
    }
}
