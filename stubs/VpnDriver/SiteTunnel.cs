// Stand-in for the VPN driver service: one deployed site, tunnelled to the heaviest of its gateways
// that the client has not reported disconnected.
using System.Text.Json.Nodes;

namespace VpnDriverStub;

public class SiteTunnel
{
    private readonly List<(string Id, string Address, int Weight)> _gateways;
    private readonly HashSet<string> _dropped = new();

    public SiteTunnel(JsonNode site)
    {
        Name = (string)site["name"]!;
        Ipv4 = (string?)site["ipv4"];
        Ipv6 = (string?)site["ipv6"];
        Routes = site["routes"]?.AsArray().Select(route => (string)route!).ToList() ?? new();
        _gateways = site["gateways"]?.AsArray()
            .Select(gateway => ((string)gateway!["id"]!, (string)gateway["address"]!, (int?)gateway["weight"] ?? 0))
            .ToList() ?? new();
        Gateway = Choose();
    }

    public string Name { get; }
    public string? Ipv4 { get; }
    public string? Ipv6 { get; }
    public List<string> Routes { get; }

    /// <summary>
    /// The gateway this site is connected to, with its control-channel session; null when the site
    /// has no gateway.
    /// </summary>
    public GatewaySession? Gateway { get; private set; }

    /// <summary>
    /// A redeployed site keeps its gateway session when the same gateway is chosen again.
    /// </summary>
    public void KeepSessionOf(SiteTunnel? previous)
    {
        if (previous?.Gateway != null && previous.Gateway.Id == Gateway?.Id)
        {
            Gateway = previous.Gateway;
        }
    }

    /// <summary>
    /// The client lost this gateway: the next one is chosen; when all are lost, all are tried again.
    /// </summary>
    public void Drop(string gatewayId)
    {
        _dropped.Add(gatewayId);
        if (_gateways.All(gateway => _dropped.Contains(gateway.Id)))
        {
            _dropped.Clear();
        }

        Gateway = Choose();
    }

    public JsonObject Status()
    {
        if (Gateway == null)
        {
            return new JsonObject { ["status"] = "disconnected" };
        }

        return new JsonObject { ["status"] = "up", ["gw-id"] = Gateway.Id, ["host"] = Gateway.Host, ["error"] = 0 };
    }

    private GatewaySession? Choose()
    {
        var gateways = _gateways.Where(gateway => !_dropped.Contains(gateway.Id)).ToList();
        if (gateways.Count == 0)
        {
            return null;
        }

        var chosen = gateways.MaxBy(gateway => gateway.Weight);
        return new GatewaySession(Name, chosen.Id, chosen.Address);
    }
}
