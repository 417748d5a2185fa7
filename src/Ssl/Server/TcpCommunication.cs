using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;

namespace Shared.Ssl.Server;

/// <summary>
/// One accepted TCP connection. A read that gets nothing within its timeout, or finds the peer
/// gone, throws IOException.
/// </summary>
public class TcpCommunication : ICommunication
{
    private const int BufferSize = 8192;

    private readonly TcpClient _client;
    private readonly NetworkStream _stream;

    public TcpCommunication(TcpClient client)
    {
        _client = client;
        _stream = client.GetStream();
    }

    public byte[] Read(int timeoutSeconds)
    {
        _stream.ReadTimeout = timeoutSeconds * 1000;
        var buffer = new byte[BufferSize];
        var read = _stream.Read(buffer, 0, buffer.Length);
        if (read == 0)
            throw new IOException("The connection was closed by the peer.");
        return buffer[..read];
    }

    public void Write(byte[] data)
    {
        _stream.Write(data, 0, data.Length);
    }

    public void Dispose()
    {
        _stream.Dispose();
        _client.Dispose();
    }
}
