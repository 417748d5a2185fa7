// Stand-in for the VPN driver service: one client's link (newline-delimited JSON-RPC 2.0). It keeps
// what the client deployed, reports the sites' states derived from it ("status" with each site's
// gateway) and carries each site's control channel (send-to) to that site's gateway. When the
// client goes, its sites go with it.
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VpnDriverStub;

public sealed class DriverConnection : IDisposable
{
    private static readonly string[] LogLevels = { "Trace", "Dump", "Debug", "Info", "Warn", "Error", "Fatal" };
    private const int BadClientCertificate = 1;

    private readonly NetworkStream _stream;
    private readonly object _lock = new();
    private Dictionary<string, SiteTunnel> _sites = new();
    private readonly HashSet<string> _down = new();
    private int _nextId;

    public DriverConnection(Socket socket)
    {
        _stream = new NetworkStream(socket, true);
    }

    public List<string> Deployed
    {
        get
        {
            lock (_lock)
            {
                return _sites.Keys.ToList();
            }
        }
    }

    public List<string> LoggedIn
    {
        get
        {
            lock (_lock)
            {
                return _sites.Values.Where(site => site.Gateway?.LoggedIn == true).Select(site => site.Name).ToList();
            }
        }
    }

    /// <summary>
    /// "site: [unreachable sites]" for each site whose gateway had a report.
    /// </summary>
    public List<string> Unreachable
    {
        get
        {
            lock (_lock)
            {
                return _sites.Values.Where(site => site.Gateway?.UnreachableSites != null)
                    .Select(site => $"{site.Name}: {site.Gateway!.UnreachableSites}").ToList();
            }
        }
    }

    /// <summary>
    /// Reads the client's messages until it goes.
    /// </summary>
    public void Run()
    {
        using var reader = new StreamReader(_stream, new UTF8Encoding(false));
        try
        {
            while (reader.ReadLine() is { } line)
            {
                Handle(line);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }

        lock (_lock)
        {
            _sites = new();
        }

        Console.WriteLine("client gone: its sites are undeployed");
    }

    public void Notify(string method, JsonNode? parameters)
    {
        var message = new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method };
        if (parameters != null)
        {
            message["params"] = parameters;
        }

        Write(message);
    }

