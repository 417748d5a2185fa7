// Stand-in for the controller server's token signing: JWTs (ES256) signed with the stand-in's CA
// key, as its claims tokens, entitlement tokens, identity provider answers and browser sessions.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ControllerStub.SignIn;

public class SignedTokens
{
    private static readonly string Header = Base64Url.EncodeToString("{\"alg\":\"ES256\",\"typ\":\"JWT\"}"u8);

    private readonly ECDsa _key;

    public SignedTokens(ECDsa key)
    {
        _key = key;
    }

    /// <summary>
    /// A token with this payload, a fresh id (jti) and an expiry (exp) after the lifetime.
    /// </summary>
    public string Create(JsonObject payload, TimeSpan lifetime)
    {
        payload["jti"] = Guid.NewGuid().ToString();
        payload["exp"] = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds();
        var signed = $"{Header}.{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload))}";
        return $"{signed}.{Base64Url.EncodeToString(_key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256))}";
    }

    /// <summary>
    /// The payload of a token this stand-in signed and that has not expired; null otherwise.
    /// </summary>
    public JsonObject? Verify(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 } || !Base64Url.IsValid(parts[1]) || !Base64Url.IsValid(parts[2]) ||
            !_key.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), Base64Url.DecodeFromChars(parts[2]),
                HashAlgorithmName.SHA256))
        {
            return null;
        }

        var payload = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject;
        return (long?)payload?["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? payload : null;
    }
}
