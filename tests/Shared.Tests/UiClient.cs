using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Shared.Tests;

/// <summary>
/// A UI on the host's socket: one JSON-RPC object a line; setModel notifications read on the way are kept.
/// </summary>
public sealed class UiClient : IDisposable
{
    private readonly Socket _socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly StreamReader _reader;
    private int _id;

    /// <summary>
    /// Waits up to 10 s for the socket to accept.
    /// </summary>
    public UiClient(string socketPath)
    {
        for (var tries = 0; ; tries++)
        {
            try
            {
                _socket.Connect(new UnixDomainSocketEndPoint(socketPath));
                break;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
        _reader = new StreamReader(new NetworkStream(_socket));
    }

    public List<JsonElement> Models { get; } = new();

    /// <summary>
    /// The answer (with result or error) to the call.
    /// </summary>
    public async Task<JsonElement> CallAsync(string method, params object?[] args)
    {
        var id = ++_id;
        var request = JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = args }) + "\n";
        await _socket.SendAsync(Encoding.UTF8.GetBytes(request));
        while (true)
        {
            var message = await ReadAsync() ?? throw new IOException("The host closed the link.");
            if (message.TryGetProperty("id", out var answerId) && answerId.ValueKind == JsonValueKind.Number &&
                answerId.GetInt32() == id)
            {
                return message;
            }
        }
    }

    /// <summary>
    /// The newest setModel for which the test holds, reading on until one comes.
    /// </summary>
    public async Task<JsonElement> ModelAsync(Func<JsonElement, bool> test)
    {
        if (Models.Count > 0 && test(Models[^1]))
        {
            return Models[^1];
        }

        while (true)
        {
            var message = await ReadAsync() ?? throw new IOException("The host closed the link.");
            if (message.TryGetProperty("method", out var method) && method.GetString() == "setModel" &&
                test(message.GetProperty("params")))
            {
                return message.GetProperty("params");
            }
        }
    }

    /// <summary>
    /// The next message, or null when the host closed the link; fails after 10 s.
    /// </summary>
    public async Task<JsonElement?> ReadAsync()
    {
        var line = await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        if (line == null)
        {
            return null;
        }

        var message = JsonDocument.Parse(line).RootElement;
        if (message.TryGetProperty("method", out var method) && method.GetString() == "setModel")
        {
            Models.Add(message.GetProperty("params"));
        }
        return message;
    }

    public void Dispose() => _socket.Dispose();
}
