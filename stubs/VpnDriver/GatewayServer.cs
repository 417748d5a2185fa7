// Stand-in for the gateways that the client's proxy mode reaches through its own tunnels: each gateway of a
// controller data file (its "host" an IP and port) listens there for tunnels of the first site that names it. A
// tunnel is a TCP connection of frames (0xFA, subtype, big-endian length of the rest, the rest): the gateway sends
// READY, answers PING with PONG and the control channel (JSONRPC: a compression byte, then JSON) as GatewaySession.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VpnDriverStub;

public sealed class GatewayServer : IDisposable
{
    private const byte Control = 0xFA;
    private const byte Ready = 0;
    private const byte Ping = 2;
    private const byte Pong = 3;
    private const byte JsonRpc = 7;
    private const byte Zlib = 2;

    private readonly List<TcpListener> _listeners = new();
    private readonly List<(GatewaySession Session, TcpClient Client)> _tunnels = new();

    /// <summary>
    /// Sites with an open tunnel.
    /// </summary>
    public List<string> Connected => Each(tunnel => true);

    /// <summary>
    /// Sites with an open tunnel whose login was accepted.
    /// </summary>
    public List<string> LoggedIn => Each(tunnel => tunnel.Session.LoggedIn);

    public static GatewayServer Start(string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        var server = new GatewayServer();
        foreach (var gateway in data["gateways"]?.AsArray() ?? new JsonArray())
        {
            var name = (string)gateway!["name"]!;
            var host = (string)gateway["host"]!;
            var site = data["sites"]?.AsArray().FirstOrDefault(site =>
                site!["gateways"]!.AsArray().Any(siteGateway => (string?)siteGateway == name));
            if (site != null)
            {
                var separator = host.LastIndexOf(':');
                var listener = new TcpListener(IPAddress.Parse(host[..separator]), int.Parse(host[(separator + 1)..]));
                listener.Start();
                server._listeners.Add(listener);
                _ = Task.Run(() => server.AcceptAsync(listener, new GatewaySession((string)site["name"]!, name, host)));
            }
        }

        return server;
    }

    public void Dispose()
    {
        _listeners.ForEach(listener => listener.Stop());
        lock (_tunnels)
        {
            _tunnels.ForEach(tunnel => tunnel.Client.Dispose());
        }
    }

    private async Task AcceptAsync(TcpListener listener, GatewaySession gateway)
    {
        Console.WriteLine($"gateway {gateway.Id} of '{gateway.Site}' on {listener.LocalEndpoint}");
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }

            var session = new GatewaySession(gateway.Site, gateway.Id, gateway.Host);
            lock (_tunnels)
            {
                _tunnels.Add((session, client));
            }

            Console.WriteLine($"{session.Site}/{session.Id}: tunnel opened");
            _ = Task.Run(() => Serve(session, client));
        }
    }

    private void Serve(GatewaySession session, TcpClient client)
    {
        var stream = client.GetStream();
        try
        {
            Write(stream, Ready, []);
            var header = new byte[4];
            while (true)
            {
                stream.ReadExactly(header);
                var payload = new byte[header[2] * 256 + header[3]];
                stream.ReadExactly(payload);
                if (header[0] == Control && header[1] == Ping)
                {
                    Write(stream, Pong, payload);
                }
                else if (header[0] == Control && header[1] == JsonRpc && payload.Length > 1 &&
                         JsonNode.Parse(payload[0] == Zlib ? Unpack(payload[1..]) : payload[1..]) is JsonObject message &&
                         session.Receive(message) is { } answer)
                {
                    Write(stream, JsonRpc, [0, .. Encoding.UTF8.GetBytes(answer.ToJsonString())]);
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or JsonException or InvalidDataException)
        {
            Console.WriteLine($"{session.Site}/{session.Id}: tunnel closed");
        }
        finally
        {
            lock (_tunnels)
            {
                _tunnels.RemoveAll(tunnel => tunnel.Client == client);
            }

            client.Dispose();
        }
    }

    private static void Write(NetworkStream stream, byte subtype, byte[] payload)
    {
        lock (stream)
        {
            stream.Write([Control, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload]);
        }
    }

    private static byte[] Unpack(byte[] packed)
    {
        using var unpacked = new MemoryStream();
        using (var zlib = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress))
        {
            zlib.CopyTo(unpacked);
        }

        return unpacked.ToArray();
    }

    private List<string> Each(Func<(GatewaySession Session, TcpClient Client), bool> select)
    {
        lock (_tunnels)
        {
            return _tunnels.Where(select).Select(tunnel => tunnel.Session.Site).ToList();
        }
    }
}
