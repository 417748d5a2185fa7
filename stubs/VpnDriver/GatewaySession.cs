// Stand-in for a gateway behind the VPN driver: the gateway's side of a site's control channel
// (JSON-RPC 2.0 carried by the driver's send-to). It accepts a login whose claims and entitlement
// tokens are present and unexpired (the JWT payload's exp), the entitlement token being for its
// site, and refuses it otherwise with the gateway's error codes.
using System.Buffers.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VpnDriverStub;

public class GatewaySession
{
    private const int NoSession = 0;
    private const int ClaimsTokenInvalid = 3;
    private const int EntitlementTokenInvalid = 4;
    private const int ClaimsTokenExpired = 5;
    private const int EntitlementTokenExpired = 6;
    private const int UntrustedClaimsTokenInvalid = 9;

    public GatewaySession(string site, string id, string address)
    {
        Site = site;
        Id = id;
        // "host" or "host:port"
        Host = address.Count(c => c == ':') == 1 ? address[..address.IndexOf(':')] : address;
    }

    public string Site { get; }
    public string Id { get; }
    public string Host { get; }
    public bool LoggedIn { get; private set; }

    /// <summary>
    /// The sites the client last reported unreachable (a JSON array); null before its first report.
    /// </summary>
    public string? UnreachableSites { get; private set; }

    /// <summary>
    /// A message from the client: a request is answered (the answer to send back), anything else
    /// is only shown.
    /// </summary>
    public JsonObject? Receive(JsonObject message)
    {
        var method = (string?)message["method"];
        if (method == null)
        {
            Console.WriteLine($"{Site}/{Id}: the client answered {message.ToJsonString()}");
            return null;
        }

        var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = message["id"]?.DeepClone() };
        try
        {
            answer["result"] = Call(method, message["params"]);
            Console.WriteLine($"{Site}/{Id}: {method} accepted");
        }
        catch (Exception e)
        {
            var fault = e as RpcFault ?? new RpcFault(-32602, $"Invalid params: {e.Message}");
            answer["error"] = new JsonObject { ["code"] = fault.Code, ["message"] = fault.Message };
            Console.WriteLine($"{Site}/{Id}: {method} refused: {fault.Message}");
        }

        return message["id"] == null ? null : answer;
    }

    private JsonNode? Call(string method, JsonNode? parameters)
    {
        switch (method)
        {
            case "login":
                CheckTokens(parameters, true);
                LoggedIn = true;
                return true;
            case "update-tokens":
                RequireSession();
                CheckTokens(parameters, false);
                return true;
            case "unreachable-sites":
                RequireSession();
                UnreachableSites = parameters?["sites"]?.ToJsonString();
                Console.WriteLine($"{Site}/{Id}: unreachable sites {UnreachableSites}");
                return true;
            default:
                throw new RpcFault(-32601, $"Method '{method}' not found.");
        }
    }

    private void RequireSession()
    {
        if (!LoggedIn)
        {
            throw new RpcFault(NoSession, "NoSession");
        }
    }

    /// <summary>
    /// At login the claims and entitlement tokens must be there; an update carries only the
    /// tokens it replaces.
    /// </summary>
    private void CheckTokens(JsonNode? parameters, bool login)
    {
        var claims = parameters?["claimsToken"];
        if (login || claims != null)
        {
            Check(claims, ClaimsTokenInvalid, ClaimsTokenExpired, "ClaimsToken");
        }

        var entitlement = parameters?["entitlementToken"];
        if (login || entitlement != null)
        {
            var payload = Check(entitlement, EntitlementTokenInvalid, EntitlementTokenExpired, "EntitlementToken");
            if ((string?)payload["site"]?["name"] != Site)
            {
                throw new RpcFault(EntitlementTokenInvalid, "EntitlementTokenInvalid: not for this site");
            }
        }

        var untrusted = parameters?["untrustedClaimsToken"];
        if (untrusted != null && ReadPayload(untrusted) == null)
        {
            throw new RpcFault(UntrustedClaimsTokenInvalid, "UntrustedClaimsTokenInvalid");
        }
    }

    private static JsonObject Check(JsonNode? token, int invalidCode, int expiredCode, string name)
    {
        var payload = ReadPayload(token);
        long expiry = 0;
        if (payload?["exp"] is not JsonValue exp || !exp.TryGetValue(out expiry))
        {
            throw new RpcFault(invalidCode, $"{name}Invalid");
        }

        if (expiry <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            throw new RpcFault(expiredCode, $"{name}Expired");
        }

        return payload;
    }

    /// <summary>
    /// The payload of a JWT (header.payload.signature, base64url); null when it is none.
    /// </summary>
    private static JsonObject? ReadPayload(JsonNode? token)
    {
        var parts = token?.GetValueKind() == JsonValueKind.String ? token.GetValue<string>().Split('.') : null;
        try
        {
            return parts?.Length == 3 ? JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }
}