    /// <summary>
    /// A request of the site's gateway to the client; its answer comes back by send-to.
    /// </summary>
    public void SendFromGateway(string site, string method, JsonNode? parameters)
    {
        lock (_lock)
        {
            if (_sites.GetValueOrDefault(site)?.Gateway is not { LoggedIn: true })
            {
                Console.WriteLine($"'{site}': no gateway session on this client");
                return;
            }
        }

        var message = new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = $"gw-{Interlocked.Increment(ref _nextId)}", ["method"] = method,
            ["params"] = parameters
        };
        Notify("send-to", new JsonObject { ["id"] = "staticid", ["site-id"] = site, ["message"] = message });
    }

    public void Dispose()
    {
        _stream.Dispose();
    }

    private void Handle(string line)
    {
        JsonObject message;
        try
        {
            message = JsonNode.Parse(line)?.AsObject() ?? throw new JsonException("empty");
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            Console.WriteLine($"unreadable message: {line}");
            return;
        }

        var method = (string?)message["method"];
        if (method == null)
        {
            Console.WriteLine($"unexpected answer: {line}");
            return;
        }

        var id = message["id"]?.DeepClone();
        var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
        try
        {
            answer["result"] = Call(method, message["params"]);
        }
        catch (Exception e)
        {
            var fault = e as RpcFault ?? new RpcFault(-32602, $"Invalid params: {e.Message}");
            Console.WriteLine($"{method} refused: {fault.Message}");
            answer["error"] = new JsonObject { ["code"] = fault.Code, ["message"] = fault.Message };
        }

        if (id != null)
        {
            Write(answer);
        }

        if (method is "deploy" or "undeploy" or "disconnect" && answer["error"] == null)
        {
            SendStatus();
        }
    }

    private JsonNode? Call(string method, JsonNode? parameters)
    {
        switch (method)
        {
            case "hello":
                Console.WriteLine("hello");
                return null;
            case "setloglevel":
                var level = parameters is JsonArray { Count: 1 } array ? (string?)array[0] : null;
                if (!LogLevels.Contains(level))
                {
                    throw new RpcFault(-32602, $"Unknown log level '{level}'.");
                }

                Console.WriteLine($"log level {level}");
                return 0;
            case "deploy":
                Deploy(parameters);
                return true;
            case "undeploy":
                lock (_lock)
                {
                    _sites = new();
                }

                Console.WriteLine("undeploy");
                return null;
            case "disconnect":
                var site = (string?)parameters?["site-id"];
                var gateway = (string?)parameters?["gw-id"];
                Console.WriteLine($"disconnect '{site}' from '{gateway}'");
                lock (_lock)
                {
                    if (site != null && gateway != null)
                    {
                        _sites.GetValueOrDefault(site)?.Drop(gateway);
                    }
                }

                return null;
            case "log-extra-info":
                lock (_lock)
                {
                    Console.WriteLine($"deployed: {string.Join(", ", _sites.Values.Select(s => $"{s.Name} {s.Status().ToJsonString()}"))}");
                }

                return true;
            case "send-to":
                SendTo(parameters);
                return null;
            default:
                throw new RpcFault(-32601, $"Method '{method}' not found.");
        }
    }

    private void Deploy(JsonNode? config)
    {
        if (config?["sites"] is not JsonArray sites)
        {
            throw new RpcFault(-32602, "No sites to deploy.");
        }

        if (string.IsNullOrEmpty((string?)config["client-certificate"]))
        {
            throw new RpcFault(BadClientCertificate, "No client certificate for the tunnels.");
        }

        lock (_lock)
        {
            var deployed = new Dictionary<string, SiteTunnel>();
            foreach (var site in sites)
            {
                var tunnel = new SiteTunnel(site!);
                tunnel.KeepSessionOf(_sites.GetValueOrDefault(tunnel.Name));
                deployed[tunnel.Name] = tunnel;
            }

            _sites = deployed;
            Console.WriteLine($"deploy: {string.Join(", ", deployed.Values.Select(s => $"{s.Name} ({s.Ipv4}, routes {string.Join(' ', s.Routes)}, gateway {s.Gateway?.Id})"))}");
        }
    }

    private void SendTo(JsonNode? parameters)
    {
        var id = (string?)parameters?["id"];
        var site = (string?)parameters?["site-id"];
        GatewaySession? gateway;
        lock (_lock)
        {
            gateway = site == null ? null : _sites.GetValueOrDefault(site)?.Gateway;
        }

        if (gateway == null || parameters?["message"] is not JsonObject message)
        {
            Console.WriteLine($"send-to '{site}': no tunnel to that site");
            Notify("send-to-error", new JsonArray(id, site));
            return;
        }

        var answer = gateway.Receive(message);
        if (answer != null)
        {
            Notify("send-to", new JsonObject { ["id"] = id, ["site-id"] = site, ["message"] = answer });
        }
    }

    /// <summary>
    /// A site that is down is reported disconnected, whatever its gateways, until it is up again.
    /// </summary>
    public void SetDown(string site, bool down)
    {
        lock (_lock)
        {
            _ = down ? _down.Add(site) : _down.Remove(site);
        }

        SendStatus();
    }

    private void SendStatus()
    {
        var statuses = new JsonObject();
        string? ip4 = null;
        string? ip6 = null;
        lock (_lock)
        {
            foreach (var site in _sites.Values)
            {
                statuses[site.Name] = _down.Contains(site.Name) ? new JsonObject { ["status"] = "disconnected" } : site.Status();
                ip4 ??= site.Ipv4;
                ip6 ??= site.Ipv6;
            }
        }

        Notify("status", new JsonObject { ["id"] = "staticid", ["sites"] = statuses, ["ip4"] = ip4, ["ip6"] = ip6 });
    }

    private void Write(JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        lock (_stream)
        {
            try
            {
                _stream.Write(bytes);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
            }
        }
    }
}
