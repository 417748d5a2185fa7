using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// Tunnel protocol of a gateway; the lower-cased member name is the protocol the driver expects.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VpnProtocol>))]
public enum VpnProtocol
{
    Tls,
    Dtls,
    Quic
}
