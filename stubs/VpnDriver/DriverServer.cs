// Stand-in for the VPN driver service: listens on a Unix socket, one DriverConnection per client,
// and takes the operator's line commands (what a driver or a gateway would start by itself).
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace VpnDriverStub;

public sealed class DriverServer : IDisposable
{
    public const string Commands =
        "commands: pause | resume | idle <seconds> | down <site> | up <site> | send <site> <method> {json params}";

    private readonly Socket _listener;
    private readonly string _socketPath;
    private readonly List<DriverConnection> _connections = new();

    private DriverServer(Socket listener, string socketPath)
    {
        _listener = listener;
        _socketPath = socketPath;
    }

    /// <summary>
    /// Sites deployed by the connected clients.
    /// </summary>
    public List<string> Deployed => Each(connection => connection.Deployed);

    /// <summary>
    /// Sites whose gateway accepted the client's login.
    /// </summary>
    public List<string> LoggedIn => Each(connection => connection.LoggedIn);

    /// <summary>
    /// What each site's gateway was last told of unreachable sites: "site: [sites]".
    /// </summary>
    public List<string> Unreachable => Each(connection => connection.Unreachable);

    public static DriverServer Start(string socketPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(socketPath)!);
        File.Delete(socketPath);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        listener.Listen();
        var server = new DriverServer(listener, socketPath);
        _ = Task.Run(server.AcceptAsync);
        return server;
    }

    /// <summary>
    /// One operator command; what it sends goes to every connected client. A site name may have
    /// spaces: the JSON starts at the first '{'.
    /// </summary>
    public void Command(string line)
    {
        var jsonStart = line.IndexOf('{');
        var words = (jsonStart < 0 ? line : line[..jsonStart]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words)
            {
                case ["pause" or "resume"]:
                    Send(connection => connection.Notify(words[0], null));
                    break;
                case ["idle", var seconds]:
                    Send(connection => connection.Notify("network-idle-status",
                        new JsonObject { ["idle"] = uint.Parse(seconds) }));
                    break;
                case ["down" or "up", .. var site] when site.Length > 0:
                    Send(connection => connection.SetDown(string.Join(' ', site), words[0] == "down"));
                    break;
                case ["send", .. var site, var method] when site.Length > 0 && jsonStart >= 0:
                    var parameters = JsonNode.Parse(line[jsonStart..]);
                    Send(connection => connection.SendFromGateway(string.Join(' ', site), method, parameters?.DeepClone()));
                    break;
                case []:
                    break;
                default:
                    Console.WriteLine(Commands);
                    break;
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or System.Text.Json.JsonException)
        {
            Console.WriteLine($"bad command: {e.Message}");
        }
    }

    public void Dispose()
    {
        _listener.Dispose();
        Send(connection => connection.Dispose());
        File.Delete(_socketPath);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            Socket socket;
            try
            {
                socket = await _listener.AcceptAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }

            var connection = new DriverConnection(socket);
            lock (_connections)
            {
                _connections.Add(connection);
            }

            Console.WriteLine("client connected");
            _ = Task.Run(() =>
            {
                connection.Run();
                lock (_connections)
                {
                    _connections.Remove(connection);
                }
            });
        }
    }

    private List<string> Each(Func<DriverConnection, IEnumerable<string>> select)
    {
        lock (_connections)
        {
            return _connections.SelectMany(select).ToList();
        }
    }

    private void Send(Action<DriverConnection> action)
    {
        List<DriverConnection> connections;
        lock (_connections)
        {
            connections = _connections.ToList();
        }

        connections.ForEach(action);
    }
}
